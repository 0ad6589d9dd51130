/*
 * Multiplies millimetres by 96/25.4, about 3.78 pixels per millimetre, so 50 mm becomes about
 * 188.98 px, and ConvertBack divides. A value that is not a double converts to 0, but going back
 * leaves the source unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZaltaNor.Designer.Converters;

/// <summary>Millimetres of the label to WPF pixels (96 per inch) and back.</summary>
[ValueConversion(typeof(double), typeof(double))]
public sealed class MmToPxConverter : IValueConverter
{
    private const double MmToWpfPx = 96.0 / 25.4;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is double mm ? mm * MmToWpfPx : 0.0;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is double px ? px / MmToWpfPx : Binding.DoNothing;
}
