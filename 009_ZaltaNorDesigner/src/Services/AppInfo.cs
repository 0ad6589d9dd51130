using System.Reflection;

namespace ZaltaNor.Designer.Services;

/// <summary>Version metadata resolved at startup.</summary>
public static class AppInfo
{
    /// <summary>
    /// Resolved version string used for the window title and logging.
    /// Reads <see cref="AssemblyInformationalVersionAttribute"/> first
    /// (stripping the git SHA suffix), falling back to
    /// <see cref="AssemblyFileVersionAttribute"/> then to
    /// <see cref="AssemblyName.Version"/>.
    /// </summary>
    public static string Version { get; } = ResolveVersion();

    /// <summary>Full version string used for the window title (e.g. "ZaltaNor Designer 1.6.0").</summary>
    public static string TitleSuffix => $"ZaltaNor Designer {Version}";

    /// <summary>
    /// When the running build was made, stamped into the assembly at build time (see the project
    /// file), so the maintenance gate compares the licence's maintenance end with the build itself.
    /// </summary>
    public static DateTime BuildDateUtc { get; } = DateTime.Parse(
        typeof(AppInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "BuildDateUtc").Value!,
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);

    private static string ResolveVersion()
    {
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        // InformationalVersion (e.g. "1.6.0+abc1234") — strip git SHA after '+'
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plusIndex = informational.IndexOf('+');
            return plusIndex >= 0 ? informational[..plusIndex] : informational;
        }

        // FileVersion (e.g. "1.6.0.0" → normalised to "1.6.0")
        var fileVersion = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
        if (!string.IsNullOrWhiteSpace(fileVersion))
        {
            var parts = fileVersion.Split('.');
            return parts.Length >= 3 ? string.Join('.', parts[..3]) : fileVersion;
        }

        // Last resort
        return asm.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
