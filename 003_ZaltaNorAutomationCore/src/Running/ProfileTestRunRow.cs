using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Automation.Core.Running;

/// <summary>Jedna spracovaná stopa pri test run-e — jeden záznam zdroja prejdený cez mapovanie.</summary>
public sealed record ProfileTestRunRow
{
    /// <summary>Kľúč riadka v zdroji.</summary>
    public required string RowKey { get; init; }

    /// <summary>
    /// Decides which of the other fields carry data: ForJob fills the job fields, ForSkip only
    /// Message, and ForFailure Message and ErrorCode.
    /// </summary>
    public required ProfileTestRunOutcome Outcome { get; init; }

    /// <summary>Šablóna, na ktorú riadok zmapujeme. Null / prázdny pre preskočené a zlyhané riadky.</summary>
    public string? Template { get; init; }

    /// <summary>Cieľová tlačiareň zmapovaného tlačového príkazu. Null pre preskočené a zlyhané riadky.</summary>
    public string? Printer { get; init; }

    /// <summary>
    /// Stays 0 on skipped and failed rows, because only ForJob sets it.
    /// </summary>
    public int Copies { get; init; }

    /// <summary>
    /// Copied from the mapped job as is; null when the job carries no counter range, and on skipped
    /// and failed rows.
    /// </summary>
    public int? CounterFrom { get; init; }

    public int? CounterTo { get; init; }

    /// <summary>Hodnoty, ktoré sa podstrčia do šablóny.</summary>
    public IReadOnlyDictionary<string, string>? Data { get; init; }

    /// <summary>Preskakovací dôvod (<see cref="ProfileTestRunOutcome.Skipped"/>) alebo chyba mapovania (<see cref="ProfileTestRunOutcome.Failed"/>).</summary>
    public string? Message { get; init; }

    /// <summary>
    /// Set only by ForFailure, from the JobError code; null on mapped and skipped rows.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>Vytvorí <see cref="ProfileTestRunOutcome.Mapped"/> riadok z už zmapovaného tlačového príkazu.</summary>
    public static ProfileTestRunRow ForJob(string rowKey, PrintJob job) => new()
    {
        RowKey = rowKey,
        Outcome = ProfileTestRunOutcome.Mapped,
        Template = job.TemplateReference,
        Printer = job.PrinterName,
        Copies = job.Copies,
        CounterFrom = job.CounterFrom,
        CounterTo = job.CounterTo,
        Data = job.Data
    };

    /// <summary>Vytvorí <see cref="ProfileTestRunOutcome.Skipped"/> riadok.</summary>
    public static ProfileTestRunRow ForSkip(string rowKey, string reason) => new()
    {
        RowKey = rowKey,
        Outcome = ProfileTestRunOutcome.Skipped,
        Message = reason
    };

    /// <summary>Vytvorí <see cref="ProfileTestRunOutcome.Failed"/> riadok.</summary>
    public static ProfileTestRunRow ForFailure(string rowKey, JobError error) => new()
    {
        RowKey = rowKey,
        Outcome = ProfileTestRunOutcome.Failed,
        Message = error.Message,
        ErrorCode = error.Code
    };
}
