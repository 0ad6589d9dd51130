/*
 * Loads and saves the station settings as one JSON file, by default settings.json in a folder
 * under the roaming application data. A plain file is deserialized directly, while a file with a
 * "locked" or "protected" key holds the settings and their lock encrypted with Windows DPAPI for
 * the current user and stored as base64. A file that cannot be read, parsed or decrypted loads as
 * an empty settings object flagged IsLockUnverifiable, and Save throws for such an object. Both
 * load paths run Complete so that older files gain missing sections.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZaltaNor.Core.Models;
using ZaltaNor.PrintStation.Models;

namespace ZaltaNor.PrintStation.Services;

/// <summary>Stores the station settings as JSON under the user profile.</summary>
public sealed class SettingsService
{
    private static readonly string DefaultSettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ZaltaNor.PrintStation", "settings.json");
    /// <summary>
    /// Protect and Unprotect must get the same entropy bytes; with other bytes, Unprotect throws a
    /// CryptographicException and the file loads as unverifiable.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("ZaltaNor.PrintStation.Settings.v1");
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    private const string LockedProperty = "locked";
    private const string ProtectedProperty = "protected";

    private readonly string _settingsFile;

    public SettingsService() : this(DefaultSettingsFile) { }

    public SettingsService(string settingsFile) => _settingsFile = settingsFile;

    public AppSettings Load()
    {
        // A missing file is not a failure: defaults come back without the unverifiable flag, so
        // they can be saved normally.
        if (!File.Exists(_settingsFile)) return new AppSettings();

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(File.ReadAllText(_settingsFile)) as JsonObject;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            root = null;
        }
        // Read errors, parse errors and valid JSON that is not an object all end here.
        if (root == null) return Unverifiable();

        // Either key alone is enough, so a file with "locked" but no "protected" value fails
        // inside LoadProtected and loads as unverifiable instead of as plain settings.
        if (root.ContainsKey(ProtectedProperty) || root.ContainsKey(LockedProperty))
            return LoadProtected(root);

        try
        {
            var settings = root.Deserialize<AppSettings>(JsonOptions) ?? new AppSettings();
            Complete(settings);
            return settings;
        }
        catch (JsonException)
        {
            return Unverifiable();
        }
    }

    public void Save(AppSettings settings)
    {
        if (settings.IsLockUnverifiable)
            throw new InvalidOperationException("Settings that failed verification are never written back.");

        // Without a lock the settings are written as plain camelCase JSON; with one, settings and
        // lock are serialized together, encrypted and stored under "protected" beside a "locked"
        // marker.
        var json = settings.Lock == null
            ? JsonSerializer.Serialize(settings, JsonOptions)
            : new JsonObject
            {
                [LockedProperty] = true,
                [ProtectedProperty] = Convert.ToBase64String(ProtectedData.Protect(
                    JsonSerializer.SerializeToUtf8Bytes(new ProtectedPayload(settings, settings.Lock), JsonOptions),
                    Entropy, DataProtectionScope.CurrentUser))
            }.ToJsonString(JsonOptions);

        Directory.CreateDirectory(Path.GetDirectoryName(_settingsFile)!);
        // The full text goes to a temporary file first, and the settings file is replaced only by
        // the move that follows.
        var temporaryFile = _settingsFile + ".tmp";
        File.WriteAllText(temporaryFile, json);
        File.Move(temporaryFile, _settingsFile, overwrite: true);
    }

    private static AppSettings LoadProtected(JsonObject root)
    {
        try
        {
            var protectedBytes = Convert.FromBase64String(root[ProtectedProperty]!.GetValue<string>());
            var payload = JsonSerializer.Deserialize<ProtectedPayload>(
                ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser), JsonOptions);
            // A payload lacking settings or lock, or whose lock has zero or negative Iterations,
            // is not accepted.
            if (payload?.Settings == null || payload.Lock == null || payload.Lock.Iterations <= 0)
                return Unverifiable();

            Complete(payload.Settings);
            // The lock kept beside the settings in the payload replaces whatever Lock value the
            // serialized settings carried.
            payload.Settings.Lock = payload.Lock;
            return payload.Settings;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException
            or InvalidOperationException or NullReferenceException)
        {
            return Unverifiable();
        }
    }

    /// <summary>
    /// Fills the sections that older settings files lack, and moves a data source that was
    /// stored under the scan settings over to the station's own data source.
    /// </summary>
    private static void Complete(AppSettings settings)
    {
        settings.DataSource ??= new();
        settings.Scan ??= new();

        var legacy = settings.Scan.DataSource;
        // An old data source stored under the scan settings moves to the station when the
        // station's type is None or scanning is enabled; otherwise the station keeps its own and
        // the old one is dropped.
        if (legacy is { Type: not DataSourceType.None })
        {
            if (settings.DataSource.Type == DataSourceType.None || settings.Scan.Enabled)
                settings.DataSource = legacy;
        }
        // Never carried again: the next save drops the key for good.
        settings.Scan.DataSource = null;
    }

    private static AppSettings Unverifiable() => new() { IsLockUnverifiable = true };

    private sealed record ProtectedPayload(AppSettings Settings, SettingsLock? Lock);
}
