/*
 * Maps an alignment onto WPF text alignment. The alignment comes either as a string or as the core
 * model's horizontal alignment enum. Conversion back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using CoreModels = ZaltaNor.Core.Models;

namespace ZaltaNor.Designer.Converters;

[ValueConversion(typeof(string), typeof(TextAlignment))]
public sealed class StringToTextAlignmentConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The match ignores case, so "center" and "Right" both work. Any other text gives Left.
        if (value is string s)
            return s.ToUpperInvariant() switch
            {
                "CENTER" => TextAlignment.Center,
                "RIGHT" => TextAlignment.Right,
                _ => TextAlignment.Left
            };

        // Enum members other than Center and Right fall through to Left.
        if (value is CoreModels.HorizontalAlignment h)
            return h switch
            {
                CoreModels.HorizontalAlignment.Center => TextAlignment.Center,
                CoreModels.HorizontalAlignment.Right => TextAlignment.Right,
                _ => TextAlignment.Left
            };

        // Null and values of any other type also default to Left.
        return TextAlignment.Left;
    }

    /// <summary>
    /// Binding.DoNothing leaves the source value untouched, so this converter only works one way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
