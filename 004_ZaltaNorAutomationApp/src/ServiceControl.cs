using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace ZaltaNor.Automation.App;

/// <summary>
/// The automation service as the Windows service manager sees it. Reading its state needs no rights;
/// every change runs in an elevated copy of this program (<see cref="RunElevatedAsync"/>), which
/// carries out one verb through <see cref="Execute"/> and exits with its result.
/// </summary>
/// <remarks>
/// Verbs: <c>--install-service</c>, <c>--uninstall-service</c>, <c>--start-service</c>,
/// <c>--stop-service</c> and <c>--set-service-account &lt;handoff file&gt;</c> from the console;
/// <c>--install</c>, <c>--uninstall</c>, <c>--start</c> and <c>--repair</c> from the installer.
/// </remarks>
public sealed class ServiceControl
{
    public const string ServiceName = "ZaltaNorAutomation";

    private const string DisplayName = "ZaltaNor Automation";
    private const int ExitMissingHost = 2;
    private const int ExitNoCredentials = 13;
    private const int ErrorCancelled = 1223;
    private static readonly TimeSpan StatusWait = TimeSpan.FromSeconds(30);

    /// <summary>The service host, installed beside this program.</summary>
    public static string ServiceExecutablePath { get; } = Path.Combine(AppContext.BaseDirectory, "ZaltaNor.Automation.Service.exe");

    public static bool ServiceExecutableExists => File.Exists(ServiceExecutablePath);

    public ServiceState State()
    {
        using ServiceController service = new(ServiceName);
        try
        {
            return service.Status switch
            {
                ServiceControllerStatus.Running => ServiceState.Running,
                ServiceControllerStatus.Stopped => ServiceState.Stopped,
                _ => ServiceState.Other,
            };
        }
        catch (InvalidOperationException)
        {
            // The service manager knows no service by this name.
            return ServiceState.NotInstalled;
        }
    }

    public string? Account() => ServiceIdentity.Current(ServiceName);

    /// <summary>Starts this program again elevated (UAC prompt) with one verb and waits for it to end.</summary>
    public async Task<ElevationResult> RunElevatedAsync(string verb, string? argument = null)
    {
        ProcessStartInfo start = new(Environment.ProcessPath!)
        {
            UseShellExecute = true,
            Verb = "runas",
            Arguments = argument is null ? verb : verb + " \"" + argument + "\"",
        };

        int exitCode;
        try
        {
            using Process process = Process.Start(start)!;
            await process.WaitForExitAsync().ConfigureAwait(true);
            exitCode = process.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // The user said no to the UAC prompt.
            return ElevationResult.Cancelled;
        }
        catch (Win32Exception ex)
        {
            return ElevationResult.Failed("start-failed", ex.Message);
        }

        return (exitCode, verb) switch
        {
            (0, _) => ElevationResult.Succeeded,
            (ExitMissingHost, "--install-service") => ElevationResult.Failed("missing-host", ServiceExecutablePath),
            (ExitNoCredentials, "--set-service-account") => ElevationResult.Failed("no-credentials"),
            (_, "--set-service-account") => ElevationResult.Failed("account-failed", new Win32Exception(exitCode).Message, exitCode),
            _ => ElevationResult.Failed("exit-code", null, exitCode),
        };
    }

    /// <summary>Carries out one verb (already elevated) and returns the process exit code, 0 on success.</summary>
    public static int Execute(string verb, string serviceExecutable, string? argument, string? secondArgument)
    {
        try
        {
            switch (verb)
            {
                case "--install":
                case "--install-service":
                    return File.Exists(serviceExecutable) ? Sc("create", ServiceName, "binPath=", Quote(serviceExecutable), "start=", "auto", "DisplayName=", DisplayName) : ExitMissingHost;
                case "--uninstall":
                case "--uninstall-service":
                    StopService();
                    return Sc("delete", ServiceName);
                case "--start":
                case "--start-service":
                    return StartService();
                case "--stop-service":
                    return StopService();
                case "--repair":
                    // Points an existing service at this installation's host, or installs it anew, and starts it.
                    if (!File.Exists(serviceExecutable))
                    {
                        return ExitMissingHost;
                    }
                    int configured = Sc(new ServiceControl().State() == ServiceState.NotInstalled ? "create" : "config",
                        ServiceName, "binPath=", Quote(serviceExecutable), "start=", "auto", "DisplayName=", DisplayName);
                    return configured != 0 ? configured : StartService();
                case "--set-service-account":
                    return SetAccount(ServiceCredentialHandoff.Read(argument));
                default:
                    return 1;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or System.ServiceProcess.TimeoutException)
        {
            // The service manager's own error number where there is one.
            return (ex as Win32Exception ?? ex.InnerException as Win32Exception)?.NativeErrorCode ?? 1;
        }
    }

    private static string Quote(string path) => "\"" + path + "\"";

    private static int StartService()
    {
        using ServiceController service = new(ServiceName);
        if (service.Status != ServiceControllerStatus.Running)
        {
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, StatusWait);
        }
        return 0;
    }

    private static int StopService()
    {
        using ServiceController service = new(ServiceName);
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, StatusWait);
        }
        return 0;
    }

    /// <summary>Runs the service manager's own command line tool and returns its exit code.</summary>
    private static int Sc(params string[] arguments)
    {
        ProcessStartInfo start = new("sc.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (string argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        using Process process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Changes the logon account through the service manager, so the password stays off every command line.</summary>
    private static int SetAccount((string Account, string? Password)? credential)
    {
        if (credential is not { } account)
        {
            return ExitNoCredentials;
        }

        using ServiceController service = new(ServiceName);
        const uint ServiceNoChange = 0xFFFFFFFF;
        bool changed = ChangeServiceConfig(service.ServiceHandle, ServiceNoChange, ServiceNoChange, ServiceNoChange,
            null, null, IntPtr.Zero, null, account.Account, account.Password ?? string.Empty, null);
        return changed ? 0 : Marshal.GetLastWin32Error();
    }

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig(SafeHandle service, uint serviceType, uint startType, uint errorControl,
        string? binaryPath, string? loadOrderGroup, IntPtr tagId, string? dependencies, string? account, string? password, string? displayName);
}
