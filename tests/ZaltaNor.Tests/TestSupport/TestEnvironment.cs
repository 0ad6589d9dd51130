using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZaltaNor.Tests.TestSupport;

/// <summary>
/// Points HOME and XDG_DATA_HOME at a fresh temporary folder before any test runs, so the trial
/// starts there on first use and nothing touches the real user's data.
/// </summary>
internal static class TestEnvironment
{
    public static string Home { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Init()
    {
        Home = NewTempFolder("home");
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
    }

    public static string NewTempFolder(string prefix = "t")
    {
        string path = Path.Combine(Path.GetTempPath(), "zaltanor-tests", prefix + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }
}
