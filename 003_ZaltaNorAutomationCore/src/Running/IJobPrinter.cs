namespace ZaltaNor.Automation.Core.Running;

using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Profiles;

/// <summary>
/// The printing side as the automation services see it: take one computed job to a printer and
/// report what ZaltaNor did with it.
/// </summary>
/// <remarks>
/// Timeouts and overall retry attempts stay the caller's decision; the service supplies stage markers
/// and determines whether work is waiting for a resource that may become available later or faulted.
/// </remarks>
public interface IJobPrinter
{
    Task<Triggers.PrintReceipt> PrintAsync(PrintJob job, CancellationToken cancellationToken);

    /// <summary>
    /// Whether retrying later could reasonably succeed — a momentarily unavailable printer or
    /// network rather than bad data. Only transient failures are retried.
    ///
    /// Phrase matching cannot be exhaustive, so an implementation in doubt should answer true:
    /// a wrongly retried failure costs one extra attempt, while a missed transient one would
    /// print nothing until the next run.
    /// </summary>
    bool IsTransient(Exception exception);

    /// <summary>
    /// Prints reporting each attempt stage to the pipeline's own log, so a bare "Printing"
    /// spinner can say what is actually running. The default delegates to
    /// <see cref="PrintAsync(PrintJob,System.Threading.CancellationToken)"/> for printers that
    /// have nothing to report.
    /// </summary>
    Task<Triggers.PrintReceipt> PrintAsync(
        PrintJob job, Running.JobStageReporter reportStage, CancellationToken cancellationToken) =>
        PrintAsync(job, cancellationToken);

    /// <summary>
    /// Labels the printer puts on one sheet for this job; one unless the printer says otherwise.
    /// </summary>
    Task<int> LabelsPerSheetAsync(PrintJob job, CancellationToken cancellationToken) =>
        Task.FromResult(1);

    /// <summary>
    /// Prints several jobs as one document, receipts in input order. The caller has checked that
    /// every job resolves to the same printer and runs the same paper mode; anything else buys a
    /// shared fault, which is not what asking to print several labels at once means.
    /// </summary>
    Task<IReadOnlyList<Triggers.PrintReceipt>> PrintTogetherAsync(
        IReadOnlyList<PrintJob> jobs, JobStageReporter reportStage, CancellationToken cancellationToken) =>
        throw new NotSupportedException();
}

/// <summary>
/// Retry/backoff parameters for transient print failures.
///
/// The count comes from the profile (<see cref="ErrorHandling.Retries"/>); back-off doubles from the first delay,
/// capped so a pile-up of retries spreads out instead of hammering the printer.
/// </summary>
public sealed class RetryPolicy
{
    /// <summary>
    /// No retries; the one-second first delay only satisfies the positive-delay check and is never
    /// waited.
    /// </summary>
    public static RetryPolicy None { get; } = new(0, TimeSpan.FromSeconds(1));

    public RetryPolicy(int attempts, TimeSpan firstDelay, TimeSpan? maxDelay = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(attempts);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(firstDelay, TimeSpan.Zero);

        Attempts = attempts;
        FirstDelay = firstDelay;
        MaxDelay = maxDelay ?? TimeSpan.FromMinutes(5);
    }

    /// <summary>Number of retries after the first attempt.</summary>
    public int Attempts { get; }

    /// <summary>Delay before the first retry.</summary>
    public TimeSpan FirstDelay { get; }

    /// <summary>Ceiling for the backed-off delay.</summary>
    public TimeSpan MaxDelay { get; }

    /// <summary>Delay before retry number <paramref name="retry"/> (1-based).</summary>
    public TimeSpan DelayFor(int retry)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(retry, 1);

        // Doubles per retry: first delay 2 s gives 2, 4, 8, 16 s for retries 1 to 4, until the
        // cap.
        var ticks = FirstDelay.Ticks * Math.Pow(2, retry - 1);
        // Computed as a double and compared before casting, so a large retry number caps at
        // MaxDelay instead of overflowing the tick count.
        return ticks >= MaxDelay.Ticks ? MaxDelay : TimeSpan.FromTicks((long)ticks);
    }
}
