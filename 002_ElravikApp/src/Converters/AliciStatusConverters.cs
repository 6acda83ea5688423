using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Material.Icons;

namespace Elravik.App.Converters;

// Ana sayfadaki alıcı hapı: girdi HomeViewModel.AliciBagliMi (true = alıcı bağlı).

/// <summary>Hap arka planı: bağlı açık yeşil, değil açık kırmızı.</summary>
public class AliciStatusBgConverter : IValueConverter
{
    private static readonly IBrush Bagli = new SolidColorBrush(Color.Parse("#D1FAE5"));
    private static readonly IBrush Degil = new SolidColorBrush(Color.Parse("#FFE4E6"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Bagli : Degil;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Durum noktası: bağlı yeşil, değil kırmızı.</summary>
public class AliciStatusDotConverter : IValueConverter
{
    private static readonly IBrush Bagli = new SolidColorBrush(Color.Parse("#10B981"));
    private static readonly IBrush Degil = new SolidColorBrush(Color.Parse("#F43F5E"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Bagli : Degil;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Yazı ve simge rengi: bağlı koyu yeşil, değil koyu kırmızı.</summary>
public class AliciStatusTextConverter : IValueConverter
{
    private static readonly IBrush Bagli = new SolidColorBrush(Color.Parse("#047857"));
    private static readonly IBrush Degil = new SolidColorBrush(Color.Parse("#BE123C"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Bagli : Degil;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Simge: bağlı / bağlı değil.</summary>
public class AliciStatusIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? MaterialIconKind.AccessPoint : MaterialIconKind.AccessPointOff;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
