using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Elravik.App.Converters;

// Öğrenci kartı: girdi kartın IsActive değeri (true = kumandası yakın zamanda görüldü).

/// <summary>Avatar dairesinin arka planı.</summary>
public class StudentAvatarBgConverter : IValueConverter
{
    private static readonly IBrush Aktif = new SolidColorBrush(Color.Parse("#D1FAE5"));
    private static readonly IBrush Pasif = new SolidColorBrush(Color.Parse("#E2E8F0"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Aktif : Pasif;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Fotoğraf yokken gösterilen varsayılan avatar simgesinin rengi.</summary>
public class StudentIconColorConverter : IValueConverter
{
    private static readonly IBrush Aktif = new SolidColorBrush(Color.Parse("#047857"));
    private static readonly IBrush Pasif = new SolidColorBrush(Color.Parse("#94A3B8"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Aktif : Pasif;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>İsim bandı; üzerindeki yazı beyaz olduğu için iki durumda da koyu renk.</summary>
public class StudentBannerBgConverter : IValueConverter
{
    private static readonly IBrush Aktif = new SolidColorBrush(Color.Parse("#10B981"));
    private static readonly IBrush Pasif = new SolidColorBrush(Color.Parse("#64748B"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Aktif : Pasif;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
