using System.Text.Json;
using System.Text.Json.Serialization;
using ZaltaNor.Automation.Core.Running;

namespace ZaltaNor.Automation.Service.Heartbeat;

/// <summary>
/// Writes the heartbeat JSON the UI reads to turn a forgotten or silently-failing service into a bell.
/// <para>
/// <b>Written to a temp file and then moved over the real one</b>: the UI must never observe a half-written document - a torn read
/// would read as "service unreachable" for one tick and flicker the bell for no reason.
/// </para>
/// </summary>
public sealed class HeartbeatWriter
{
	private static readonly JsonSerializerOptions Options = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};

	private readonly string _path;
	private readonly TimeProvider _time;

	public HeartbeatWriter(string path, TimeProvider? timeProvider = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);

		_path = path;
		_time = timeProvider ?? TimeProvider.System;
	}

	public async Task WriteAsync(IReadOnlyList<ProfileStatus> statuses, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(statuses);

		HeartbeatPayload payload = new(
			_time.GetUtcNow(),
			statuses
				.Select(s => new HeartbeatProfile(s.ProfileId, s.Name, s.State.ToString(), s.LastBatchUtc, s.Printed, s.Failed, s.LastError, s.StartedUtc, s.Events))
				.ToArray());

		// A bare file name has no directory part, so creation is skipped and the file goes to the
		// working directory.
		string? directory = Path.GetDirectoryName(_path);
		if (!string.IsNullOrEmpty(directory))
		{
			Directory.CreateDirectory(directory);
		}

		// The temp name sits beside the target so the move stays on the same volume.
		string temporary = _path + ".tmp";
		string json = JsonSerializer.Serialize(payload, Options);
		await File.WriteAllTextAsync(temporary, json, cancellationToken).ConfigureAwait(false);
		// Overwrite replaces the previous heartbeat in one move; a crash between the two steps
		// leaves the old heartbeat in place plus a stray temp file.
		File.Move(temporary, _path, overwrite: true);
	}
}
