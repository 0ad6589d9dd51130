/*
 * Derives a per-machine identifier from the registry MachineGuid and, through WMI, the baseboard
 * serial number and processor ID. Each reader returns an empty string on any failure or missing
 * value, so Compute still returns a hash, just from fewer inputs. The labelled values are joined
 * and SHA-256 hashed into 64 lowercase hex characters, which the license code compares
 * case-insensitively.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ZaltaNor.Licensing;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class HardwareFingerprint
{
    /// <summary>
    /// Spočítej hardware fingerprint tohoto PC.
    /// Pouze Windows; na Linuxu/Macu vyhodí PlatformNotSupported.
    /// </summary>
    public static string Compute()
    {
        // The attribute only drives analyzer warnings; this runtime check makes other platforms
        // throw instead of hashing empty inputs.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            throw new PlatformNotSupportedException("Hardware fingerprint je podporován pouze na Windows.");

        var machineGuid = GetMachineGuid();
        var baseboardSerial = GetWmi("Win32_BaseBoard", "SerialNumber");
        var cpuId = GetWmi("Win32_Processor", "ProcessorId");

        // The labels keep fields apart, e.g. an empty GUID gives "MG:|BB:serial|PR:id" rather than
        // a shifted concatenation.
        var data = $"MG:{machineGuid}|BB:{baseboardSerial}|PR:{cpuId}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data))).ToLowerInvariant();
    }

    private static string GetMachineGuid()
    {
        try
        {
            // Registry64 makes a 32-bit process read the same key as a 64-bit one rather than the
            // redirected view.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                       .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static string GetWmi(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (ManagementBaseObject mo in searcher.Get())
            {
                using (mo)
                {
                    // With several instances, such as multiple processors, the first non-blank
                    // trimmed value wins.
                    var v = mo[property]?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(v))
                        return v;
                }
            }
        }
        catch { }
        return "";
    }
}
