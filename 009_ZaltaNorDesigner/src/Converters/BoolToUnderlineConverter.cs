/*
 * Turns a bound boolean into a WPF text decoration collection that holds an underline or nothing,
 * and reads the flag back from such a collection.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows;
using System.Windows.Documents;

namespace ZaltaNor.Designer.Converters;

[ValueConversion(typeof(bool), typeof(TextDecorationCollection))]
public sealed class BoolToUnderlineConverter : IValueConverter
{
    /// <summary>
    /// False, null and non-bool values each get a new empty collection, so no decoration is drawn.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? TextDecorations.Underline : new TextDecorationCollection();

    /// <summary>
    /// True if any decoration sits at the underline position, even next to others. Null or other
    /// types give false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is TextDecorationCollection coll && coll.Any(static t => t.Location == TextDecorationLocation.Underline);
}
