namespace ZaltaNor.Automation.Core.Running;

/// <summary>Výsledok testovacieho prejdenia profilu.</summary>
public sealed record ProfileTestRunResult(IReadOnlyList<ProfileTestRunRow> Rows)
{
    /// <summary>Koľko vstupov bolo automaticky zmapovaných.</summary>
    public int MappedCount => Rows.Count(r => r.Outcome is ProfileTestRunOutcome.Mapped);

    /// <summary>Koľko vstupov bolo preskočených.</summary>
    public int SkippedCount => Rows.Count(r => r.Outcome is ProfileTestRunOutcome.Skipped);

    /// <summary>Koľko vstupov malo chybu pri mapovaní.</summary>
    public int FailedCount => Rows.Count(r => r.Outcome is ProfileTestRunOutcome.Failed);
}
