/*
 * Shows an element only when the bound value is a positive int; zero, negatives, null and non-int
 * values all collapse it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZaltaNor.Designer.Views;

/// <summary>count &gt; 0 -&gt; Visible, jinak Collapsed.</summary>
[ValueConversion(typeof(int), typeof(Visibility))]
public sealed class CountToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int n && n > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Returning UnsetValue makes the binding skip any write-back, so this converter works one way
    /// only.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => DependencyProperty.UnsetValue;
}
