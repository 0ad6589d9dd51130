using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZaltaNor.Licensing;
using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Designer.Services;

/// <summary>Tells <c>App</c> whether a licensed user's maintenance window still
/// covers <see cref="AppInfo.BuildDateUtc"/>. Trial users always pass.</summary>
public sealed class MaintenanceGate
{
    // How long a build newer than the maintenance end keeps starting before it is blocked.
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);

    private readonly TrialLicenseService _trial;
    private readonly ILicenseService _license;
    private readonly string _stateFilePath;

    public MaintenanceGate(TrialLicenseService trial, ILicenseService license)
    {
        ArgumentNullException.ThrowIfNull(trial);
        ArgumentNullException.ThrowIfNull(license);

        _trial = trial;
        _license = license;

        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZaltaNor");
        Directory.CreateDirectory(dir);
        _stateFilePath = Path.Combine(dir, "maintenance-grace.dat");
    }

    public MaintenanceGateResult Evaluate(DateTime? nowUtc = null)
    {
        DateTime now = nowUtc ?? DateTime.UtcNow;

        // A trial licence skips the check entirely and keeps any existing grace file.
        if (_trial.IsActive)
        {
            return MaintenanceGateResult.Ok();
        }

        LicenseStatus status = _license.Status;
        // Invalid licences pass here; this gate only judges maintenance coverage, not licence
        // validity.
        if (!status.IsValid)
        {
            return MaintenanceGateResult.Ok();
        }

        DateTime? maintenanceEnd = status.MaintenanceExpiresAt;
        if (maintenanceEnd is null)
        {
            return MaintenanceGateResult.Ok();
        }

        // A build dated up to and including the maintenance end is covered; clearing the state
        // means a later lapse starts a fresh seven-day grace.
        if (AppInfo.BuildDateUtc <= maintenanceEnd.Value)
        {
            ResetGraceState();
            return MaintenanceGateResult.Ok();
        }

        // If the file is missing, tampered, or signed for another token, the clock starts from
        // now.
        DateTime firstBadLaunch = ReadOrInitGraceState(now, status.Token?.TokenId);
        TimeSpan used = now - firstBadLaunch;
        // Example: first bad launch on day 0 and now day 5 leaves 2 days; at exactly day 7
        // remaining is zero and the result is Blocked.
        TimeSpan remaining = GracePeriod - used;

        if (remaining <= TimeSpan.Zero)
        {
            return MaintenanceGateResult.Blocked(maintenanceEnd.Value, AppInfo.BuildDateUtc);
        }

        return MaintenanceGateResult.Grace(maintenanceEnd.Value, AppInfo.BuildDateUtc, remaining);
    }

    // Keeps the first launch outside maintenance; the stored timestamp is signed with an
    // HMAC keyed by the license token id, so an edited or foreign state file is ignored.
    private DateTime ReadOrInitGraceState(DateTime now, string? tokenId)
    {
        if (TryReadGraceState(tokenId, out DateTime firstBadLaunch))
        {
            return firstBadLaunch;
        }

        WriteGraceState(now, tokenId);
        return now;
    }

    private bool TryReadGraceState(string? tokenId, out DateTime firstBadLaunch)
    {
        firstBadLaunch = default;

        if (!File.Exists(_stateFilePath))
        {
            return false;
        }

        try
        {
            string raw = File.ReadAllText(_stateFilePath, Encoding.UTF8);
            int split = raw.IndexOf('|');
            // A separator at index 0 means an empty date part, which is treated like a missing
            // file.
            if (split <= 0)
            {
                return false;
            }

            string datePart = raw[..split];
            string sigPart = raw[(split + 1)..];

            string expected = ComputeHmac(datePart, tokenId);
            // FixedTimeEquals also returns false on a length mismatch, so a truncated signature
            // simply fails.
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(expected),
                    System.Text.Encoding.ASCII.GetBytes(sigPart)))
            {
                return false;
            }

            // AssumeUniversal with AdjustToUniversal keeps the "Z" timestamp as UTC with Kind Utc,
            // so subtracting it from UtcNow is consistent.
            return DateTime.TryParse(datePart,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out firstBadLaunch);
        }
        catch
        {
            return false;
        }
    }

    private void WriteGraceState(DateTime when, string? tokenId)
    {
        // Second precision only; a value written and read back loses its fractional seconds.
        string datePart = when.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        string sig = ComputeHmac(datePart, tokenId);
        File.WriteAllText(_stateFilePath, datePart + "|" + sig, Encoding.UTF8);
    }

    private void ResetGraceState()
    {
        if (File.Exists(_stateFilePath))
        {
            try { File.Delete(_stateFilePath); }
            catch { /* best effort; next call will just re-init */ }
        }
    }

    private static string ComputeHmac(string data, string? tokenId)
    {
        const string appSalt = "zaltanor-maintenance-gate-v1::";
        // Keyed by the token id, so a state file copied from another licence fails verification
        // and the grace restarts.
        byte[] key = Encoding.UTF8.GetBytes(appSalt + (tokenId ?? "no-token"));
        using var hmac = new HMACSHA256(key);
        byte[] sig = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        // Uppercase hex of the 32-byte hash, 64 characters, compared as ASCII on read.
        return Convert.ToHexString(sig);
    }
}

public enum MaintenanceGateState
{
    Ok,
    Grace,
    Blocked,
}

/// <summary>Immutable result of <see cref="MaintenanceGate.Evaluate"/>.</summary>
public sealed record MaintenanceGateResult(
    MaintenanceGateState State,
    DateTime? MaintenanceEnd,
    DateTime? BuildDate,
    TimeSpan? GraceRemaining)
{
    public static MaintenanceGateResult Ok() =>
        new(MaintenanceGateState.Ok, null, null, null);

    public static MaintenanceGateResult Grace(DateTime maintenanceEnd, DateTime buildDate, TimeSpan graceRemaining) =>
        new(MaintenanceGateState.Grace, maintenanceEnd, buildDate, graceRemaining);

    public static MaintenanceGateResult Blocked(DateTime maintenanceEnd, DateTime buildDate) =>
        new(MaintenanceGateState.Blocked, maintenanceEnd, buildDate, TimeSpan.Zero);
}
