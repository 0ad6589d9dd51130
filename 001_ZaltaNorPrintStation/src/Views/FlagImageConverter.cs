using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ZaltaNor.PrintStation.Views;

/// <summary>
/// Wandelt einen Sprach-Code ("de"/"en") in das zugehörige Flaggen-Bild aus den
/// App-Ressourcen ("Flag.de"/"Flag.en"). Liefert <see cref="DependencyProperty.UnsetValue"/>
/// zurück, falls keine Flagge für den Code existiert.
/// </summary>
public sealed class FlagImageConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The resource is looked up by "Flag." plus the code, for example "de" looks up "Flag.de";
        // non-string values and codes without a matching resource fall through.
        if (value is string code
            && Application.Current?.TryFindResource("Flag." + code) is ImageSource image)
        {
            return image;
        }
        // UnsetValue lets the binding fall back to its FallbackValue or default instead of
        // receiving null.
        return DependencyProperty.UnsetValue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
