#nullable enable

using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Automation.Core.Ledger;

/// <summary>
/// Durable record of every row a profile has handled. It is what lets a
/// restart — planned or not — pick up without printing anything twice.
/// </summary>
public interface IJobLedger
{
    /// <summary>
    /// Claims a row for printing. Returns <c>true</c> when this process
    /// should print it, <c>false</c> when it is already printed or in
    /// progress — the caller must then skip it outright. A row that
    /// previously failed may be claimed again.
    /// </summary>
    Task<bool> TryClaimAsync(string profileId, string batchId, TriggerRow row, CancellationToken cancellationToken = default);

    /// <summary>Records how far a row got, moving it forward but never back.</summary>
    Task RecordStepAsync(string profileId, string batchId, string rowKey, JobStage stage, string? detail = null, CancellationToken cancellationToken = default);

    /// <summary>Marks a row printed and records the handover evidence.</summary>
    Task MarkPrintedAsync(string profileId, string batchId, string rowKey, PrintReceipt receipt, CancellationToken cancellationToken = default);

    /// <summary>Marks a row deliberately skipped — nothing to print for it.</summary>
    Task MarkSkippedAsync(string profileId, string batchId, string rowKey, string reason, CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks a row failed. A failed row may be claimed and retried later. A
    /// row already <see cref="RowState.Printed"/> is left alone so a stale
    /// retry can never downgrade real delivery evidence.
    /// </summary>
    Task MarkFailedAsync(string profileId, string batchId, string rowKey, JobError error, CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks every in-progress row quarantined. Called once on startup: a
    /// row left in-progress means the process died mid-print, and its state
    /// — whether the label reached the printer — cannot be proved, so it
    /// must be reviewed rather than reprinted or assumed done. Returns how
    /// many rows were quarantined.
    /// </summary>
    Task<int> QuarantineStaleAsync(CancellationToken cancellationToken = default);

    /// <summary>The ledger row for one row, or null when it has never been handled.</summary>
    Task<LedgerRow?> GetRowAsync(string profileId, string batchId, string rowKey, CancellationToken cancellationToken = default);

    /// <summary>The stage timeline of one row, oldest first.</summary>
    Task<IReadOnlyList<LedgerStep>> GetStepsAsync(string profileId, string batchId, string rowKey, CancellationToken cancellationToken = default);

    /// <summary>Most recent rows, optionally for one profile. Backing the history UI.</summary>
    Task<IReadOnlyList<LedgerRow>> RecentAsync(string? profileId = null, int limit = 200, CancellationToken cancellationToken = default);

    /// <summary>
    /// Each profile's per-state row counts — the totals behind "did every
    /// label get printed?".
    /// </summary>
    Task<IReadOnlyDictionary<string, ProfileTally>> TallyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Each profile's row counts limited to rows last updated at or after
    /// the profile's own start time, so rows from a prior session of the
    /// same profile fall outside the count. A profile absent
    /// from the result has no rows since its start. A profile present with
    /// <see cref="ProfileTally.Total"/>=0 has been started but has handled
    /// nothing yet.
    /// </summary>
    Task<IReadOnlyDictionary<string, ProfileTally>> TallySinceAsync(
        IReadOnlyDictionary<string, DateTimeOffset> startedAt, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records a reprint as a distinct new row — keyed
    /// <c>ReprintKey.For(<paramref name="original"/>.RowKey)</c> — and
    /// returns its key. The original row and its history are untouched: a
    /// reprint neither reverts the original nor re-claims it, and its
    /// <see cref="LedgerRow.BatchId"/> identifies the whole lineage.
    /// </summary>
    Task<string> RecordReprintAsync(LedgerRow original, string by, string comment, PrintReceipt receipt, CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies old rows out to the archive and deletes them locally: detail
    /// steps older than <paramref name="detailOlderThan"/> first, then whole
    /// rows older than <paramref name="keysOlderThan"/> (reckoned from last
    /// update). Terminal states only — in-progress rows are never archived
    /// or deleted. Run from a maintenance job, never from the service's
    /// own schedule; the ledger must still be enough to answer "did every
    /// label get printed?".
    /// </summary>
    Task PruneAsync(TimeSpan detailOlderThan, TimeSpan keysOlderThan, CancellationToken cancellationToken = default);
}

/// <summary>
/// The furthest a row has got through its life. The ledger keeps this as a
/// floor: a late step can never drag a row's recorded stage backwards.
/// </summary>
public enum JobStage
{
    /// <summary>Seen in the source, not yet claimed.</summary>
    Detected = 0,

    /// <summary>Claimed by this process for printing.</summary>
    Claimed = 1,

    /// <summary>Read out of the source.</summary>
    Parsed = 2,

    /// <summary>Turned into template variables.</summary>
    Mapped = 3,

    /// <summary>Picked the template and layout to print.</summary>
    TemplateResolved = 4,

    /// <summary>Picked the printer to print on.</summary>
    PrinterResolved = 5,

    /// <summary>Bytes produced for the label.</summary>
    Rendered = 6,

    /// <summary>Bytes handed into the spool.</summary>
    Spooled = 7,

    /// <summary>Bytes written to the printer.</summary>
    Sent = 8,

    /// <summary>The printer reported back.</summary>
    Acknowledged = 9,

    /// <summary>
    /// Where things end up when the process died before it could say
    /// otherwise — the row needs an operator's eyes.
    /// </summary>
    Unknown = 10,
}

/// <summary>
/// The lifecycle state of one ledger row. The values are pinned, as they are
/// stored in the ledger.
/// </summary>
public enum RowState
{
    /// <summary>Claimed; not yet printed, skipped, failed, or quarantined.</summary>
    InProgress = 0,

    /// <summary>The printer accepted the bytes — delivery evidence recorded.</summary>
    Printed = 1,

    /// <summary>Deliberately skipped; nothing was printed for this row.</summary>
    Skipped = 2,

    /// <summary>Failed and may be retried or reprinted.</summary>
    Failed = 3,

    /// <summary>Left in progress by a process that died; an operator must review it.</summary>
    Quarantined = 4,
}
