using System.Windows;
using System.Windows.Data;

namespace ZaltaNor.Automation.App;

/// <summary>Visible only for a positive count; the smart-reprint row's business rule.</summary>
public sealed class CountToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Zero, negative, null or a non-int value all collapse the row, so a bound long or string
    /// never shows it.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is int count && count > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// One-way only; a two-way binding throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
