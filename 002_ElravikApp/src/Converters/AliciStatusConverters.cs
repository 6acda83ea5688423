using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Material.Icons;

namespace Elravik.App.Converters;

/// <summary>true için bir fırça, diğer her değer için öteki.</summary>
public abstract class IkiDurumFircaConverter(string acik, string kapali) : IValueConverter
{
    private readonly IBrush _acik = new SolidColorBrush(Color.Parse(acik));
    private readonly IBrush _kapali = new SolidColorBrush(Color.Parse(kapali));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? _acik : _kapali;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

// Ana sayfadaki alıcı hapı: girdi HomeViewModel.AliciBagliMi (true = alıcı bağlı).

/// <summary>Hap arka planı: bağlı açık yeşil, değil açık kırmızı.</summary>
public class AliciStatusBgConverter() : IkiDurumFircaConverter("#D1FAE5", "#FFE4E6");

/// <summary>Durum noktası: bağlı yeşil, değil kırmızı.</summary>
public class AliciStatusDotConverter() : IkiDurumFircaConverter("#10B981", "#F43F5E");

/// <summary>Yazı ve simge rengi: bağlı koyu yeşil, değil koyu kırmızı.</summary>
public class AliciStatusTextConverter() : IkiDurumFircaConverter("#047857", "#BE123C");

/// <summary>Simge: bağlı / bağlı değil.</summary>
public class AliciStatusIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? MaterialIconKind.AccessPoint : MaterialIconKind.AccessPointOff;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
