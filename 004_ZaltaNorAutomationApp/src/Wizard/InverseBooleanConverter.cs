using System.Globalization;
using System.Windows.Data;

namespace ZaltaNor.Automation.App.Wizard;

/// <summary>
/// Kehrt einen booleschen Wert fuer eine XAML-Bindung um (etwa IsEnabled = !IsBusy), in beide
/// Richtungen. Nicht-boolesche Werte ergeben <c>false</c>.
/// </summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-bool input gives false, not true.
        return value is bool boolValue && !boolValue;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Same inversion back, so a two-way binding writes the negated value to the source.
        return value is bool boolValue && !boolValue;
    }
}
