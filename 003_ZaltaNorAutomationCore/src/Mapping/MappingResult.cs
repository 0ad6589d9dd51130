namespace ZaltaNor.Automation.Core.Mapping;

using ZaltaNor.Automation.Core.Triggers;

/// <summary>
/// Each outcome carries exactly one payload: Mapped has only Job, Skipped only Reason, Failed has
/// Error.
/// </summary>
public sealed class MappingResult
{
    private MappingResult(MappingOutcome outcome, PrintJob? job, JobError? error, string? reason)
    {
        Outcome = outcome;
        Job = job;
        Error = error;
        Reason = reason;
    }

    public MappingOutcome Outcome { get; }

    public PrintJob? Job { get; }

    public JobError? Error { get; }

    public string? Reason { get; }

    public static MappingResult Mapped(PrintJob job) => new(MappingOutcome.Mapped, job, null, null);

    public static MappingResult Skipped(string reason) => new(MappingOutcome.Skipped, null, null, reason);

    /// <summary>
    /// Reason copies the error message, so callers reading only Reason get text for both skipped
    /// and failed rows.
    /// </summary>
    public static MappingResult Failed(JobError error) => new(MappingOutcome.Failed, null, error, error.Message);
}
