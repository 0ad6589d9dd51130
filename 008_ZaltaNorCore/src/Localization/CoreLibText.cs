using System.Globalization;
using System.Resources;

namespace ZaltaNor.Core.Localization;

/// <summary>Localized strings of the core library; missing keys come back as "[key]".</summary>
internal static class CoreLibText
{
    /// <summary>
    /// Resolved against the manifest resource name in this assembly; a wrong base name makes every
    /// lookup fall back to "[key]".
    /// </summary>
    private static readonly ResourceManager Resources =
        new("ZaltaNor.Core.Resources.CoreLibStrings", typeof(CoreLibText).Assembly);

    public static string Get(string key)
        => Resources.GetString(key, CultureInfo.CurrentUICulture) ?? "[" + key + "]";

    /// <summary>
    /// The template uses UI culture while the arguments format with the current culture, so numbers
    /// and dates follow regional settings.
    /// </summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
