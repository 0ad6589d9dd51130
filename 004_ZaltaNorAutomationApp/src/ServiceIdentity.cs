using Microsoft.Win32;

namespace ZaltaNor.Automation.App;

/// <summary>The Windows account a service logs on as.</summary>
public static class ServiceIdentity
{
    /// <summary>The account the service is configured to log on as, or null when it is not installed.</summary>
    public static string? Current(string serviceName)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName);
        return key?.GetValue("ObjectName") as string;
    }

    /// <summary>
    /// The account as the service manager stores it: a local account written <c>.\name</c> or
    /// with this machine's name becomes <c>.\name</c>; the built-in accounts get their full names.
    /// </summary>
    public static string Normalize(string account)
    {
        string trimmed = account.Trim();
        switch (trimmed.ToLowerInvariant())
        {
            case "localsystem":
                return "LocalSystem";
            case "localservice":
                return @"NT AUTHORITY\LocalService";
            case "networkservice":
                return @"NT AUTHORITY\NetworkService";
        }

        int slash = trimmed.IndexOf('\\');
        if (slash > 0 && string.Equals(trimmed[..slash], Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            return @".\" + trimmed[(slash + 1)..];
        }

        return slash < 0 && !trimmed.Contains('@') ? @".\" + trimmed : trimmed;
    }
}
