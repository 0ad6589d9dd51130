using System.IO;
using System.Text.Json;

namespace ZaltaNor.Automation.App.Services;

/// <summary>
/// Reads the service-state heartbeat file.
/// </summary>
public sealed class HeartbeatReader
{
    private static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Case-insensitive camelCase names and skipped comments tolerate hand-edited or differently
    /// cased files.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private readonly string _path;
    private readonly TimeProvider _time;

    public HeartbeatReader(string path, TimeProvider? timeProvider = null)
    {
        _path = path;
        _time = timeProvider ?? TimeProvider.System;
    }

    public async Task<IReadOnlyDictionary<string, ServiceProfileState>> ReadAsync(
        CancellationToken cancellationToken = default)
    {
        // Returned on every failure path so callers never receive null, only an empty map.
        var empty = new Dictionary<string, ServiceProfileState>(StringComparer.Ordinal);
        HeartbeatDocument? document;
        try
        {
            if (!File.Exists(_path)) return empty;
            await using var stream = new FileStream(
                _path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            document = await JsonSerializer.DeserializeAsync<HeartbeatDocument>(
                stream,
                Options,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return empty;
        }

        if (document?.Profiles == null) return empty;
        // A missing UpdatedUtc deserializes as the default value, so the age check treats it as
        // stale; a file older than three minutes means the service is taken as not running.
        if (_time.GetUtcNow() - document.UpdatedUtc > MaximumAge) return empty;
        
        var result = new Dictionary<string, ServiceProfileState>(StringComparer.Ordinal);
        foreach (var profile in document.Profiles)
        {
            // Profiles without an id are skipped; a repeated id keeps the last entry, since the
            // indexer overwrites.
            if (string.IsNullOrWhiteSpace(profile.ProfileId)) continue;
            result[profile.ProfileId] = new ServiceProfileState(
                profile.State ?? string.Empty,
                profile.StartedUtc,
                profile.LastBatchUtc,
                profile.Printed,
                profile.Failed,
                profile.LastError,
                profile.Events);
        }

        return result;
    }

    private sealed record HeartbeatDocument(
        DateTimeOffset UpdatedUtc,
        IReadOnlyList<HeartbeatProfileDocument> Profiles);

    private sealed record HeartbeatProfileDocument(
        string ProfileId,
        string Name,
        string State,
        DateTimeOffset? LastBatchUtc,
        int Printed,
        int Failed,
        string LastError,
        DateTimeOffset? StartedUtc,
        int Events);
}
