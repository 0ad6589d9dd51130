#nullable enable

namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>
/// Something that produces work and a way to confirm that work finished.
/// Folder, database, TCP, HTTP, and serial are all interchangeable behind
/// this, so the engine never asks where a row came from.
/// </summary>
public interface ITriggerSource
{
    /// <summary>Stable identifier within a profile — used to resume and to label receipts.</summary>
    string Id { get; }

    /// <summary>
    /// Produces batches until <paramref name="cancellationToken"/> is
    /// cancelled. Never throws for a transient source failure (offline
    /// database, unreachable network share): it waits and fails over, and a
    /// batch that errors part-way is marked
    /// <see cref="TriggerBatch.Partial"/> so nothing is acknowledged that was
    /// not confirmed.
    /// </summary>
    IAsyncEnumerable<TriggerBatch> WatchAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Durable per-source progress so a restart resumes instead of starting over.
/// </summary>
public interface IWatermarkStore
{
    /// <summary>The last saved watermark, or null when the source has never advanced.</summary>
    Task<string?> LoadAsync(CancellationToken cancellationToken);

    /// <summary>Stores <paramref name="watermark"/> as the new resume point.</summary>
    Task SaveAsync(string watermark, CancellationToken cancellationToken);
}

/// <summary>
/// How a source learns which rows are safe to mark complete. Every method is
/// called at most once per batch, only after the whole batch either printed
/// or failed — and only with what was actually confirmed.
/// </summary>
public interface ITriggerAck
{
    /// <summary>Called once a row's output has been delivered to the printer.</summary>
    Task RowPrintedAsync(TriggerRow row, PrintReceipt receipt, CancellationToken cancellationToken);

    /// <summary>
    /// Called once a row is known to need review. Never called for a
    /// timeout or transport failure — with those the printer may already
    /// hold the job, so the row is left for the done-check to pick up later
    /// rather than being reported failed.
    /// </summary>
    Task RowFailedAsync(TriggerRow row, JobError error, CancellationToken cancellationToken);

    /// <summary>
    /// Called once when the batch ends, with what the printer proved. How
    /// the source is marked complete is the source's business: rows,
    /// files, or one watermark.
    /// </summary>
    Task BatchFinishedAsync(BatchOutcome outcome, CancellationToken cancellationToken);
}
