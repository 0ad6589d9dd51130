/*
 * Collapses the bound element while the value is null and shows it otherwise. ConvertBack returns
 * Binding.DoNothing, so a two-way binding never writes back to its source.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZaltaNor.Designer.Converters;

/// <summary>Null → Collapsed, anything else → Visible.</summary>
[ValueConversion(typeof(object), typeof(Visibility))]
public sealed class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is null ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
