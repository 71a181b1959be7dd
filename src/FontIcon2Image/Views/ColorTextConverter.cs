using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace FontIcon2Image.Views;

/// <summary>A colour as the #AARRGGBB text people type; text that names no colour leaves the colour as it was.</summary>
public sealed class ColorTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Color colour ? colour.ToString(CultureInfo.InvariantCulture) : string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        try
        {
            return ColorConverter.ConvertFromString(value as string ?? string.Empty) ?? Binding.DoNothing;
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException) // half-typed "sc#" colours
        {
            return Binding.DoNothing;
        }
    }
}
