using ZaltaNor.Automation.Core.Localization;

namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>
/// Settles one claimed file of a <see cref="FolderTriggerSource"/> when its batch ends: the file
/// goes to <c>done</c> when every row printed or was skipped, to <c>failed</c> when any row failed,
/// and its GUID folder under <c>work</c> is removed.
/// </summary>
public sealed class FolderTriggerAck : ITriggerAck
{
    private readonly string _workingPath;
    private readonly string _root;
    private readonly Action<string>? _log;
    private int _failedRows;

    /// <param name="workingPath">The claimed file inside its GUID folder.</param>
    /// <param name="root">The watched folder holding <c>done</c> and <c>failed</c>.</param>
    /// <param name="timeProvider">The source's clock; settling a file needs no time of its own.</param>
    public FolderTriggerAck(string workingPath, string root, TimeProvider? timeProvider = null, Action<string>? log = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _workingPath = workingPath;
        _root = root;
        _log = log;
    }

    /// <inheritdoc />
    public Task RowPrintedAsync(TriggerRow row, PrintReceipt receipt, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    /// <inheritdoc />
    public Task RowFailedAsync(TriggerRow row, JobError error, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref _failedRows);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task BatchFinishedAsync(BatchOutcome outcome, CancellationToken cancellationToken)
    {
        var failed = outcome.Failed > 0 || Volatile.Read(ref _failedRows) > 0;
        var target = Path.Combine(_root, failed ? "failed" : "done");
        var workFolder = Path.GetDirectoryName(_workingPath)!;
        try
        {
            FolderMoves.MoveAvoidingCollision(_workingPath, target);
            FolderMoves.RemoveOriginMarker(workFolder);
            if (!Directory.EnumerateFileSystemEntries(workFolder).Any())
            {
                Directory.Delete(workFolder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Left in work, the file is resumed on the next start; its rows are in the ledger already.
            _log?.Invoke(CoreText.Format("Folder_AckMoveFailed", Path.GetFileName(_workingPath), ex.Message));
        }

        return Task.CompletedTask;
    }
}
