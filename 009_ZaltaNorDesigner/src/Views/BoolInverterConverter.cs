/*
 * Inverts boolean values in both binding directions and passes any non-bool value through
 * unchanged, and the shared Instance lets bindings reuse one converter.
 */
using System.Globalization;
using System.Windows.Data;

namespace ZaltaNor.Designer.Views;

/// <summary>true&lt;-&gt;false.</summary>
[ValueConversion(typeof(bool), typeof(bool))]
public sealed class BoolInverterConverter : IValueConverter
{
    public static readonly BoolInverterConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : value;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : value;
}
