/*
 * Turns a bound boolean into a WPF font style, italic or normal, and turns an italic style back
 * into true.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace ZaltaNor.Designer.Converters;

[ValueConversion(typeof(bool), typeof(FontStyle))]
public sealed class BoolToFontStyleConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives italic. False, null or any other type gives normal.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? FontStyles.Italic : FontStyles.Normal;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is FontStyle fs && fs == FontStyles.Italic;
}
