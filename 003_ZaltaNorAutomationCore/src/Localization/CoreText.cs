namespace ZaltaNor.Automation.Core.Localization;

using System.Globalization;
using System.Resources;

using ZaltaNor.Core.Localization;

/// <summary>Resources of the Core: texts after the user interface language.</summary>
public static class CoreText
{
    /// <summary>
    /// Base name must match the embedded resource name, or every lookup returns the bracketed key.
    /// </summary>
    private static readonly ResourceManager Resources = new(
        "ZaltaNor.Automation.Core.Resources.CoreStrings",
        typeof(CoreText).Assembly);

    /// <summary>
    /// Only these language codes are offered to the system-language pick, so the fallback culture
    /// is always one of them.
    /// </summary>
    private static readonly string[] Languages = ["cs", "en", "de", "sk"];

    /// <summary>
    /// culture of the texts from here on; null follows the system language.
    /// </summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>Text for key in the current language; the key in brackets when missing.</summary>
    public static string Get(string key) => Resources.GetString(key, Culture ?? SystemLanguage()) ?? "[" + key + "]";

    /// <summary>the system language picked from the supported ones</summary>
    private static CultureInfo SystemLanguage() => CultureInfo.GetCultureInfo(UiLanguage.FromSystem(Languages, null));

    /// <summary>
    /// Numbers and dates follow the chosen Culture, else the current culture rather than the
    /// system-picked text language, so the two can differ.
    /// </summary>
    public static string Format(string key, params object[] args) =>
        string.Format(Culture ?? CultureInfo.CurrentCulture, Get(key), args);
}
