using System.Globalization;
using System.Resources;

namespace ZaltaNor.Printing.Windows.Localization;

internal static class PrintingText
{
    /// <summary>
    /// The base name must match the embedded resource's namespace path, or every lookup returns
    /// null.
    /// </summary>
    private static readonly ResourceManager Resources = new(
        "ZaltaNor.Printing.Windows.Resources.PrintingStrings",
        typeof(PrintingText).Assembly);

    public static string Get(string key)
        => Resources.GetString(key, CultureInfo.CurrentUICulture) ?? $"[{key}]";

    /// <summary>
    /// The format culture is CurrentCulture while lookup uses CurrentUICulture, so numbers and
    /// dates follow regional settings, not the UI language.
    /// </summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
