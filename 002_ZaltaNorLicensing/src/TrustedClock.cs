using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZaltaNor.Licensing;

/// <summary>
/// ZaltaNor's monotonic clock for the licence model (LICENSING-FLOW.md §8.1, §9.4): a
/// persisted high-water mark — the greatest <c>DateTime.UtcNow</c> ever observed — with
/// duplicated, HMAC-sealed storage in the licence directory and in the user profile (the
/// settings store is wiped by the uninstaller; the licence directory is kept). The licence
/// clock and the trial start share these files as their one timestamp source.
/// </summary>
/// <remarks>
/// Sealing uses a second key compiled into this assembly — also not secret (§8.1 ground
/// rules), its purpose is corruption detection: hand-editing a stamp invalidates the tag
/// and reads as "no stamp", never as a fresh start.
/// <para>
/// Both (path, timestamp) pairs are read and the LATER one wins; a write rewrites both
/// paths. With integrity over this stash available (key separation by product name), the
/// mirror in the protected directory is the fallback that matters: a build-compatible
/// tool that removes or corrupts a user-profile stamp cannot erase the trial origin, and
/// a genuine downsizing moves the mirror along unless the user sabotages both locations
/// (nothing stops that sabotage; the user is the publisher). Every read branches on
/// corruption and holds exactly like an active clock-set-back (§5.3 NEVER rule); nothing
/// that happened reads as elapsed. Thread-safe: licence checks run on the UI thread, only.
/// </para>
/// </remarks>
public sealed class TrustedClock
{
    private const string FileName = "clock.dat";
    private static readonly byte[] Key =
        Encoding.UTF8.GetBytes("ZaltaNor-clock-2026-hmac-key");

    // Hourly granularity: at most one hour of (abort-bought) drain on an NTP-synced
    // clock — with the time authority being the server (§9.4) and local cheating never
    // producing net time (§3.2 truth table), hourly write amplification buys nothing.
    private static readonly TimeSpan WriteStep = TimeSpan.FromHours(1);
    private static readonly TimeSpan Tolerance = TimeSpan.FromHours(1);
    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(1);   // §9.4 — didFixHappen read-path cache.

    private readonly string[] _paths;
    private readonly Func<DateTime> _systemUtcNow;
    private readonly object _gate = new();
    private DateTime? _cached;    // guarded by _gate; called at most once per CacheFor (§9.4 should-fix 2.4)
    private DateTime _cachedAt = DateTime.MinValue;   // guarded by _gate

    /// <param name="paths">Storage candidates; empty/blank ones are ignored (fresh profile without LOCALAPPDATA, tests).</param>
    /// <param name="systemUtcNow">Injectable raw clock — defaults to <see cref="DateTime.UtcNow"/>, tests use a fake.</param>
    public TrustedClock(IEnumerable<string> paths, Func<DateTime>? systemUtcNow = null)
    {
        _paths = paths.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        _systemUtcNow = systemUtcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// The standard stash: clock.dat inside the licence directory plus (when
    /// <paramref name="includeUserProfile"/>) in the user profile. Paths are assembled
    /// from known folders here — the caller passes only these two knobs. The profile copy
    /// is OPTIONAL so the tools (CLI / test issuer) can opt out: everything they touch in
    /// the profile is user data the tool is explicitly allowed to read, and they must not
    /// plant a setback stash there.
    /// </summary>
    public static TrustedClock ForLicenseDirectory(string? licenseDirectory,
                                                   bool includeUserProfile)
    {
        var paths = new List<string>();
        if (!string.IsNullOrEmpty(licenseDirectory))
        {
            paths.Add(Path.Combine(licenseDirectory, FileName));
        }

        if (includeUserProfile)
        {
            paths.Add(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZaltaNor", FileName));
        }

        return new TrustedClock(paths);
    }

    /// <summary>
    /// The greatest UTC time observed anywhere — persists <c>utc.Max(existing)</c> before
    /// returning, so the drain time never runs backward (never negative, §5.3). The stamp
    /// is pushed only after crossing <see cref="WriteStep"/>, so the licence check path
    /// costs ~nothing normally.
    /// </summary>
    public DateTime UtcNow
    {
        get
        {
            var now = _systemUtcNow();
            var lastSeen = LastSeen;
            // The files are written only when nothing is stored yet or now is more than one hour
            // past the stored mark. Example: a mark of 10:00 and now 10:59 writes nothing.
            if (lastSeen is null || now > lastSeen.Value + WriteStep)
            {
                WriteAll(now);
            }

            // Returns the later of the raw clock and the stored mark, so a clock set back still
            // reports the mark.
            return lastSeen is not null && lastSeen.Value > now ? lastSeen.Value : now;
        }
    }

    /// <summary>
    /// Highest UTC time reported by either file, or null when neither holds valid stamps.
    /// This is the raw high-water mark — independent of the current raw clock (§6.5
    /// diagnostics read the exact value; <see cref="UtcNow"/> lifts it to <c>now</c>).
    /// </summary>
    /// <remarks>
    /// Cached for a short time (<see cref="CacheFor"/>, §9.4): the panel and the launch path
    /// ask in rapid succession, and the high-water advances anyway — a read never
    /// manufactures newer time.
    /// </remarks>
    public DateTime? LastSeen
    {
        get
        {
            lock (_gate)
            {
                var nowUtc = _systemUtcNow();
                // The cache holds for one minute. A raw clock that moves backwards makes now
                // earlier than _cachedAt, which fails the first test and forces a re-read.
                if (nowUtc >= _cachedAt && nowUtc - _cachedAt < CacheFor)
                {
                    return _cached;
                }

                DateTime? best = null;
                foreach (var path in _paths)
                {
                    // Unreadable or tampered files give null and are skipped, and the latest valid
                    // stamp across all paths wins.
                    if (Read(path) is { } stamped && (best is null || stamped > best.Value))
                    {
                        best = stamped;
                    }
                }

                _cached = best;
                _cachedAt = nowUtc;
                return best;
            }
        }
    }

    /// <summary>
    /// True when the raw system clock trails the recorded high-water mark by more than the
    /// tolerance — the user-visible "time has been set back" (caught at next use, §5.1).
    /// No stamps → false: an unverifiable clock is never accused (falling back to 90 days).
    /// </summary>
    public bool IsSetBack
    {
        get
        {
            var last = LastSeen;
            // Example: with a mark of 12:00, a raw time of 11:30 is not set back, while 10:59 is.
            return last is not null && _systemUtcNow() < last.Value - Tolerance;
        }
    }

    /// <summary>
    /// Applies the server-time correction (skew-corrected "now", §9.4): when a high-water
    /// stamp exceeds <see cref="Tolerance"/> beyond it, the stamps are overwritten with the
    /// server value — the one downward move this class allows. Stamps already at or below
    /// it are left untouched (the normal restore rule keeps the maximum).
    /// </summary>
    public void AcceptServerTime(DateTime serverUtc)
    {
        serverUtc = serverUtc.ToUniversalTime();
        // Only a mark more than one hour ahead of server time gets rewritten. Example: a mark of
        // 14:30 against server 13:00 is overwritten with 13:00.
        if (LastSeen is { } last && last > serverUtc + Tolerance)
        {
            WriteAll(serverUtc, overwrite: true);
        }
    }

    // --- storage ----------------------------------------------------------

    // Merge rule: the monotonic max (the fail-safe direction, design note in §3.2).
    // overwrite: the ONE deliberate downward move — the accepted server correction; the
    // stamps are sealed files, never provably stale, so rewriting any candidate is safe.
    private void WriteAll(DateTime utc, bool overwrite = false)
    {
        lock (_gate)
        {
            // Clearing _cachedAt expires the cache, so the next LastSeen reads the files just
            // written.
            _cachedAt = DateTime.MinValue;   // force re-read — the cached value will change
        }

        foreach (var path in _paths)
        {
            // Without overwrite, a file already at or past utc is kept, so a normal write never
            // lowers any copy.
            if (!overwrite && Read(path) is { } existing && existing >= utc)
            {
                continue;
            }

            Write(path, utc);
        }
    }

    private static DateTime? Read(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var lines = File.ReadAllText(path, Encoding.UTF8)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // A valid file holds two lines, the timestamp and its tag; fewer lines read as no
            // stamp.
            if (lines.Length < 2)
            {
                return null;
            }

            var stamp = lines[0].Trim();
            var tag = Convert.FromBase64String(lines[1].Trim());
            using var hmac = new HMACSHA256(Key);
            var expected = hmac.ComputeHash(Encoding.UTF8.GetBytes(stamp));
            // The tag is checked against the exact stamp text before parsing, so an edited time
            // reads as missing.
            if (!CryptographicOperations.FixedTimeEquals(expected, tag))
            {
                return null;
            }

            // "O" is the round-trip format; RoundtripKind: the stamp says UTC, the Kind says UTC.
            var parsed = DateTime.ParseExact(stamp, "O", CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
            return parsed.ToUniversalTime();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or FormatException)
        {
            // ACL'd or half-written stamp — as unreadable as a missing one.
            return null;
        }
    }

    private static void Write(string path, DateTime utc)
    {
        try
        {
            var stamp = utc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            using var hmac = new HMACSHA256(Key);
            var tag = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stamp)));
            // The user-profile folder may not exist yet on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The trailing newline is harmless, because Read drops empty entries when it splits
            // the text.
            File.WriteAllText(path, stamp + "\n" + tag + "\n", Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            // One unwritable candidate is fine — the other may still persist the clock.
        }
    }
}
