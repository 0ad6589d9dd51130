using System.Globalization;
using System.Windows.Data;

namespace ZaltaNor.Designer.Converters;

/// <summary>
/// Compares a string-valued source against the converter parameter; returns <c>true</c>
/// when they match (case-insensitive).
/// </summary>
public sealed class StringEqualsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null on either side compares as an empty string, so a null source matches a null or
        // empty parameter.
        var s = value?.ToString() ?? string.Empty;
        var p = parameter?.ToString() ?? string.Empty;
        return string.Equals(s, p, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// DoNothing leaves the source untouched when the target changes.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
