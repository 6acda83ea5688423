/*
 * Holds the bindable state of one student's card: identity and media fields fixed at creation,
 * plus observable presence, selection, absence, controller-serial and battery fields. Every label,
 * color and flag the view shows is computed on read from those fields, so no derived value is
 * stored. The generated observable properties announce only their own change, so each partial
 * On…Changed hook re-raises the computed properties that read that field. The absence command does
 * not change IsAbsent itself; it passes the card to the AbsentToggleRequested callback supplied at
 * creation.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Elravik.App.ViewModels;

public partial class StudentCard : ObservableObject
{
    public int StudentId { get; init; }
    public string NameSurname { get; init; } = string.Empty;
    public string? SoundUrl { get; init; }
    public string? ImageUrl { get; init; }
    public bool IsYoklamaModu { get; init; } = false;

    public bool HasJoystick => !string.IsNullOrEmpty(CurrentJoystickSerial);
    /// <summary>
    /// True only in IsYoklamaModu mode for a student who is not absent and has a null or empty
    /// serial.
    /// </summary>
    public bool KumandaEksik => IsYoklamaModu && !HasJoystick && !IsAbsent;

    public string YoklamaKumandaText
    {
        get
        {
            // Absence is checked first, so an absent student shows this text even when a serial is
            // assigned.
            if (IsAbsent) return "Gelmedi";
            if (!HasJoystick) return "Kumanda atanmamış";
            // The null-forgiving operator is sound because HasJoystick has already ruled out a
            // null or empty serial.
            return IsHere ? $"✓ {CurrentJoystickSerial}" : CurrentJoystickSerial!;
        }
    }

    public string YoklamaKumandaColor
    {
        get
        {
            if (IsAbsent) return "#E11D48";
            if (!HasJoystick) return "#B45309";
            return IsHere ? "#047857" : "#64748B";
        }
    }

    // Battery Properties
    public bool HasBattery => BatteryPercent.HasValue;
    public string BatteryText => BatteryPercent.HasValue ? $"%{BatteryPercent}" : string.Empty;
    public string BatteryColor
    {
        get
        {
            // The thresholds are exclusive upper bounds: 19 falls in the red band, 20 through 49
            // in orange, and 50 or more in green.
            if (!BatteryPercent.HasValue) return "#94A3B8"; // Gray
            if (BatteryPercent < 20) return "#DC2626";      // Red
            if (BatteryPercent < 50) return "#D97706";      // Orange
            return "#047857";                               // Green
        }
    }

    /// <summary>
    /// When no callback was supplied, the ToggleAbsent command does nothing.
    /// </summary>
    public Action<StudentCard>? AbsentToggleRequested { get; init; }

    [ObservableProperty]
    private bool _isHere;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string? _currentJoystickSerial;

    [ObservableProperty]
    private Bitmap? _avatarImage;

    [ObservableProperty]
    private bool _isAbsent;

    [ObservableProperty]
    private bool _isNextInQueue;

    [ObservableProperty]
    private int? _batteryPercent;

    public string CardColor => IsHere ? "#8FBC8F" : "#F5F5F5";
    public string StatusText => IsHere ? "✓ Burada" : "✗ Yok";
    public string StatusColor => IsHere ? "#2E7D32" : "#C62828";

    public string SelectionBorderBrush => IsSelected
        ? "#6366F1"
        : "Transparent";

    public string JoystickSerialLabel => IsAbsent
        ? "Gelmedi"
        : !string.IsNullOrEmpty(CurrentJoystickSerial)
            ? CurrentJoystickSerial!
            : "Kumanda yok";

    public string JoystickSerialLabelColor => IsAbsent
        ? "#E11D48"
        : !string.IsNullOrEmpty(CurrentJoystickSerial)
            ? "#4F46E5"
            : "#94A3B8";

    [RelayCommand]
    private void ToggleAbsent()
    {
        AbsentToggleRequested?.Invoke(this);
    }

    /// <summary>
    /// If a new computed property reads IsHere, its name must be added here or its binding stays
    /// stale.
    /// </summary>
    partial void OnIsHereChanged(bool value)
    {
        OnPropertyChanged(nameof(CardColor));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(YoklamaKumandaText));
        OnPropertyChanged(nameof(YoklamaKumandaColor));
    }

    partial void OnIsSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectionBorderBrush));
    }

    /// <summary>
    /// Lists every computed property that reads the serial, including those that combine it with
    /// IsAbsent.
    /// </summary>
    partial void OnCurrentJoystickSerialChanged(string? value)
    {
        OnPropertyChanged(nameof(JoystickSerialLabel));
        OnPropertyChanged(nameof(JoystickSerialLabelColor));
        OnPropertyChanged(nameof(HasJoystick));
        OnPropertyChanged(nameof(KumandaEksik));
        OnPropertyChanged(nameof(YoklamaKumandaText));
        OnPropertyChanged(nameof(YoklamaKumandaColor));
    }

    /// <summary>
    /// HasJoystick is left out because it depends only on the serial.
    /// </summary>
    partial void OnIsAbsentChanged(bool value)
    {
        OnPropertyChanged(nameof(JoystickSerialLabel));
        OnPropertyChanged(nameof(JoystickSerialLabelColor));
        OnPropertyChanged(nameof(KumandaEksik));
        OnPropertyChanged(nameof(YoklamaKumandaText));
        OnPropertyChanged(nameof(YoklamaKumandaColor));
    }

    partial void OnBatteryPercentChanged(int? value)
    {
        OnPropertyChanged(nameof(HasBattery));
        OnPropertyChanged(nameof(BatteryText));
        OnPropertyChanged(nameof(BatteryColor));
    }
}
