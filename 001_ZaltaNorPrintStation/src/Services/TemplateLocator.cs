using System.IO;

namespace ZaltaNor.PrintStation.Services;

/// <summary>
/// Turns the value a scanned row held into a file on this station.
/// </summary>
/// <remarks>
/// A relative reference is resolved against the template folder, so a database row
/// holding just the file name is enough. An absolute path may point anywhere.
/// </remarks>
public static class TemplateLocator
{
    /// <summary>Path to the file on this station, or <c>null</c> when nothing is there.</summary>
    public static string? Find(string reference, string? templateFolder)
    {
        if (string.IsNullOrWhiteSpace(reference)) return null;

        var candidate = reference.Trim();
        if (!Path.IsPathRooted(candidate))
        {
            if (string.IsNullOrWhiteSpace(templateFolder)) return null;
            candidate = Path.Combine(templateFolder, candidate);
        }

        if (!candidate.EndsWith(".lpx", StringComparison.OrdinalIgnoreCase))
            candidate += ".lpx";

        try
        {
            var full = Path.GetFullPath(candidate);
            return File.Exists(full) ? full : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
