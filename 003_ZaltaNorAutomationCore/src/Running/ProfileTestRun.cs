using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Automation.Core.Running;

/// <summary>
/// Maps a profile over a batch of rows and reports what each one becomes - without
/// touching the ledger, the printer, or the source.
///
/// It is the same <see cref="MappingEngine"/> the runner uses, so what Test run shows
/// is exactly what the next real batch would print.
/// </summary>
public static class ProfileTestRun
{
    /// <summary>
    /// Rows come back in input order, one result per row, and nothing is claimed, recorded or
    /// printed.
    /// </summary>
    public static ProfileTestRunResult Run(JobMapping mapping, IReadOnlyList<TriggerRow> rows)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        ArgumentNullException.ThrowIfNull(rows);

        var results = new List<ProfileTestRunRow>(rows.Count);

        foreach (var row in rows)
        {
            results.Add(Describe(mapping, row));
        }

        return new ProfileTestRunResult(results);
    }

    private static ProfileTestRunRow Describe(JobMapping mapping, TriggerRow row)
    {
        var mapped = MappingEngine.Map(mapping, row);

        return mapped.Outcome switch
        {
            MappingOutcome.Mapped => ProfileTestRunRow.ForJob(row.RowKey, mapped.Job!),
            MappingOutcome.Skipped => ProfileTestRunRow.ForSkip(row.RowKey, mapped.Reason ?? ZaltaNor.Automation.Core.Localization.CoreText.Get("TestRun_Skipped")),
            _ => ProfileTestRunRow.ForFailure(row.RowKey, mapped.Error!),
        };
    }
}
