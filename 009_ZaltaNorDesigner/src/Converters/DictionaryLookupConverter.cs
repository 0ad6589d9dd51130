using System.Globalization;
using System.Windows.Data;

namespace ZaltaNor.Designer.Converters;

/// <summary>
/// Looks up a key in the bound IDictionary. XAML passes the key via <c>ConverterParameter</c>.
/// Returns <see cref="string.Empty"/> when the value is not a dictionary, the parameter is null,
/// or the key is absent — so the bound Text holds an empty string instead of going null.
/// </summary>
public sealed class DictionaryLookupConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Each failed check returns an empty string rather than null, so bound text never goes
        // null.
        if (value is not System.Collections.IDictionary dict)
            return string.Empty;

        if (parameter is not string key || key.Length == 0)
            return string.Empty;

        if (!dict.Contains(key))
            return string.Empty;

        // A key present with a null value also maps to an empty string.
        return dict[key] ?? string.Empty;
    }

    /// <summary>
    /// UnsetValue tells the binding there is no value, so this converter works one way only.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => System.Windows.DependencyProperty.UnsetValue;
}
