namespace ZaltaNor.Automation.Core.Running;

using System.Collections.Generic;

/// <summary>
/// What the machine's Test button gets back from one profile: how far the wiring goes and what it
/// found, nothing about which window or language draws it.
///
/// <c>Rows</c> counts every row the wiring answered about, whatever came of it — label rows, or for
/// a lookup wiring the article rows that cleared their resolver; label rows are what
/// <c>Printed</c> and <c>Failed</c> count.
///
/// <c>Batches</c> counts what dispatch would have given to a printer — a source-only wiring
/// has batches but neither printed nor failed them; <c>Details</c> is those rows in source order.
/// </summary>
public sealed record ProfileLiveTestResult(
    LiveTestOutcome Outcome,
    int Rows,
    int Printed,
    int Failed,
    int Skipped,
    int Batches = 0,
    IReadOnlyList<ProfileTestRunRow>? Details = null)
{
    /// <summary>
    /// What one run did to each row of the live batch, in source order — the values that will be
    /// sent, the table coordinates they came from, and how it turned out.
    /// </summary>
    public IReadOnlyList<ProfileTestRunRow> RowDetails =>
        Details ?? Array.Empty<ProfileTestRunRow>();

    /// <summary>A result that finished but tells nothing to show about rows.</summary>
    public static ProfileLiveTestResult Nothing(LiveTestOutcome outcome) =>
        new(outcome, 0, 0, 0, 0);
}
