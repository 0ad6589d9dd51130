using System.Globalization;
using System.Windows.Data;

using ZaltaNor.Automation.App.Resources;

namespace ZaltaNor.Automation.App.Wizard;

/// <summary>
/// Zeigt eine Enumerationsoption als lokalisierte Anzeige statt des rohen .NET-Bezeichners an
/// (XAML-Bindung). Liefert <see cref="Strings.Get"/> keinen Eintrag (Ergebnis beginnt mit
/// <c>[</c>), wird der rohe Enumerationswert zurueckgeliefert statt eines leeren Feldes oder
/// einer Ausnahme, sodass ein vergessener Schluessel die Oberflaeche nicht blockiert.
/// </summary>
public sealed class EnumDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Nicht-Enumerationswerte werden unveraendert als Text angezeigt; nur echte
        // Enumerationswerte werden lokalisiert.
        if (value is not Enum e)
        {
            return value?.ToString() ?? string.Empty;
        }

        // Key pattern is "Enum_" + type name + "_" + member, e.g. a member Tcp of type TriggerKind
        // gives "Enum_TriggerKind_Tcp".
        string display = Strings.Get("Enum_" + e.GetType().Name + "_" + e);
        // A result starting with "[" is read as a missing key, so a real translation starting with
        // "[" would also fall back to the raw name.
        return display.StartsWith('[') ? e.ToString() : display;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Display only; the binding must be one-way.
        throw new NotSupportedException();
    }
}
