using System.Globalization;
using System.Resources;

namespace ZaltaNor.Engine.Localization;

/// <summary>
/// Tiny localization helper for strings that the Engine emits but that aren't
/// already pre-formatted by the caller. Only Engine-internal text lives here.
/// </summary>
internal static class EngineText
{
    private static readonly ResourceManager Resources = new(
        "ZaltaNor.Engine.Resources.EngineStrings",
        typeof(EngineText).Assembly);

    /// <summary>
    /// A missing key yields "[key]" instead of null, so missing translations show up in the output
    /// instead of raising errors.
    /// </summary>
    public static string Get(string key) =>
        Resources.GetString(key, CultureInfo.CurrentUICulture) ?? $"[{key}]";

    /// <summary>
    /// Placeholders are filled with the current culture, while the text itself comes from the
    /// current UI culture; the two can differ.
    /// </summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
