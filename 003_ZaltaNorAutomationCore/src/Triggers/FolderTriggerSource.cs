/*
 * Polls a folder for files matching the configured pattern and turns each settled, complete file
 * into a TriggerBatch of rows. WatchAsync loops over ScanOnceAsync and wakes on a
 * FileSystemWatcher event or the scan interval, whichever comes first. Each pass first resumes
 * GUID folders left in work by an earlier run, then lists candidates, orders them through
 * FileQueue.Arrange and claims those that pass the settle gate. A claim moves the file into a
 * fresh GUID folder beside an origin marker; BuildBatchAsync then parses it and routes parse
 * failures to failed and oversized files to review. _observed carries settle state between passes
 * and has no locking, so passes must not overlap.
 */
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using ZaltaNor.Automation.Core.Files;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;

namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>A trigger source that polls a folder for CSV files.</summary>
/// <remarks>
/// <para>
/// A file becomes a batch by an atomic move into its own GUID folder under <c>work</c>, next to an
/// <c>.origin</c> marker that records where it came from. If the process dies mid-batch, the leftover
/// GUID folder is resumed on the next start, before any new file.
/// The <see cref="FolderTriggerAck" /> handed out by this source moves the file to <c>done</c> (success) or
/// <c>failed</c> (print or data error).
/// Stale files and files over the batch limit are set aside in <c>review</c>; files that cannot be parsed go to <c>failed</c>.
/// </para>
/// </remarks>
public sealed class FolderTriggerSource : ITriggerSource, IDisposable
{
	/// <summary>
	/// Names of the source's own first-level folders under the root; EnumerateCandidates skips any
	/// path whose first segment matches one of them, ignoring case.
	/// </summary>
	private const string WorkFolderName = "work";
	private const string DoneFolderName = "done";
	private const string ReviewFolderName = "review";
	private const string FailedFolderName = "failed";
	/// <summary>
	/// File name of the marker in each GUID folder that holds the claimed file's root-relative
	/// path; FindClaimedFile treats every other file there as the claimed one.
	/// </summary>
	internal const string OriginMarkerName = ".origin";

	private static readonly TimeSpan DefaultScanInterval = TimeSpan.FromSeconds(5);
	/// <summary>
	/// Floor on the computed wait, so a settle time that has just run out never produces a zero or
	/// negative delay.
	/// </summary>
	private static readonly TimeSpan MinimumRecheck = TimeSpan.FromMilliseconds(50);
	/// <summary>
	/// Recheck spacing for a tracked file that is past its settle time but not yet claimed, for
	/// example because it is still locked or incomplete.
	/// </summary>
	private static readonly TimeSpan PendingRecheck = TimeSpan.FromMilliseconds(250);

	private readonly TriggerSettings _settings;
	private readonly string _profileName;
	private readonly string _root;
	private readonly TimeSpan _scanInterval;
	private readonly TimeProvider _time;
	private readonly TimeSpan _settle;
	private readonly TimeSpan _incompleteGrace;
	/// <summary>
	/// Null until a completeness check has given a verifiable answer. While it is not true, an
	/// Unverifiable file is accepted as complete.
	/// </summary>
	private bool? _exporterEndsWithLineBreak;
	private bool _started;
	private FileSystemWatcher? _watcher;
	/// <summary>
	/// Settle state per relative path, ignoring case: the size and last write time, plus the
	/// timestamp when that pair was first seen. Entries are removed on claim, on set-aside and when
	/// the file disappears.
	/// </summary>
	private readonly Dictionary<string, Observation> _observed = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// GUID folders found at start that still hold a claimed file; ScanOnceAsync drains them before
	/// any new candidate.
	/// </summary>
	private readonly Queue<string> _abandonedWork = new();
	/// <summary>
	/// Maximum count 1, so any number of watcher events between passes collapses into one pending
	/// wake.
	/// </summary>
	private readonly SemaphoreSlim _wake = new(0, 1);

	/// <summary>Creates the folder source.</summary>
	/// <param name="id">Job identifier.</param>
	/// <param name="profileName">Profile name for each row's <c>_Profile</c> field.</param>
	/// <param name="settings">Trigger settings; <see cref="TriggerSettings.Kind" /> must be
	/// <see cref="TriggerKind.Folder" />.</param>
	/// <param name="scanInterval">Scan fallback interval; <c>null</c> = 5 s.</param>
	/// <param name="timeProvider">Injected clock for tests.</param>
	public FolderTriggerSource(string id, string profileName, TriggerSettings settings,
	TimeSpan? scanInterval = null, TimeProvider? timeProvider = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(id);
		ArgumentNullException.ThrowIfNull(settings);
		ArgumentException.ThrowIfNullOrWhiteSpace(settings.Path);
		if (settings.Kind != TriggerKind.Folder)
			throw new ArgumentException(CoreText.Get("Folder_NotFolderSettings"), nameof(settings));

		Id = id;
		_profileName = profileName ?? string.Empty;
		_settings = settings;
		_root = Path.GetFullPath(settings.Path);
		_scanInterval = scanInterval ?? DefaultScanInterval;
		_time = timeProvider ?? TimeProvider.System;
		// Negative settings are clamped to zero; a file then passes the settle check on its second
		// sighting, because the first sighting always returns false.
		_settle = TimeSpan.FromMilliseconds(Math.Max(0, settings.SettleMilliseconds));
		// Three scan intervals with a 5 s floor: the default 5 s interval gives 15 s, and a 1 s
		// interval gives 5 s.
		var computedGrace = _scanInterval * 3;
		_incompleteGrace = computedGrace > TimeSpan.FromSeconds(5) ? computedGrace : TimeSpan.FromSeconds(5);
	}

	/// <summary>Diagnostics sink for this source — location + message, no row data.</summary>
	public event Action<string>? Log;

	/// <inheritdoc />
	public string Id { get; }

	private string WorkRoot => Path.Combine(_root, WorkFolderName);
	private string DoneRoot => Path.Combine(_root, DoneFolderName);
	private string ReviewRoot => Path.Combine(_root, ReviewFolderName);
	private string FailedRoot => Path.Combine(_root, FailedFolderName);

	/// <inheritdoc />
	public async IAsyncEnumerable<TriggerBatch> WatchAsync([EnumeratorCancellation] CancellationToken cancellationToken)
	{
		// EnsureStarted runs once per instance. The watcher is started for each enumeration and
		// stopped in the finally block when the enumeration ends or is cancelled.
		EnsureStarted();
		StartWatcher();
		try
		{
			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Batches from one pass are yielded one at a time; the next pass starts only after
				// the consumer has pulled them all.
				foreach (var batch in await ScanOnceAsync(cancellationToken).ConfigureAwait(false))
					yield return batch;

				// Wait for the next cycle; one timer, disposed with the cycle.
				await WaitForNextCycleAsync(NextScanDelay(), cancellationToken).ConfigureAwait(false);
			}
		}
		finally
		{
			StopWatcher();
		}
	}

	/// <summary>
	/// Guarded by _started, so folder creation and crash recovery happen once even though both
	/// WatchAsync and ScanOnceAsync call this.
	/// </summary>
	private void EnsureStarted()
	{
		if (_started) return;
		_started = true;
		PrepareFolders();
		RecoverAbandonedWork();
	}

	private void PrepareFolders()
	{
		Directory.CreateDirectory(_root);
		Directory.CreateDirectory(WorkRoot);
		Directory.CreateDirectory(DoneRoot);
		Directory.CreateDirectory(ReviewRoot);
		Directory.CreateDirectory(FailedRoot);
	}

	/// <summary>Finds GUID folders left in <c>work</c> by a crashed run and resumes them first — they were
	/// claimed already, so they print before anything new.
	/// An unclaimed leftover is cleaned up as it was.</summary>
	private void RecoverAbandonedWork()
	{
		if (!Directory.Exists(WorkRoot)) return;

		// Folders are visited in case-insensitive name order, which gives a stable resume order
		// across restarts.
		foreach (var guidFolder in Directory.EnumerateDirectories(WorkRoot).Order(StringComparer.OrdinalIgnoreCase))
		{
			var claimed = FindClaimedFile(guidFolder);
			// A folder without a claimed file has nothing to print, so it is cleaned up instead of
			// queued.
			if (claimed is null)
			{
				CleanupWorkFolder(guidFolder);
				continue;
			}
			_abandonedWork.Enqueue(guidFolder);
			Log?.Invoke(CoreText.Format("Folder_ResumingAbandonedBatch", Path.GetFileName(guidFolder)));
		}
	}

	/// <summary>
	/// Returns the first file other than the marker; a claim puts exactly one such file there. Null
	/// means the folder is empty or holds only the marker.
	/// </summary>
	private static string? FindClaimedFile(string workFolder)
	{
		return Directory.EnumerateFiles(workFolder).FirstOrDefault(f =>
			!string.Equals(Path.GetFileName(f), OriginMarkerName, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Returns null when the marker is missing, blank after trimming or unreadable, and callers
	/// then fall back to the claimed file's own name.
	/// </summary>
	private static string? ReadOrigin(string workFolder)
	{
		var marker = Path.Combine(workFolder, OriginMarkerName);
		if (!File.Exists(marker)) return null;
		try
		{
			var origin = File.ReadAllText(marker).Trim();
			return origin.Length == 0 ? null : origin;
		}
		catch (IOException)
		{
			return null;
		}
	}

	private void StartWatcher()
	{
		try
		{
			// Watcher events only wake the loop early; which files exist is always decided by
			// EnumerateCandidates, so a missed or duplicate event costs at most a delay.
			var watcher = new FileSystemWatcher(_root, _settings.FilePattern)
			{
				IncludeSubdirectories = _settings.IncludeSubfolders,
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
			};
			// Creates, changes and renames only release the semaphore; deletions raise no wake.
			watcher.Created += (_, _) => Wake();
			watcher.Changed += (_, _) => Wake();
			watcher.Renamed += (_, _) => Wake();
			watcher.Error += (_, e) => Log?.Invoke(CoreText.Format("Folder_WatcherFailed", _root, e.GetException().Message));
			watcher.EnableRaisingEvents = true;
			_watcher = watcher;
		}
		catch (Exception ex) when (ex is IOException or ArgumentException)
		{
			// Without a watcher the source still runs on the scan interval alone.
			Log?.Invoke(CoreText.Format("Folder_WatcherStartFailed", _root, ex.Message));
			_watcher = null;
		}
	}

	private void Wake()
	{
		try { _wake.Release(); }
		catch (SemaphoreFullException) { /* a wake is already pending — coalesce */ }
		catch (ObjectDisposedException) { /* the source was stopped meanwhile */ }
	}

	private void StopWatcher()
	{
		// Calling this again is a no-op because the field is cleared.
		if (_watcher is null) return;
		_watcher.EnableRaisingEvents = false;
		_watcher.Dispose();
		_watcher = null;
	}

	/// <summary>How long the next wake may wait — short while files are still settling, the scan fallback otherwise.</summary>
	private TimeSpan NextScanDelay()
	{
		// With nothing tracked, only the fallback interval matters.
		if (_observed.Count == 0) return _scanInterval;
		var now = _time.GetTimestamp();
		var soonest = _scanInterval;
		foreach (var (_, observation) in _observed)
		{
			var underSettle = _time.GetElapsedTime(observation.Since, now) < _settle;
			// Example with a 2 s settle: a file seen 1.5 s ago gives 0.5 s, and a file seen 3 s
			// ago gives 250 ms. The smallest value over all files wins, and the scan interval caps
			// it from above.
			var next = underSettle ? _settle - _time.GetElapsedTime(observation.Since, now) : PendingRecheck;
			if (next < soonest) soonest = next;
		}
		return soonest < MinimumRecheck ? MinimumRecheck : soonest;
	}

	/// <summary>Waits for the scan interval / a filesystem event / cancellation, leaving no timer behind.</summary>
	private async Task WaitForNextCycleAsync(TimeSpan wait, CancellationToken cancellationToken)
	{
		// The linked source lets this method cancel both legs without cancelling the caller's
		// token.
		using var cycleCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		Task delay, wake;
		delay = Task.Delay(wait, cycleCts.Token);
		// A wake released before this call is consumed immediately, so one burst of events causes
		// one extra pass.
		wake = _wake.WaitAsync(cycleCts.Token);
		await Task.WhenAny(delay, wake).ConfigureAwait(false);
		// Cancel the loser and let it unwind, so its internal timer is disposed, not stranded.
		cycleCts.Cancel();
		try { await Task.WhenAll(delay, wake).ConfigureAwait(false); }
		catch (OperationCanceledException) { /* the losing leg — expected, not an error */ }
		// The catch above swallows cancellation no matter who caused it, so this line rethrows
		// when it was the caller's token.
		cancellationToken.ThrowIfCancellationRequested();
	}

	/// <summary>One scan pass — resumed batches first, then newly completed files in queue order. Safe to call directly.</summary>
	/// <returns>Batches ready for a trigger cycle: resumed ones first, then arranged files.</returns>
	public async Task<IReadOnlyList<TriggerBatch>> ScanOnceAsync(CancellationToken cancellationToken = default)
	{
		EnsureStarted();
		var resumed = new List<TriggerBatch>();

		while (_abandonedWork.Count > 0)
		{
			// Each queued folder is checked again because its file may have gone since recovery
			// queued it.
			var guidFolder = _abandonedWork.Dequeue();
			var claimed = FindClaimedFile(guidFolder);
			if (claimed is null)
			{
				CleanupWorkFolder(guidFolder);
				continue;
			}
			// Without a readable marker the claimed file's name is used as the origin, which makes
			// the subfolder empty.
			var originRelative = ReadOrigin(guidFolder) ?? Path.GetFileName(claimed);
			var subfolder = Path.GetDirectoryName(originRelative);
			// Resumed files go straight to parsing; the settle gate applies only to files still in
			// the watched folder.
			var resumedBatch = await BuildBatchAsync(claimed, guidFolder,
				Path.GetFileName(originRelative),
				string.IsNullOrEmpty(subfolder) ? string.Empty : subfolder,
				cancellationToken).ConfigureAwait(false);
			if (resumedBatch is not null) resumed.Add(resumedBatch);
		}

		var candidates = EnumerateCandidates();
		// Pruning before the gate means a file that disappears and comes back restarts its settle
		// timer.
		PruneTrackingFor(candidates);
		if (candidates.Count == 0) return resumed;

		// Arrange works on names only, so this map leads each queued name back to its candidate;
		// an unknown name is skipped.
		var byRelative = candidates.GroupBy(c => c.RelativePath, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
		// Arrange receives the order setting, the stale threshold and the current time, and
		// returns each file with a disposition; Review files are set aside below.
		var ordered = FileQueue.Arrange(
			candidates.Select(c => new PendingFile(c.RelativePath, c.LastWriteUtc)),
			_settings.Order, _settings.StaleAfterHours, _time.GetUtcNow());

		// This is the same list object as resumed, so resumed batches stay ahead of new ones.
		var batches = resumed;
		foreach (var queued in ordered)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (!byRelative.TryGetValue(queued.File.Name, out var candidate)) continue;

			if (queued.Disposition == FileDisposition.Review)
			{
				SetAsideForReview(candidate);
				continue;
			}
			// A file that is not ready stays in the folder with its tracking kept, and the next
			// pass checks it again.
			if (!IsReadyToClaim(candidate)) continue;

			var batch = await ClaimAndBuildBatchAsync(candidate, cancellationToken).ConfigureAwait(false);
			if (batch is not null) batches.Add(batch);
		}
		return batches;
	}

	private void SetAsideForReview(Candidate candidate)
	{
		// Tracking is dropped first, so a file that later reappears under the same path starts a
		// fresh settle timer.
		_observed.Remove(candidate.RelativePath);
		var moved = FolderMoves.MoveAvoidingCollision(candidate.FullPath, ReviewRoot);
		Log?.Invoke(CoreText.Format("Folder_StaleFileSetAside", Path.GetFileName(moved), _settings.StaleAfterHours));
	}

	/// <summary>The settle-timer / completeness gate. <c>true</c> means the file is attended: its settle
	/// timer is dropped and it may be claimed this cycle. The gate rechecks until the file has been quiet for
	/// the settle time, can be read exclusively AND is a complete file. A file that settled
	/// but is still incomplete is taken anyway once it has been quiet for the grace period (three scan
	/// intervals, at least 5 s). A file that stops changing and cannot be read stays pending
	/// indefinitely.</summary>
	private bool IsReadyToClaim(Candidate candidate)
	{
		long size;
		// If the size cannot be read, the method returns false without touching the file's
		// tracking.
		try { size = new FileInfo(candidate.FullPath).Length; }
		catch (IOException) { return false; }

		var now = _time.GetTimestamp();
		// Both size and last write time must match the previous sighting, and a change in either
		// restarts the timer, so a claim always needs at least two passes.
		if (!_observed.TryGetValue(candidate.RelativePath, out var observation)
			|| observation.Size != size || observation.LastWriteUtc != candidate.LastWriteUtc)
		{
			// First sighting or still changing — (re)start the settle timer.
			_observed[candidate.RelativePath] = new Observation(size, candidate.LastWriteUtc, now);
			return false;
		}

		// Example with a 2 s settle: a file first seen at t=0 and unchanged at t=2.1 s passes this
		// check, while at t=1 s it is told to wait.
		var age = _time.GetElapsedTime(observation.Since, now);
		if (age < _settle) return false;

		// A still-locked exporter is not ready either.
		if (!TryReadExclusively(candidate.FullPath, out var content)) return false;

		var completeness = CsvDataProvider.CheckCompleteness(content, _settings.Delimiter, _settings.HasHeader);
		// Complete is always accepted. Unverifiable is accepted unless the last verifiable file
		// ended with a line break.
		if (!(completeness == CsvCompleteness.Complete
			|| (completeness == CsvCompleteness.CompleteWithoutLineBreak && !_exporterEndsWithLineBreak.GetValueOrDefault())))
		{
			// Settled but incomplete: more may be coming. A writer that never finishes its file gets
			// a bounded grace before the file is taken anyway.
			if (age < _incompleteGrace) return false;
			// Past the grace period the file is claimed regardless, and only this log line records
			// that.
			Log?.Invoke(CoreText.Format("Folder_IncompleteTakenAnyway", Path.GetFileName(candidate.FullPath), (int)Math.Round(age.TotalSeconds)));
		}
		// Incomplete leaves the flag unchanged; Complete sets it to true, and any other result
		// sets it to false.
		if (completeness != CsvCompleteness.Incomplete) _exporterEndsWithLineBreak = completeness == CsvCompleteness.Complete;
		// If the claim fails later, the next pass starts the settle timer again from scratch.
		_observed.Remove(candidate.RelativePath);
		return true;
	}

	private static bool TryReadExclusively(string path, out byte[] content)
	{
		try
		{
			// FileShare.None makes the open fail while any other handle is open, so a busy writer
			// yields false instead of a partial read.
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
			using var memory = new MemoryStream();
			stream.CopyTo(memory);
			content = memory.ToArray();
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			content = [];
			return false;
		}
	}

	private async Task<TriggerBatch?> ClaimAndBuildBatchAsync(Candidate candidate, CancellationToken cancellationToken)
	{
		// Each claim gets a fresh GUID folder, so files with the same name from different
		// subfolders never collide in work.
		var guidFolder = Path.Combine(WorkRoot, Guid.NewGuid().ToString("n"));
		var fileName = Path.GetFileName(candidate.FullPath);
		string workingPath;
		try
		{
			Directory.CreateDirectory(guidFolder);
			workingPath = Path.Combine(guidFolder, fileName);
			// The move happens before the marker is written; if the process dies between the two,
			// recovery still resumes the folder and uses the file name as origin.
			File.Move(candidate.FullPath, workingPath);
			// The root-relative path stored here is where a resumed batch recovers its file name
			// and subfolder.
			File.WriteAllText(Path.Combine(guidFolder, OriginMarkerName), candidate.RelativePath);
		}
		catch (IOException ex)
		{
			Log?.Invoke(CoreText.Format("Folder_ClaimFailed", fileName, ex.Message));
			// Cleanup deletes the GUID folder only when it is empty, so a file that was already
			// moved in is never deleted with it.
			CleanupWorkFolder(guidFolder);
			return null;
		}

		_observed.Remove(candidate.RelativePath);
		return await BuildBatchAsync(workingPath, guidFolder, fileName, candidate.Subfolder, cancellationToken)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Parsing runs on the thread pool. Any failure other than cancellation moves the file to
	/// failed, and too many rows move it to review; both cases return null. Cancellation propagates
	/// and leaves the file in its GUID folder, where the next start resumes it.
	/// </summary>
	private async Task<TriggerBatch?> BuildBatchAsync(string workingPath, string guidFolder,
		string fileName, string subfolder, CancellationToken cancellationToken)
	{
		DataTable table;
		try
		{
			table = await Task.Run(() => ParseFile(workingPath), cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			Log?.Invoke(CoreText.Format("Folder_ParseFailed", fileName, ex.Message));
			FolderMoves.MoveAvoidingCollision(workingPath, FailedRoot);
			CleanupWorkFolder(guidFolder);
			return null;
		}

		// ParseFile reads at most BatchLimit + 1 rows, so with a limit of 500, a count of 501
		// proves the file is too large without reading the rest.
		if (table.Rows.Count > _settings.BatchLimit)
		{
			Log?.Invoke(CoreText.Format("Folder_BatchLimitExceeded", fileName, _settings.BatchLimit));
			FolderMoves.MoveAvoidingCollision(workingPath, ReviewRoot);
			CleanupWorkFolder(guidFolder);
			return null;
		}

		var rows = BuildRows(table, workingPath, fileName, subfolder);
		// The batch id combines the file name with the GUID folder name, so two files with the
		// same name get distinct ids.
		var batchId = $"{fileName}#{Path.GetFileName(guidFolder)}";
		var ack = new FolderTriggerAck(workingPath, _root, _time, Log);
		return new TriggerBatch(batchId, rows, ack);
	}

	private DataTable ParseFile(string workingPath)
	{
		// Delimiter, encoding and header settings come from the trigger settings, so peek and live
		// passes read files the same way. The row cap test keeps BatchLimit + 1 from overflowing
		// near int.MaxValue.
		var definition = new DataSourceDefinition
		{
			FilePath = workingPath,
			CsvDelimiter = _settings.Delimiter,
			Encoding = _settings.Encoding,
			HasHeaderRow = _settings.HasHeader,
		};
		// One row past the limit is enough to know the limit is exceeded.
		var maxRows = _settings.BatchLimit >= int.MaxValue - 1 ? int.MaxValue : _settings.BatchLimit + 1;
		return CsvDataProvider.PreviewData(definition, maxRows);
	}

	private IReadOnlyList<TriggerRow> BuildRows(DataTable table, string workingPath,
		string fileName, string subfolder)
	{
		// All rows of one batch share a single UTC received stamp, formatted to the second.
		var received = _time.GetUtcNow().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
		// The field always uses forward slashes; on Windows a\b becomes a/b.
		var subfolderField = subfolder.Replace(Path.DirectorySeparatorChar, '/');
		var rows = new List<TriggerRow>(table.Rows.Count);
		for (var i = 0; i < table.Rows.Count; i++)
		{
			var source = table.Rows[i];
			var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (DataColumn column in table.Columns)
				fields[column.ColumnName] = source[column] as string ?? string.Empty;
			// The underscore fields are written after the CSV columns, so a column with the same
			// name (ignoring case) is overwritten.
			fields[SystemColumns.File] = fileName;
			fields[SystemColumns.Subfolder] = subfolderField;
			fields[SystemColumns.Received] = received;
			fields[SystemColumns.Profile] = _profileName;

			// 1-based number of the data row within the file.
			var id = (i + 1).ToString(CultureInfo.InvariantCulture);
			rows.Add(new TriggerRow(id, fields));
		}
		return rows;
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<TriggerRow>> PeekAsync(CancellationToken cancellationToken = default)
	{
		// Peek claims, tracks and moves nothing, and returns the rows of the first file in queue
		// order that can be read.
		var candidates = EnumerateCandidates();
		if (candidates.Count == 0) return Array.Empty<TriggerRow>();

		// A stale threshold of 0 is passed here, and every file in the returned order is tried,
		// whatever disposition Arrange gave it.
		var ordered = FileQueue.Arrange(
			candidates.Select(c => new PendingFile(c.RelativePath, c.LastWriteUtc)),
			_settings.Order, 0, _time.GetUtcNow());
		var byRelative = candidates.GroupBy(c => c.RelativePath, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

		foreach (var queued in ordered)
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (!byRelative.TryGetValue(queued.File.Name, out var candidate)) continue;
			DataTable table;
			try
			{
				table = await Task.Run(() => ParseFile(candidate.FullPath), cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException)
			{
				// The file is logged and skipped so the next one in order is tried; other
				// exception types propagate.
				Log?.Invoke(CoreText.Format("Folder_FileUnreadable", Path.GetFileName(candidate.FullPath), ex.Message));
				continue;
			}
			// Peek shares BuildRows, so its rows carry the same fields as a live cycle's.
			return BuildRows(table, candidate.FullPath, Path.GetFileName(candidate.FullPath), candidate.Subfolder);
		}
		return Array.Empty<TriggerRow>();
	}

	private IReadOnlyList<Candidate> EnumerateCandidates()
	{
		var searchOption = _settings.IncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
		IEnumerable<string> files;
		// The listing is materialized inside the try, so enumeration errors are caught here and
		// not in the middle of the loop.
		try { files = Directory.EnumerateFiles(_root, _settings.FilePattern, searchOption).ToList(); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Log?.Invoke(CoreText.Format("Folder_WatchedFolderUnavailable", _root, ex.Message));
			return Array.Empty<Candidate>();
		}

		var candidates = new List<Candidate>();
		foreach (var full in files)
		{
			var relative = Path.GetRelativePath(_root, full);
			// Only the first segment is checked, so a folder named work nested deeper down is
			// still watched.
			var firstSegment = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
			if (IsReservedFolderName(firstSegment)) continue;
			DateTimeOffset lastWrite;
			try { lastWrite = new FileInfo(full).LastWriteTimeUtc; }
			catch (IOException) { continue; } // vanished between enumeration and stat
			// Files at the top level get an empty subfolder.
			var subfolder = Path.GetDirectoryName(relative) ?? string.Empty;
			candidates.Add(new Candidate(full, relative, subfolder, lastWrite));
		}
		return candidates;
	}

	/// <summary>Drops tracking for files that are gone — a file must see an unchanged size and date on two
	/// consecutive passes, so no stale entry may survive across a disappearance.</summary>
	/// <param name="candidates">The folder's current candidates.</param>
	private void PruneTrackingFor(IReadOnlyList<Candidate> candidates)
	{
		if (_observed.Count == 0) return;
		var present = new HashSet<string>(candidates.Select(c => c.RelativePath), StringComparer.OrdinalIgnoreCase);
		// The keys are copied with ToList first, because removing from a dictionary while
		// enumerating its keys throws.
		foreach (var key in _observed.Keys.Where(k => !present.Contains(k)).ToList())
			_observed.Remove(key);
	}

	/// <summary>Whether a first-level folder name is one of the source's own; those folders are not
	/// watched (their files never become batches on their own).</summary>
	/// <param name="name">The first relative path segment.</param>
	private static bool IsReservedFolderName(string name) =>
		string.Equals(name, WorkFolderName, StringComparison.OrdinalIgnoreCase)
		|| string.Equals(name, DoneFolderName, StringComparison.OrdinalIgnoreCase)
		|| string.Equals(name, ReviewFolderName, StringComparison.OrdinalIgnoreCase)
		|| string.Equals(name, FailedFolderName, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// If the folder is locked it is left in place; when it still holds no claimed file, the next
	/// start cleans it up again.
	/// </summary>
	private static void CleanupWorkFolder(string guidFolder)
	{
		// Marker first: only an EMPTY folder is deleted, so the marker has to go before the check.
		try
		{
			FolderMoves.RemoveOriginMarker(guidFolder);
			if (Directory.Exists(guidFolder) && !Directory.EnumerateFileSystemEntries(guidFolder).Any())
				Directory.Delete(guidFolder);
		}
		catch (IOException) { /* locked — the folder is left as it is */ }
		catch (UnauthorizedAccessException) { /* same */ }
	}

	/// <inheritdoc />
	public void Dispose() => StopWatcher();

	/// <summary>
	/// RelativePath is the key for ordering, lookup and settle tracking; FullPath is used only for
	/// file access.
	/// </summary>
	private readonly record struct Candidate(string FullPath, string RelativePath, string Subfolder, DateTimeOffset LastWriteUtc);

	/// <summary>
	/// Since is a TimeProvider timestamp, not a date, and is only ever compared through
	/// GetElapsedTime.
	/// </summary>
	private readonly record struct Observation(long Size, DateTimeOffset LastWriteUtc, long Since);
}
