/*
 * Turns a test-run result row into plain display values for a results list. The outcome becomes a
 * localized label, and copies appear only for mapped rows. The two counter ends are joined into
 * one range, and data pairs and issues are each flattened into a single string. From builds the
 * preview view, and FromLive reuses it and then replaces only the outcome label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.App.Resources;

namespace ZaltaNor.Automation.App.Wizard;

/// <summary>
/// One row of the setup wizard's per-row preview-only Test Run results list —
/// a flattened, binding-friendly projection of a
/// <see cref="ProfileTestRunRow"/> with its <see cref="ProfileTestRunOutcome"/>
/// localized and its <c>Data</c> dictionary rendered as a single summary
/// string.
/// </summary>
public sealed class ProfileTestRunRowView
{
    public required string RowKey { get; init; }

    /// <summary>
    /// This is the only settable property, because FromLive overwrites it after From has built the
    /// rest of the view.
    /// </summary>
    public required string Outcome { get; set; }

    public string? Template { get; init; }

    public string? Printer { get; init; }

    /// <summary>
    /// This is null for any outcome other than Mapped, so skipped and failed rows show no copy
    /// count.
    /// </summary>
    public int? Copies { get; init; }

    /// <summary>
    /// This is filled only when both counter ends exist; for example, CounterFrom 5 and CounterTo 9
    /// give "5 – 9".
    /// </summary>
    public string? CounterRange { get; init; }

    /// <summary>
    /// This is an empty string, never null, when the row has no data; pairs Sku=A1 and Qty=2 become
    /// "Sku=A1; Qty=2".
    /// </summary>
    public required string DataSummary { get; init; }

    /// <summary><c>ErrorCode: message</c> when a code is present, else just the
    /// message.</summary>
    public string? Message { get; init; }

    /// <summary>One per line.</summary>
    public string? Issues { get; init; }

    /// <summary>Build a view from a <see cref="ProfileTestRunRow"/> with no
    /// issues attributed to it.</summary>
    public static ProfileTestRunRowView From(ProfileTestRunRow row)
        => From(row, Array.Empty<string>());

    /// <summary>Build a view for a live row progress event; like
    /// <see cref="From(ProfileTestRunRow)"/>, but a
    /// <see cref="ProfileTestRunOutcome.Mapped"/> row is labelled as printed.</summary>
    public static ProfileTestRunRowView FromLive(ProfileTestRunRow row)
    {
        // Building the full preview view first makes every field except the outcome label
        // identical to From.
        var view = From(row);
        // Only the Mapped label differs from From; skipped, failed and unrecognised outcomes get
        // the same text as in the preview.
        view.Outcome = row.Outcome switch
        {
            ProfileTestRunOutcome.Mapped => Strings.Get("Outcome_Printed"),
            ProfileTestRunOutcome.Skipped => Strings.Outcome_Skipped,
            ProfileTestRunOutcome.Failed => Strings.Outcome_Failed,
            _ => row.Outcome.ToString()
        };

        return view;
    }

    /// <summary>
    /// Issues are joined by newlines, or left null when the list is empty. Message is prefixed only
    /// when the error code is non-empty, so code "E1" with message "Timeout" gives "E1: Timeout".
    /// </summary>
    public static ProfileTestRunRowView From(ProfileTestRunRow row, IReadOnlyList<string> issues) => new()
    {
        RowKey = row.RowKey,
        Outcome = row.Outcome switch
        {
            ProfileTestRunOutcome.Mapped => Strings.Outcome_Mapped,
            ProfileTestRunOutcome.Skipped => Strings.Outcome_Skipped,
            ProfileTestRunOutcome.Failed => Strings.Outcome_Failed,
            _ => row.Outcome.ToString()
        },
        Template = row.Template,
        Printer = row.Printer,
        Copies = row.Outcome == ProfileTestRunOutcome.Mapped ? row.Copies : null,
        CounterRange = row.CounterFrom is not null && row.CounterTo is not null
            ? $"{row.CounterFrom} – {row.CounterTo}"
            : null,
        DataSummary = row.Data is { Count: > 0 }
            ? string.Join("; ", row.Data.Select(kv => kv.Key + "=" + kv.Value))
            : string.Empty,
        Message = row.ErrorCode is { Length: > 0 } code ? $"{code}: {row.Message}" : row.Message,
        Issues = issues.Count == 0 ? null : string.Join(Environment.NewLine, issues)
    };
}
