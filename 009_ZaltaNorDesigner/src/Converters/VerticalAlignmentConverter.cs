/*
 * Translates the core model's vertical alignment enum into WPF's VerticalAlignment for one-way
 * binding.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using CoreModels = ZaltaNor.Core.Models;

namespace ZaltaNor.Designer.Converters;

[ValueConversion(typeof(CoreModels.VerticalAlignment), typeof(VerticalAlignment))]
public sealed class VerticalAlignmentConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Center and Bottom map directly. Every other member of the enum becomes Top.
        if (value is CoreModels.VerticalAlignment v)
            return v switch
            {
                CoreModels.VerticalAlignment.Center => System.Windows.VerticalAlignment.Center,
                CoreModels.VerticalAlignment.Bottom => System.Windows.VerticalAlignment.Bottom,
                _ => System.Windows.VerticalAlignment.Top
            };
        // Null and values that are not the core enum also give Top.
        return System.Windows.VerticalAlignment.Top;
    }

    /// <summary>
    /// Binding.DoNothing means edits in the view are never written back into the model.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
