using System.Reflection;
using System.Runtime.InteropServices;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>
/// View model for the About / Help → Über ZaltaNor dialog. Surfaces the
/// version, build identifier (timestamp of the running binary), .NET runtime,
/// and OS string so the user can read or copy-and-paste them in support
/// requests.
/// </summary>
public sealed class AboutDialogViewModel
{
    public AboutDialogViewModel()
    {
        Version       = ZaltaNor.Designer.Services.AppInfo.Version;
        Build         = ResolveBuildStamp();
        Runtime       = ".NET " + System.Environment.Version.ToString(3);
        OsDescription = RuntimeInformation.OSDescription.Trim();
        Copyright     = "© " + System.DateTime.Now.Year + " ZaltaNor";
    }

    public string Version { get; }
    public string Build { get; }
    public string Runtime { get; }
    public string OsDescription { get; }
    public string Copyright { get; }

    /// <summary>
    /// The build configuration (Debug/Release) followed by the running
    /// assembly's last-write date, formatted as yyyy-MM-dd.
    /// </summary>
    private static string ResolveBuildStamp()
    {
        var entry   = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var version = entry.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "Release";

        var path = entry.Location;
        if (string.IsNullOrEmpty(path))
            path = System.Environment.ProcessPath; // single-file publish path

        try
        {
            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            {
                var stamp = System.IO.File.GetLastWriteTime(path);
                return $"{version} ({stamp:yyyy-MM-dd})";
            }
        }
        catch { /* Best-effort. */ }

        return version;
    }
}
