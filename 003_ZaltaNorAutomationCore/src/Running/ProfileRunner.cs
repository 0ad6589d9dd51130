using System.ComponentModel;
using System.Text;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Automation.Core.Running;

/// <summary>
/// Runs batches for one owned automation profile.
///
/// The delay is injected so tests can replace real retry waits with a no-op, which
/// keeps the suite fast and deterministic.
/// </summary>
public sealed class ProfileRunner
{
    private readonly AutomationProfile _profile;
    private readonly IJobLedger _ledger;
    private readonly IJobPrinter _printer;
    private readonly RetryPolicy _retry;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public ProfileRunner(
        AutomationProfile profile,
        IJobLedger ledger,
        IJobPrinter printer,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(printer);
        profile.Validate();

        _profile = profile;
        _ledger = ledger;
        _printer = printer;
        // Retries counts extra attempts after the first, so a profile with Retries 2 makes up to
        // three print attempts per row or page.
        _retry = new RetryPolicy(profile.OnError.Retries, TimeSpan.FromSeconds(profile.OnError.RetryDelaySeconds));
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// Progress messages for the console banner. Optional - the runner is fully
    /// functional with nothing subscribed.
    /// </summary>
    public event Action<string>? Log;

    /// <summary>
    /// Fires after every row the batch settles, with what this run did.
    /// </summary>
    /// <remarks>
    /// A batch settles in chunks, not one row a time: rows ride together on a sheet,
    /// and a failed chunk takes several down at once. Those fire together, too.
    /// </remarks>
    public event Action<ProfileTestRunRow>? RowFinished;

    /// <summary>
    /// Runs every row of one trigger batch and settles the whole batch.
    ///
    /// Each row is settled and acknowledged on its own, as soon as it is done -
    /// the source's delivery must not wait on rows it has nothing to do with. What
    /// is grouped is the print: rows that fit on one page go out together.
    ///
    /// A failure on one row never affects the others. The outcome says what the
    /// caller should do with the batch itself (see <see cref="BatchOutcome"/>).
    /// </summary>
    public async Task<BatchOutcome> RunBatchAsync(TriggerBatch batch, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(batch);

        var tally = new Tally();
        var sheet = new PendingSheet();
        var labelsPerSheet = new Dictionary<(string Template, string Root), int>();

        foreach (var row in batch.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var (prepared, job) = await PrepareRowAsync(batch, row, cancellationToken).ConfigureAwait(false);
            if (job is null)
            {
                // A failed row stops the batch unless the profile says to go on,
                // so whatever is waiting goes out first.
                if (prepared == RowResult.Failed && !_profile.OnError.ContinueBatchOnRowFailure)
                {
                    await FlushAsync(batch, sheet, tally, cancellationToken).ConfigureAwait(false);
                }

                // Skipped, already-handled and continued failures return true here, so only a
                // stopping failure ends the loop.
                if (!tally.Count(prepared!.Value, rows: 1, this, batch, row.RowKey))
                {
                    break;
                }

                continue;
            }

            var perSheet = await LabelsPerSheetAsync(job, labelsPerSheet, cancellationToken).ConfigureAwait(false);
            var together = CanShareSheet(job, perSheet);

            // A row that cannot share a page goes out on its own, after whatever is
            // waiting - so send order is row order.
            if (!sheet.IsEmpty &&
                (!together || !sheet.Accepts(job, perSheet)))
            {
                if (!await FlushAsync(batch, sheet, tally, cancellationToken).ConfigureAwait(false))
                {
                    break;
                }
            }

            if (!together)
            {
                var result = await PrintWithRetriesAsync(batch, row, job, cancellationToken).ConfigureAwait(false);
                if (!tally.Count(result, rows: 1, this, batch, row.RowKey))
                {
                    break;
                }

                continue;
            }

            sheet.Add(row, job, perSheet);

            if (sheet.IsFull && !await FlushAsync(batch, sheet, tally, cancellationToken).ConfigureAwait(false))
            {
                break;
            }
        }

        // Runs even after a break: rows already added to the page are printed and settled rather
        // than left claimed with no outcome.
        await FlushAsync(batch, sheet, tally, cancellationToken).ConfigureAwait(false);

        // Skipped rows are not in the outcome; they were settled with the source one by one as
        // they were skipped.
        var outcome = new BatchOutcome(tally.Printed, tally.Failed, Quarantined: 0);
        await batch.Ack.BatchFinishedAsync(outcome, cancellationToken).ConfigureAwait(false);
        return outcome;
    }

    /// <summary>
    /// Only a plain job can share a page: more than one label fits, and there is no
    /// counter to run.
    /// </summary>
    private static bool CanShareSheet(PrintJob job, int perSheet) =>
        perSheet > 1 &&
        job.Copies >= 1 &&
        job.CounterFrom is null &&
        job.CounterTo is null;

    private sealed class Tally
    {
        public int Printed { get; private set; }

        public int Failed { get; private set; }

        public int Skipped { get; private set; }

        /// <summary>
        /// Counts one finished chunk. Returns false when the outcome says the batch
        /// must not run on past it.
        /// </summary>
        /// <remarks>
        /// A chunk is the unit that either succeeds or fails whole, so one failed
        /// chunk counts as that many failed rows - failed rows go back to the source
        /// one by one.
        /// </remarks>
        public bool Count(RowResult result, int rows, ProfileRunner runner, TriggerBatch batch, string rowKey)
        {
            switch (result)
            {
                case RowResult.Printed:
                    Printed += rows;
                    break;
                case RowResult.Skipped:
                    Skipped += rows;
                    break;
                case RowResult.Failed:
                    Failed += rows;
                    // With ContinueBatchOnRowFailure set, failures are still counted but never
                    // stop the batch.
                    if (!runner._profile.OnError.ContinueBatchOnRowFailure)
                    {
                        runner.Log?.Invoke(CoreText.Format(
                            "Runner_BatchStoppedOnRowFailure",
                            runner._profile.Name, batch.BatchId, rowKey));
                        return false;
                    }

                    break;
                // Another run has already claimed this row, so it is logged and counted as skipped
                // without touching the ledger or the source.
                case RowResult.AlreadyHandled:
                    runner.Log?.Invoke(CoreText.Format(
                        "Runner_RowAlreadyHandled", runner._profile.Name, rowKey));
                    Skipped += rows;
                    break;
            }

            return true;
        }
    }

    /// <summary>
    /// Labels that ride together so far - the same job, with the same options.
    /// </summary>
    private sealed class PendingSheet
    {
        private readonly List<(TriggerRow Row, PrintJob Job)> _items = new();
        private int _perSheet;
        private int _labels;

        public bool IsEmpty => _items.Count == 0;

        /// <summary>
        /// Full means the label count just reached a whole number of pages: with 4 per sheet, rows
        /// of 1, 2 and 1 copies reach 4 and flush, while 3 then 2 copies reach 5 and keep waiting.
        /// </summary>
        public bool IsFull => _labels > 0 && _labels % _perSheet == 0;

        /// <summary>
        /// Will this job ride with what is waiting?
        ///
        /// Only when the job would print to the exact same page, with the same options.
        /// </summary>
        public bool Accepts(PrintJob job, int perSheet)
        {
            var first = _items[0].Job;
            // Compares against the first item only; every item added after it passed this same
            // check, so they all match it.
            return perSheet == _perSheet &&
                   string.Equals(job.TemplateReference, first.TemplateReference, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(job.TemplateRoot, first.TemplateRoot, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(job.PrinterName, first.PrinterName, StringComparison.OrdinalIgnoreCase) &&
                   job.ArchivePdf == first.ArchivePdf &&
                   job.Confirmation == first.Confirmation &&
                   job.WaitSeconds == first.WaitSeconds;
        }

        public void Add(TriggerRow row, PrintJob job, int perSheet)
        {
            _items.Add((row, job));
            _perSheet = perSheet;
            _labels += job.Copies;
        }

        public List<(TriggerRow Row, PrintJob Job)> Take()
        {
            // A copy is handed out because the list is cleared next; _perSheet is left as it is,
            // since Add overwrites it for the next first item.
            var items = _items.ToList();
            _items.Clear();
            _labels = 0;
            return items;
        }
    }

    private enum RowResult
    {
        Printed,
        Skipped,
        Failed,
        AlreadyHandled,
    }

    /// <summary>
    /// Everything up to the print. A row with nothing to print comes back with its
    /// final result; one that is to be printed comes back as a job.
    /// </summary>
    private async Task<(RowResult? FinalResult, PrintJob? Job)> PrepareRowAsync(
        TriggerBatch batch,
        TriggerRow row,
        CancellationToken cancellationToken)
    {
        // The claim comes before any ledger step so a row delivered twice is worked on by one run
        // only.
        if (!await _ledger.TryClaimAsync(_profile.Id, batch.BatchId, row, cancellationToken).ConfigureAwait(false))
        {
            return (RowResult.AlreadyHandled, null);
        }

        await _ledger.RecordStepAsync(_profile.Id, batch.BatchId, row.RowKey, JobStage.Parsed, null, cancellationToken).ConfigureAwait(false);

        var mapped = MappingEngine.Map(_profile.Mapping, row);

        if (mapped.Outcome == MappingOutcome.Skipped)
        {
            // A row we deliberately did not print is still settled - otherwise the
            // source would redeliver it forever.
            var reason = mapped.Reason ?? CoreText.Get("Runner_RowSkipped");
            await _ledger.MarkSkippedAsync(_profile.Id, batch.BatchId, row.RowKey, reason, cancellationToken).ConfigureAwait(false);
            // The skip is acknowledged as printed with an empty receipt so the source treats the
            // row as settled.
            await batch.Ack.RowPrintedAsync(row, new PrintReceipt(string.Empty, 0, null, DateTimeOffset.UtcNow), cancellationToken).ConfigureAwait(false);
            RowFinished?.Invoke(ProfileTestRunRow.ForSkip(row.RowKey, reason));
            return (RowResult.Skipped, null);
        }

        if (mapped.Outcome == MappingOutcome.Failed)
        {
            await FailAsync(batch, row, mapped.Error!, cancellationToken).ConfigureAwait(false);
            return (RowResult.Failed, null);
        }

        // Production policy is the profile's, not the mapping's, and the origin ties
        // the job back to this profile's source row.
        var job = mapped.Job! with
        {
            ArchivePdf = _profile.ArchivePdf,
            Confirmation = _profile.PrintConfirmation,
            WaitSeconds = _profile.PrintWaitSeconds,
            Origin = new JobOrigin(_profile.Id, batch.BatchId, row.RowKey),
        };

        await _ledger.RecordStepAsync(_profile.Id, batch.BatchId, row.RowKey, JobStage.Mapped, job.TemplateReference, cancellationToken).ConfigureAwait(false);
        return (null, job);
    }

    /// <summary>
    /// How many labels one run of this job puts on a page. Asked once per template
    /// per batch - there is no reason to ask the printer thousands of times for the
    /// same answer.
    /// </summary>
    private async Task<int> LabelsPerSheetAsync(
        PrintJob job,
        Dictionary<(string Template, string Root), int> known,
        CancellationToken cancellationToken)
    {
        var key = (job.TemplateReference, job.TemplateRoot);
        if (known.TryGetValue(key, out var perSheet))
        {
            return perSheet;
        }

        try
        {
            // A cancellation still propagates; every other failure falls back to one per page,
            // which makes CanShareSheet false and the job prints alone.
            perSheet = await _printer.LabelsPerSheetAsync(job, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A template we cannot measure still needs somewhere to go: one per page
            // is the safe answer.
            perSheet = 1;
        }

        known[key] = perSheet;
        return perSheet;
    }

    /// <summary>
    /// Prints and settles whatever is waiting. Returns false when the outcome says
    /// the batch must not run on past it.
    /// </summary>
    private async Task<bool> FlushAsync(
        TriggerBatch batch,
        PendingSheet sheet,
        Tally tally,
        CancellationToken cancellationToken)
    {
        if (sheet.IsEmpty)
        {
            return true;
        }

        var items = sheet.Take();

        // One item needs no composition.
        var result = items.Count == 1
            ? await PrintWithRetriesAsync(batch, items[0].Row, items[0].Job, cancellationToken).ConfigureAwait(false)
            : await PrintTogetherWithRetriesAsync(batch, items, cancellationToken).ConfigureAwait(false);

        // All rows of a chunk share one result, so a page failure counts every row on it as
        // failed.
        return tally.Count(result, items.Count, this, batch, RowSpan(items));
    }

    private static string RowSpan(IReadOnlyList<(TriggerRow Row, PrintJob Job)> items) =>
        items.Count == 1
            ? items[0].Row.RowKey
            : $"{items[0].Row.RowKey}–{items[^1].Row.RowKey}";

    /// <summary>
    /// Prints every row of <paramref name="items"/> on one page, then settles each
    /// row of it on its own.
    /// </summary>
    private async Task<RowResult> PrintTogetherWithRetriesAsync(
        TriggerBatch batch,
        List<(TriggerRow Row, PrintJob Job)> items,
        CancellationToken cancellationToken)
    {
        var jobs = items.Select(i => i.Job).ToList();
        var attempt = 0;

        while (true)
        {
            IReadOnlyList<PrintReceipt>? receipts = null;
            try
            {
                // A page the printer will not take means everything on it once -
                // there is no half of a page to hand back.
                receipts = await _printer.PrintTogetherAsync(
                    jobs,
                    new JobStageReporter(async (stage, detail) =>
                    {
                        // The page is one print, but every row still gets to say where
                        // it was - the inspector is asked per row.
                        foreach (var (row, _) in items)
                        {
                            await RecordDiagnosticStepAsync(batch, row, stage, detail).ConfigureAwait(false);
                        }
                    }),
                    cancellationToken).ConfigureAwait(false);

                for (var i = 0; i < items.Count; i++)
                {
                    var (row, job) = items[i];
                    // Receipts are matched to rows by position, so the printer must return one
                    // receipt per job in the order the jobs were given.
                    await _ledger.MarkPrintedAsync(_profile.Id, batch.BatchId, row.RowKey, receipts[i], cancellationToken).ConfigureAwait(false);
                    await batch.Ack.RowPrintedAsync(row, receipts[i], cancellationToken).ConfigureAwait(false);
                    await _ledger.RecordStepAsync(_profile.Id, batch.BatchId, row.RowKey, JobStage.Acknowledged, null, cancellationToken).ConfigureAwait(false);
                    RowFinished?.Invoke(ProfileTestRunRow.ForJob(row.RowKey, job));
                }

                return RowResult.Printed;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            // Once the page is printed, a ledger or acknowledgement failure is not a print failure:
            // it goes to the caller, so the page is neither printed again nor failed.
            catch (Exception ex) when (receipts is null)
            {
                var transient = _printer.IsTransient(ex);

                // A non-transient error fails at once; a transient one fails only after the last
                // retry. The failure code tells the two apart.
                if (!transient || attempt >= _retry.Attempts)
                {
                    var error = new JobError(
                        transient ? "LP-2100" : "LP-2101",
                        Describe(ex),
                        Permanent: !transient);

                    foreach (var (row, _) in items)
                    {
                        await FailAsync(batch, row, error, cancellationToken).ConfigureAwait(false);
                    }

                    return RowResult.Failed;
                }

                // Attempt numbers in the log are one-based: after the first failure it reports
                // attempt 2 of Retries + 1.
                var delay = _retry.DelayFor(attempt + 1);
                Log?.Invoke(CoreText.Format(
                    "Runner_RowRetrying", _profile.Name, RowSpan(items), Describe(ex), attempt + 2, _retry.Attempts + 1, delay.TotalSeconds));
                await _delay(delay, cancellationToken).ConfigureAwait(false);

                attempt++;
            }
        }
    }

    private async Task<RowResult> PrintWithRetriesAsync(
        TriggerBatch batch,
        TriggerRow row,
        PrintJob job,
        CancellationToken cancellationToken)
    {
        var attempt = 0;

        while (true)
        {
            PrintReceipt? receipt = null;
            try
            {
                receipt = await _printer.PrintAsync(
                    job,
                    new JobStageReporter((stage, detail) => RecordDiagnosticStepAsync(batch, row, stage, detail)),
                    cancellationToken).ConfigureAwait(false);

                await _ledger.MarkPrintedAsync(_profile.Id, batch.BatchId, row.RowKey, receipt, cancellationToken).ConfigureAwait(false);
                await batch.Ack.RowPrintedAsync(row, receipt, cancellationToken).ConfigureAwait(false);
                await _ledger.RecordStepAsync(_profile.Id, batch.BatchId, row.RowKey, JobStage.Acknowledged, null, cancellationToken).ConfigureAwait(false);
                RowFinished?.Invoke(ProfileTestRunRow.ForJob(row.RowKey, job));
                return RowResult.Printed;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            // As for a page: a failure after the print goes to the caller.
            catch (Exception ex) when (receipt is null)
            {
                var transient = _printer.IsTransient(ex);

                if (!transient || attempt >= _retry.Attempts)
                {
                    var error = new JobError(
                        transient ? "LP-2100" : "LP-2101",
                        Describe(ex),
                        Permanent: !transient);

                    await FailAsync(batch, row, error, cancellationToken).ConfigureAwait(false);
                    return RowResult.Failed;
                }

                var delay = _retry.DelayFor(attempt + 1);
                Log?.Invoke(CoreText.Format(
                    "Runner_RowRetrying", _profile.Name, row.RowKey, Describe(ex), attempt + 2, _retry.Attempts + 1, delay.TotalSeconds));
                await _delay(delay, cancellationToken).ConfigureAwait(false);

                attempt++;
            }
        }
    }

    /// <summary>
    /// Steps are the request/response inspector - useful, but never worth a row.
    /// </summary>
    private async Task RecordDiagnosticStepAsync(TriggerBatch batch, TriggerRow row, JobStage stage, string? detail)
    {
        try
        {
            // CancellationToken.None keeps a diagnostic step from being dropped when the run is
            // cancelled mid-print.
            await _ledger.RecordStepAsync(_profile.Id, batch.BatchId, row.RowKey, stage, detail, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log?.Invoke(CoreText.Format(
                "Runner_StepNotRecorded", _profile.Name, row.RowKey, stage, ex.Message));
        }
    }

    /// <summary>
    /// Names the whole chain of a failure, native error number included.
    /// </summary>
    internal static string Describe(Exception exception)
    {
        var builder = new StringBuilder();
        Append(builder, exception);

        // Each inner exception is appended in turn, e.g. "IOException: write failed <-
        // Win32Exception: access denied (Win32 5)".
        for (var inner = exception.InnerException; inner is not null; inner = inner.InnerException)
        {
            builder.Append(" <- ");
            Append(builder, inner);
        }

        return builder.ToString();

        static void Append(StringBuilder to, Exception ex)
        {
            to.Append(ex.GetType().Name).Append(": ").Append(ex.Message);

            if (ex is Win32Exception win32)
            {
                to.Append(" (Win32 ").Append(win32.NativeErrorCode).Append(')');
            }
        }
    }

    private async Task FailAsync(TriggerBatch batch, TriggerRow row, JobError error, CancellationToken cancellationToken)
    {
        // The ledger is marked before the source is told, so the row's failure is recorded even if
        // the acknowledgement throws.
        await _ledger.MarkFailedAsync(_profile.Id, batch.BatchId, row.RowKey, error, cancellationToken).ConfigureAwait(false);
        await batch.Ack.RowFailedAsync(row, error, cancellationToken).ConfigureAwait(false);
        RowFinished?.Invoke(ProfileTestRunRow.ForFailure(row.RowKey, error));

        Log?.Invoke(CoreText.Format("Runner_RowFailed", _profile.Name, row.RowKey, error.Code, error.Message));
    }
}
