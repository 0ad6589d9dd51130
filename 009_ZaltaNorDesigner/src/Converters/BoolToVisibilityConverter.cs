/*
 * Converts only a boxed true to Visible; false, null or any non-boolean value gives Collapsed.
 * ConvertBack gives true only for Visible, so Hidden turns into false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZaltaNor.Designer.Converters;

/// <summary>True → Visible, false → Collapsed.</summary>
[ValueConversion(typeof(bool), typeof(Visibility))]
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility.Visible;
}
