/*
 * Negates a bound boolean in both directions, so one bool property can drive the opposite state in
 * the view.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZaltaNor.Designer.Converters
{
    [ValueConversion(typeof(System.Boolean), typeof(System.Boolean))]
    public sealed class InverseBooleanConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Non-bool input, null included, gives false, not the true a negation might suggest.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool b ? !b : false;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool b ? !b : false;
    }
}
