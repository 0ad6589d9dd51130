using System.Globalization;

namespace ZaltaNor.Core.Localization;

/// <summary>Picks the user interface language from the languages a program supports.</summary>
public static class UiLanguage
{
    /// <summary>
    /// The two-letter code of the system's UI language when it is supported, else
    /// <paramref name="fallback"/>, else the first supported language.
    /// </summary>
    public static string FromSystem(string[] supported, string? fallback)
    {
        ArgumentNullException.ThrowIfNull(supported);
        string system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        string? match = supported.FirstOrDefault(code => string.Equals(code, system, StringComparison.OrdinalIgnoreCase));
        return match ?? fallback ?? supported.FirstOrDefault() ?? "en";
    }
}
