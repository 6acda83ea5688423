using System.Globalization;
using Avalonia.Data.Converters;

namespace Elravik.App.Converters;

/// <summary>
/// null ya da boş/boşluk metin → false, başka her değer (ör. Bitmap) → true.
/// "invert" parametresi sonucu tersine çevirir.
/// </summary>
public class NullOrEmptyToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var dolu = value is string s ? !string.IsNullOrWhiteSpace(s) : value is not null;
        var tersi = string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase);
        return dolu != tersi;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
