using System.Diagnostics;
using System.Globalization;
using System.Printing;
using System.Text;
using ZaltaNor.Printing.Windows;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Triggers;
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Core.FileFormat;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;
using ZaltaNor.Engine.Printing;

namespace ZaltaNor.Automation.Windows;

/// <summary>
/// Zero-interaction print path: resolve the job's template, send its labels to a
/// named Windows printer and, where asked, wait on the spool queue for the outcome.
/// </summary>
/// <remarks>
/// <para>
/// Printing goes through the same <see cref="IPrintService.PrintBatchAsync"/> the
/// application uses, without any window or prompt.
/// </para>
/// <para>
/// The template used for a job is archived before printing, and an optional PDF copy
/// of the run is written beside the print. A PDF failure never stops the print.
/// </para>
/// </remarks>
public sealed class WindowsJobPrinter : IJobPrinter
{
    private readonly IPrintService _printService;
    private readonly TemplateResolver _templateResolver;
    private readonly TemplateArchive _templateArchive;
    private readonly IPdfExportService? _pdfExportService;
    private readonly string? _pdfArchiveDirectory;
    private readonly ILpxFileService _lpxFileService;
    private readonly InMemoryImageAssetProvider? _imageAssets;
    private readonly ISpoolMonitor? _spoolMonitor;
    private readonly SpoolWaitOptions _spoolWait;

    /// <summary>
    /// Set after the first successful printer enumeration. From then on the enumeration
    /// in <see cref="ListPrintersAsync"/> no longer waits on the first-use gate.
    /// </summary>
    private volatile bool _printersListed;

    /// <summary>
    /// One gate per template file. Serialises jobs on a document whose counters are
    /// shared — the counter state lives on the document instance, so two jobs on the
    /// same template would otherwise interleave their increments. Jobs against
    /// different templates stay parallel.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.SemaphoreSlim>
        _counterGates = new(StringComparer.OrdinalIgnoreCase);

    private readonly System.Threading.SemaphoreSlim _firstUseGate = new(1, 1);

    /// <summary>
    /// Printer names whose first print attempt has already gone through the first-use gate.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _driversSetUp =
        new(StringComparer.OrdinalIgnoreCase);

    public WindowsJobPrinter(
        IPrintService printService,
        ILpxFileService lpxFileService,
        string templateArchiveDirectory,
        IPdfExportService? pdfExportService = null,
        string? pdfArchiveDirectory = null,
        InMemoryImageAssetProvider? imageAssets = null,
        ISpoolMonitor? spoolMonitor = null,
        SpoolWaitOptions? spoolWait = null)
    {
        ArgumentNullException.ThrowIfNull(printService);
        ArgumentNullException.ThrowIfNull(lpxFileService);
        ArgumentException.ThrowIfNullOrWhiteSpace(templateArchiveDirectory);

        // A PDF exporter without a target directory is refused here, which lets ArchivePathFor
        // rely on the directory being present.
        if (pdfExportService is not null && string.IsNullOrWhiteSpace(pdfArchiveDirectory))
        {
            throw new ArgumentException(CoreText.Get("Print_PdfArchiveDirectoryRequired"), nameof(pdfArchiveDirectory));
        }

        _printService = printService;
        _templateResolver = new TemplateResolver(lpxFileService);
        _templateArchive = new TemplateArchive(templateArchiveDirectory);
        _pdfExportService = pdfExportService;
        _pdfArchiveDirectory = pdfArchiveDirectory;
        _lpxFileService = lpxFileService;
        _imageAssets = imageAssets;
        _spoolMonitor = spoolMonitor;
        _spoolWait = spoolWait ?? SpoolWaitOptions.Default;
    }

    /// <summary>
    /// The requested archive PDF could not be written. The job still prints; the
    /// watch service turns this into the job's note.
    /// </summary>
    public event Action<string>? ArchiveWarning;

    /// <summary>
    /// The spool queue could not be read, so the outcome of the run could not be
    /// confirmed. The labels were still sent, so the job completes; the watch service
    /// turns this into the job's note, exactly like <see cref="ArchiveWarning"/>.
    /// </summary>
    public event Action<string>? SpoolWarning;

    /// <inheritdoc />
    public Task<PrintReceipt> PrintAsync(PrintJob job, CancellationToken cancellationToken)
        => PrintAsync(job, reportStage: null, cancellationToken);

    /// <inheritdoc />
    public async Task<PrintReceipt> PrintAsync(
        PrintJob job, JobStageReporter? reportStage, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        reportStage ??= (_, _) => Task.CompletedTask;

        if (string.IsNullOrWhiteSpace(job.PrinterName))
        {
            throw new InvalidPrintJobDataException(CoreText.Get("Print_NoPrinter"));
        }

        var copyCount = ResolveCopyCount(job);
        var perLabel = new List<IReadOnlyDictionary<string, string>>(copyCount);
        for (var i = 0; i < copyCount; i++)
        {
            perLabel.Add(job.Data);
        }

        // Counters advance once per entry in perLabel, so every copy gets its own entry even
        // though all of them carry the same data.
        var (fingerprint, queuedBefore) = await SubmitAsync(
            job, perLabel, reportStage, cancellationToken).ConfigureAwait(false);

        await reportStage(JobStage.Spooled, null).ConfigureAwait(false);
        if (queuedBefore is not null)
        {
            await WaitForQueueAsync(
                job.PrinterName, queuedBefore, job.Confirmation, TimeoutFor(job), cancellationToken)
                .ConfigureAwait(false);
        }

        return new PrintReceipt(job.PrinterName, copyCount, fingerprint, DateTimeOffset.UtcNow);
    }

    /// <inheritdoc />
    public async Task<int> LabelsPerSheetAsync(PrintJob job, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        try
        {
            var resolved = await _templateResolver.ResolveAsync(
                job.TemplateReference, job.TemplateRoot, cancellationToken).ConfigureAwait(false);
            return LabelsPerSheet(resolved.Document);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure to resolve the template is treated as one label per sheet. The real
            // error then surfaces when the job is printed.
            return 1;
        }
    }

    /// <summary>The labels one sheet breaks down into: columns x rows of an exactly
    /// configured multi-up run, which PrintBatchAsync emits as separate stamped copies.</summary>
    internal static int LabelsPerSheet(LabelDocument document)
    {
        var sheet = document.SheetLayout;
        // RFID documents are counted as one label per sheet whatever their layout says.
        if (sheet is null || ZplExporter.HasRfidElements(document))
        {
            return 1;
        }

        // A column or row count of zero or less counts as 1, so the result is always at least 1.
        // For example, 3 columns by 0 rows gives 3.
        return Math.Max(1, sheet.Columns) * Math.Max(1, sheet.Rows);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PrintReceipt>> PrintTogetherAsync(
        IReadOnlyList<PrintJob> jobs, JobStageReporter? reportStage, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        if (jobs.Count == 0)
        {
            throw new ArgumentException("No jobs to print.", nameof(jobs));
        }

        if (jobs.Any(j => j.CounterFrom is not null || j.CounterTo is not null))
        {
            // A combined submission has only one counter seed, so counter ranges
            // cannot be merged into it.
            throw new ArgumentException("Jobs driving a counter range are printed one at a time.", nameof(jobs));
        }

        reportStage ??= (_, _) => Task.CompletedTask;
        // The first job supplies the printer, the queue wait and the confirmation mode
        // for the whole submission.
        var anchor = jobs[0];
        if (string.IsNullOrWhiteSpace(anchor.PrinterName))
        {
            throw new InvalidPrintJobDataException(CoreText.Get("Print_NoPrinter"));
        }

        // Each job is checked on its own, so one bad copy count fails the whole combined
        // submission before anything is resolved or sent.
        var copies = jobs.Select(ResolveCopyCount).ToArray();
        var perLabel = new List<IReadOnlyDictionary<string, string>>(copies.Sum());
        for (var i = 0; i < jobs.Count; i++)
        {
            for (var copy = 0; copy < copies[i]; copy++)
            {
                perLabel.Add(jobs[i].Data);
            }
        }

        // The archive takes its metadata from this one job, identified as the first
        // job's row joined to the last's.
        var envelope = anchor.Origin is { } first && jobs[^1].Origin is { } last
            ? anchor with { Origin = first with { RowKey = $"{first.RowKey}-{last.RowKey}" } }
            : anchor;

        var (fingerprint, queuedBefore) = await SubmitAsync(
            envelope, perLabel, reportStage, cancellationToken).ConfigureAwait(false);

        await reportStage(JobStage.Spooled, null).ConfigureAwait(false);
        if (queuedBefore is not null)
        {
            await WaitForQueueAsync(
                anchor.PrinterName, queuedBefore, anchor.Confirmation, TimeoutFor(anchor), cancellationToken)
                .ConfigureAwait(false);
        }

        var printedAt = DateTimeOffset.UtcNow;
        // Every receipt carries the anchor's fingerprint and one shared timestamp, because all the
        // jobs went out as a single submission.
        return jobs.Select((job, i) => new PrintReceipt(job.PrinterName, copies[i], fingerprint, printedAt)).ToArray();
    }

    /// <summary>
    /// Resolve and package the batch, take the spool snapshot, and send it — under the
    /// same template gate, image-asset scope and printer-name validation as a single
    /// print. The returned identifiers are what <see cref="WaitForQueueAsync"/> keeps
    /// the run open for.
    /// </summary>
    private async Task<(string Fingerprint, HashSet<int>? QueuedBefore)> SubmitAsync(
        PrintJob job,
        List<IReadOnlyDictionary<string, string>> perLabel,
        JobStageReporter reportStage,
        CancellationToken cancellationToken)
    {
        await EnsurePrinterKnownAsync(job.PrinterName, cancellationToken).ConfigureAwait(false);

        await reportStage(JobStage.PrinterResolved, job.PrinterName).ConfigureAwait(false);
        var resolved = await _templateResolver.ResolveAsync(
            job.TemplateReference, job.TemplateRoot, cancellationToken).ConfigureAwait(false);

        // Stored before anything is sent to the printer.
        var fingerprint = await _templateArchive.StoreAsync(resolved.FilePath, cancellationToken)
            .ConfigureAwait(false);
        await reportStage(JobStage.TemplateResolved, resolved.FilePath).ConfigureAwait(false);
        HashSet<int>? queuedBefore = null;
        // A counter range forces the shared instance even on a template without counters, so the
        // seed below lands on the document that is printed.
        var ownsDocument = job.CounterFrom is not null
                           || job.CounterTo is not null
                           || HasCounters(resolved.Document);

        // A document with counters is used as loaded, so its counter state carries
        // over between jobs under the per-template gate; any other job works on its
        // own copy.
        var document = ownsDocument
            ? resolved.Document
            : LpxFileService.CloneDocument(resolved.Document);

        // The gate is keyed by the resolved file path, ignoring case, so two references that
        // resolve to the same file share one gate. Gates are created on demand and never removed.
        var counterGate = !ownsDocument ? null
            : _counterGates.GetOrAdd(resolved.FilePath, _ => new System.Threading.SemaphoreSlim(1, 1));
        if (counterGate is not null)
        {
            await counterGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        try
        {
            // The scope and the asset cache it covers are held for the whole run, including the
            // PDF export and the printer hand-off, because both render image elements.
            using var assetScope = _imageAssets?.BeginScope();
            await LoadImageAssetsAsync(resolved.FilePath, document).ConfigureAwait(false);

            if (job.CounterFrom is { } counterFrom)
            {
                // The first copy of the range prints the start value; each later copy
                // advances the counters.
                SeedElementCounters(document, counterFrom);
            }

            if (job.ArchivePdf)
            {
                // Awaited once before the printer run rather than racing
                // PrintBatchAsync's own evaluation.
                await TryArchivePdfAsync(job, document, perLabel, fingerprint, cancellationToken)
                    .ConfigureAwait(false);
            }

            // The last point where cancellation stops the job before anything reaches the printer.
            // From here the batch is sent without the token.
            cancellationToken.ThrowIfCancellationRequested();

            // Snapshot immediately before the hand-off: only a job queued after this
            // snapshot can be one this run created.
            if (job.Confirmation is not PrintConfirmation.Handover)
            {
                // With Handover, no snapshot is taken. SubmitAsync then returns null, and the
                // callers skip the queue wait.
                queuedBefore = SnapshotOwnJobs(job.PrinterName);
            }

            // A check made outside the gate: two jobs for a new name can both see it as first and
            // both take the gate. That only makes them wait in turn.
            var firstForThisName = !_driversSetUp.ContainsKey(job.PrinterName);
            if (firstForThisName)
            {
                // The first print to a printer name is serialised through the first-use gate.
                await _firstUseGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            }

            try
            {
                await _printService.PrintBatchAsync(
                    document,
                    perLabel,
                    job.PrinterName,
                    index =>
                    {
                        if (index > 0)
                        {
                            // Runs before the copy at this index renders, so copy 0 prints the
                            // seeded or loaded value and copy n prints it advanced n times. For a
                            // range 10..12 the copies read 10, 11, 12.
                            AdvanceElementCounters(document);
                        }
                    },
                    addWatermark: false,
                    copiesPerPage: 1).ConfigureAwait(false);
            }
            catch
            {
                // Drop the service's cached queue so the next attempt opens it afresh.
                ((_printService as WindowsPrintService))?.ForgetQueue(job.PrinterName);
                throw;
            }
            finally
            {
                if (firstForThisName)
                {
                    // The name is marked as set up in the finally block, so a failed first print
                    // still ends gated handling for that name. Later attempts go straight to the
                    // printer.
                    _driversSetUp.TryAdd(job.PrinterName, 0);
                    _firstUseGate.Release();
                }
            }
        }
        finally
        {
            counterGate?.Release();
        }

        return (fingerprint, queuedBefore);
    }

    /// <summary>
    /// The ids of this account's jobs already queued on the printer, or null when there
    /// is no spool monitor or the queue cannot be read.
    /// </summary>
    private HashSet<int>? SnapshotOwnJobs(string printerName)
    {
        if (_spoolMonitor is null)
        {
            return null;
        }

        try
        {
            return _spoolMonitor.GetJobs(printerName)
                .Where(IsOwnJob)
                .Select(j => j.Id)
                .ToHashSet();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SpoolWarning?.Invoke(CoreText.Format("Print_SpoolQueueUnreadable", printerName, ex.Message));
            return null;
        }
    }

    /// <summary>
    /// How long the job leg is willing to wait for the spooler to finish with the run —
    /// the job's own <see cref="PrintJob.WaitSeconds"/> when given and within the profile's print-wait bounds, otherwise the
    /// agent-wide <see cref="SpoolWaitOptions.Timeout"/>.
    /// </summary>
    private TimeSpan TimeoutFor(PrintJob job)
        => job.WaitSeconds is { } seconds and >= AutomationProfile.MinimumPrintWaitSeconds and <= AutomationProfile.MaximumPrintWaitSeconds
            ? TimeSpan.FromSeconds(seconds)
            : _spoolWait.Timeout;

    /// <summary>
    /// Holds the run open until the spooler is done with it — or decides it never will.
    /// Only jobs this account queued after the snapshot are watched; those are this run's.
    /// </summary>
    private async Task WaitForQueueAsync(
        string printerName,
        HashSet<int> queuedBefore,
        PrintConfirmation confirmation,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        TimeSpan? inErrorSince = null;
        while (true)
        {
            List<SpoolJob> ours;
            try
            {
                // The monitor is only ever null when no snapshot was taken, and in that case this
                // method is never reached, so the null-forgiving access here cannot meet a null.
                ours = _spoolMonitor!.GetJobs(printerName)
                    .Where(j => IsOwnJob(j) && !queuedBefore.Contains(j.Id))
                    .ToList();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The label has been sent — an unanswerable spool API must not turn a
                // printed label into a failed job (then printed again on the sweep).
                SpoolWarning?.Invoke(CoreText.Format("Print_SpoolQueueUnreadable", printerName, ex.Message));
                return;
            }
            // Nothing of ours left: the spooler processed the run normally.
            if (ours.Count == 0)
            {
                return;
            }
            // In this mode the run counts as confirmed once none of our jobs is still spooling.
            if (confirmation == PrintConfirmation.Spooled &&
                ours.All(static j => !j.IsSpooling))
            {
                return;
            }

            var job = ours[0];
            if (ours.Any(static j => j.InError))
            {
                // ERROR is usually transient (paper, head open): fail only after it
                // has persisted.
                inErrorSince ??= clock.Elapsed;
                if (clock.Elapsed - inErrorSince.Value >= _spoolWait.ErrorGrace)
                {
                    var errored = ours.First(static j => j.InError);
                    // Every job of the run is cancelled, not only the one in error, so no part of
                    // a failed run prints later alongside the retry.
                    CancelAll(printerName, ours);
                    throw new SpoolJobFailedException(
                        CoreText.Format("Print_SpoolJobStuck", errored.Id, printerName, errored.Status));
                }
            }
            else
            {
                inErrorSince = null;
            }

            // The overall timeout is measured from the start of the wait, not from the last
            // change, and it applies even while an error is still inside its grace.
            if (clock.Elapsed >= timeout)
            {
                CancelAll(printerName, ours);
                throw new SpoolJobFailedException(
                    CoreText.Format("Print_SpoolJobTimeout", job.Id, printerName, (int)Math.Ceiling(timeout.TotalMinutes), job.Status));
            }

            await Task.Delay(_spoolWait.Poll, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Best effort: a job that would not cancel is left in the queue, visible.
    /// </summary>
    private void CancelAll(string printerName, IEnumerable<SpoolJob> jobs)
    {
        foreach (var job in jobs)
        {
            // Only the failure of a single cancel is swallowed. The loop goes on to the remaining
            // jobs.
            try { _spoolMonitor!.Cancel(printerName, job.Id); } catch (Exception ex) when (ex is not OperationCanceledException) { }
        }
    }

    /// <summary>Queue jobs belonging to this Windows account.</summary>
    private static bool IsOwnJob(SpoolJob job) => SpoolJobOwner.IsCurrentAccount(job.Owner);

    /// <summary>
    /// Caches the image assets referenced by the loaded template's <see cref="ImageElement"/>s so the
    /// engine can use them. A missing provider or a missing asset is not an error — the cache simply
    /// stays without it.
    /// </summary>
    private async Task LoadImageAssetsAsync(string templatePath, LabelDocument document)
    {
        if (_imageAssets is null)
        {
            return;
        }

        // The cache is cleared at the start of each job, so assets from a previous template never
        // stay available to this one.
        _imageAssets.Clear();
        var names = document.Elements.OfType<ImageElement>()
            .Select(e => e.AssetFileName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var name in names)
        {
            // An asset that returns no bytes is skipped, which leaves that image without data
            // rather than failing the job.
            var bytes = await _lpxFileService.GetAssetAsync(templatePath, name!).ConfigureAwait(false);
            if (bytes is not null)
            {
                _imageAssets.StoreAsset(name!, bytes);
            }
        }
    }

    public bool IsTransient(Exception exception) => exception switch
    {
        // A missing template will not appear on its own.
        TemplateNotFoundException => false,
        // Corrupt input is corrupt input.
        InvalidPrintJobDataException => false,
        // A printer that no longer exists will not either.
        UnknownPrinterException => false,
        // Spool trouble (still erroring after its grace period, or never drawn within
        // the wait window) may be the paper running out.
        SpoolJobFailedException => true,
        ArgumentException => false,
        // Anything unexpected gets one more try before it becomes a dead-letter.
        _ => true,
    };

    /// <summary>
    /// Fails with <see cref="UnknownPrinterException"/> when <paramref name="printerName"/> is
    /// neither among the installed printers nor a reachable shared queue.
    /// </summary>
    private async Task EnsurePrinterKnownAsync(string printerName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var installed = await ListPrintersAsync(cancellationToken).ConfigureAwait(false);
        var known = installed.Any(name =>
            string.Equals(name, printerName, StringComparison.OrdinalIgnoreCase));

        // A queue shared from another machine is addressed by its UNC path and need not
        // be in the installed list; ask its print server instead.
        if (!known && PrinterPath.Split(printerName).Server is not null)
        {
            known = _printService is WindowsPrintService printer
                ? printer.CanOpenQueue(printerName)
                : CanOpenRemoteQueue(printerName);
        }

        if (!known)
        {
            // Name the printers that are actually seen, not just that a name is unknown.
            var seen = installed.Count == 0 ? CoreText.Get("Print_UnknownPrinterNone") : string.Join(", ", installed);
            throw new UnknownPrinterException(
                CoreText.Format("Print_UnknownPrinter", printerName)
                + Environment.NewLine
                + CoreText.Format("Print_UnknownPrinterSeen", seen));
        }
    }

    /// <summary>
    /// Enumerates the installed printers. The first enumeration runs under the first-use
    /// gate; once one has succeeded, later ones go straight to the print service.
    /// </summary>
    private async Task<IReadOnlyList<string>> ListPrintersAsync(CancellationToken cancellationToken)
    {
        if (_printersListed)
        {
            // Once the first enumeration has succeeded, this path no longer takes the gate. An
            // enumeration that throws does not set the flag, so the next call waits on the gate
            // again.
            return await _printService.GetAvailablePrintersAsync().ConfigureAwait(false);
        }

        // This is the same gate that serialises the first print to each printer name, so
        // enumeration and a first print never overlap.
        await _firstUseGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var installed = await _printService.GetAvailablePrintersAsync().ConfigureAwait(false);
            _printersListed = true;
            return installed;
        }
        finally
        {
            _firstUseGate.Release();
        }
    }

    /// <summary>
    /// Connects to the share's print server and asks for the queue by name.
    /// </summary>
    private static bool CanOpenRemoteQueue(string printerName)
    {
        var (server, queue) = PrinterPath.Split(printerName);
        if (server is null)
        {
            return false;
        }

        try
        {
            using var printServer = new PrintServer(server);
            using var printQueue = printServer.GetPrintQueue(queue);
            return printQueue is not null;
        }
        catch (Exception ex) when (
            ex is PrintSystemException or UnauthorizedAccessException
                or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    private static int ResolveCopyCount(PrintJob job)
    {
        if (job.CounterFrom is not null || job.CounterTo is not null)
        {
            // Half a range has no copy count at all.
            if (job.CounterFrom is null || job.CounterTo is null)
            {
                throw new InvalidPrintJobDataException(CoreText.Get("Print_CounterRangeIncomplete"));
            }
            if (job.CounterTo < job.CounterFrom)
            {
                throw new InvalidPrintJobDataException(
                    CoreText.Format("Print_CounterRangeInvalid", job.CounterFrom.Value, job.CounterTo.Value));
            }
            // Computed in 64 bits so a range too large for a copy count is refused
            // rather than overflowing.
            var span = (long)job.CounterTo.Value - job.CounterFrom.Value + 1;
            if (span > int.MaxValue)
            {
                throw new InvalidPrintJobDataException(CoreText.Get("Print_CounterRangeTooLarge"));
            }
            return (int)span;
        }
        if (job.Copies < 1)
        {
            throw new InvalidPrintJobDataException(CoreText.Get("Print_CopiesBelowOne"));
        }
        return job.Copies;
    }

    /// <summary>
    /// Sets every active counter on the label — text-element counters and counter
    /// segments of data sources — to <paramref name="start"/>.
    /// </summary>
    private static void SeedElementCounters(LabelDocument document, int start)
    {
        var startText = start.ToString(CultureInfo.InvariantCulture);
        foreach (var element in document.Elements)
        {
            if (element is TextElement { CounterEnabled: true } textElement)
            {
                textElement.CounterCurrentValue = start;
            }
            var source = DataSourceOf(element);
            if (source is null)
            {
                continue;
            }
            foreach (var segment in source.Segments)
            {
                if (segment.Kind == ContentSegmentKind.Counter && segment.Counter is not null)
                {
                    segment.Counter.CurrentValue = startText;
                }
            }
        }
    }

    /// <summary>
    /// The per-copy advance of every counter on the label. Copy 1 renders at the start;
    /// each advance targets the next copy. A text element steps by its own counter step
    /// (1 when unset); data-source counters advance through the content evaluator.
    /// </summary>
    private static void AdvanceElementCounters(LabelDocument document)
    {
        foreach (var element in document.Elements)
        {
            if (element is TextElement { CounterEnabled: true } text)
            {
                // A step of zero would never move the counter, so it is treated as 1. Negative
                // steps are applied as they are.
                var step = text.CounterStep == 0 ? 1 : text.CounterStep;
                text.CounterCurrentValue += step;
            }
            ContentSourceEvaluator.AdvanceCounters(DataSourceOf(element));
        }
    }

    private static bool HasCounters(LabelDocument document)
        => document.Elements.Any(element =>
            element is TextElement { CounterEnabled: true }
            || (DataSourceOf(element)?.Segments.Any(s => s.Kind == ContentSegmentKind.Counter) ?? false));

    private static ContentSource? DataSourceOf(ElementBase element) => element switch
    {
        TextElement text => text.DataSource,
        BarcodeElement barcode => barcode.DataSource,
        RfidElement rfid => rfid.DataSource,
        _ => null,
    };

    /// <summary>
    /// The PDF path for this job under the archive directory, grouped by the profile
    /// that produced it (<c>_ostatni</c> when none) and by date. An existing file is
    /// never overwritten: a "-N" suffix is added, and past 200 a unique one.
    /// </summary>
    private string ArchivePathFor(PrintJob job, string fingerprint)
    {
        // This is local time, so both the date folder and the time prefix follow the machine's
        // clock.
        var now = DateTime.Now;
        var profileFolder = job.Origin is { } origin ? Safe(origin.ProfileId) : "_ostatni";
        var date = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var stamp = ShortFingerprint(fingerprint);
        var name = job.Origin is { } o
            ? $"{now:HHmmss}_{Safe(o.BatchId)}_{Safe(o.RowKey)}_{stamp}"
            : $"{now:HHmmss}_{stamp}";

        var folder = Path.Combine(_pdfArchiveDirectory!, profileFolder, date);
        // Numbered candidates run from 1 to 200. If all of them exist, a GUID is used as the
        // suffix instead.
        for (var attempt = 0; attempt <= 200; attempt++)
        {
            var candidate = Path.Combine(folder, attempt == 0 ? name + ".pdf" : $"{name}-{attempt}.pdf");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        return Path.Combine(folder, $"{name}-{Guid.NewGuid():N}.pdf");
    }

    /// <summary>
    /// The part of the template digest after its algorithm prefix, cut to twelve
    /// characters. A value that cannot be split is used whole.
    /// </summary>
    private static string ShortFingerprint(string fingerprint)
    {
        var colon = fingerprint.IndexOf(':');
        // A digest with no colon, or one that ends in a colon, is kept whole rather than cut down
        // to nothing.
        var hex = colon < 0 || colon == fingerprint.Length - 1 ? fingerprint : fingerprint[(colon + 1)..];
        return Safe(hex.Length > 12 ? hex[..12] : hex);
    }

    /// <summary>
    /// Makes a value usable as part of a file name: invalid characters become '-',
    /// trailing dots are dropped — a file name may not end in one — and the result is
    /// at most 40 characters.
    /// </summary>
    private static string Safe(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "_";
        }

        var builder = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            builder.Append(Path.GetInvalidFileNameChars().Contains(c) ? '-' : c);
        }
        // Trimming happens after the replacement, so a value made only of spaces or dots becomes
        // "_". The 40-character cut comes last and can leave a trailing dot or space.
        var safe = builder.ToString().Trim().TrimEnd('.');
        return safe.Length == 0 ? "_" : safe.Length <= 40 ? safe : safe[..40];
    }

    /// <summary>
    /// A PDF archive failure must never cost the label its printed output.
    /// </summary>
    private async Task TryArchivePdfAsync(
        PrintJob job, LabelDocument document, IReadOnlyList<IReadOnlyDictionary<string, string>> perLabel,
        string fingerprint, CancellationToken cancellationToken)
    {
        if (_pdfExportService is null)
        {
            return;
        }

        try
        {
            var outputPath = ArchivePathFor(job, fingerprint);
            // The directory is created inside the try block, so a failure to create it is reported
            // as an archive warning and does not fail the job.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            await _pdfExportService.ExportBatchAsync(document, outputPath, perLabel)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ArchiveWarning?.Invoke(CoreText.Format("Print_PdfArchiveFailed", job.PrinterName, ex.Message));
        }
    }
}
