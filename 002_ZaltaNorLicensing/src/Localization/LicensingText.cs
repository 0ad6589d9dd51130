using System.Globalization;
using System.Resources;

namespace ZaltaNor.Licensing.Localization;

/// <summary>
/// Central localization facade for the licensing library. The optional hosting app owns
/// the effective culture, so the library resolves resources against the current UI
/// culture instead of meddling with culture selection itself. A missing key is never a
/// crash — a bracketed key surfaces in review and tests.
/// </summary>
internal static class LicensingText
{
    private static readonly ResourceManager Resources = new(
        "ZaltaNor.Licensing.Resources.LicensingStrings",
        typeof(LicensingText).Assembly);

    /// <summary>
    /// A missing resource returns "[key]" instead of null, so callers always receive a string.
    /// </summary>
    public static string Get(string key) =>
        Resources.GetString(key, CultureInfo.CurrentUICulture) ?? $"[{key}]";

    /// <summary>
    /// Resources use the UI culture, while number and date arguments are formatted with the current
    /// culture.
    /// </summary>
    public static string Format(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
