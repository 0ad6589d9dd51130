namespace ZaltaNor.Automation.Core.Ledger;

/// <summary>One row of the ledger — a job's state in a given run (profile, batch, row).</summary>
public sealed record LedgerRow
{
    public required string ProfileId { get; init; }

    public required string BatchId { get; init; }

    /// <summary>
    /// Together with ProfileId and BatchId this names one job in one run.
    /// </summary>
    public required string RowKey { get; init; }

    public required RowState State { get; init; }

    public string? InputJson { get; init; }

    public string? TemplateFingerprint { get; init; }

    public string? PrinterName { get; init; }

    /// <summary>
    /// Zero when not set, because the value is not nullable.
    /// </summary>
    public int Copies { get; init; }

    public string? ErrorCode { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Zero by default; retries raise it.
    /// </summary>
    public int Attempts { get; init; }

    /// <summary>
    /// FirstSeenUtc and UpdatedUtc default to DateTimeOffset.MinValue unless set.
    /// </summary>
    public DateTimeOffset FirstSeenUtc { get; init; }

    public DateTimeOffset UpdatedUtc { get; init; }

    /// <summary>RowKey of the original job if this record is a reprint.</summary>
    public string? ReprintOf { get; init; }

    /// <summary>who triggered the reprint</summary>
    public string? ReprintBy { get; init; }

    /// <summary>comment for the reprint</summary>
    public string? ReprintComment { get; init; }
}
