using System.Printing;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Xps;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Printing;
using ZaltaNor.Engine.Data;
using ZaltaNor.Printing.Windows.Localization;
using Path = System.IO.Path;
using TextElement = ZaltaNor.Core.Models.TextElement;

namespace ZaltaNor.Printing.Windows;

/// <summary>
/// Windows implementation of <see cref="IPrintService"/>.
/// Renders the label into a <see cref="FixedDocument"/> and sends it to a <see cref="PrintQueue"/> as XPS,
/// or to Zebra printers as a ZPL raster job.
/// </summary>
public sealed class WindowsPrintService : IPrintService
{
    /// <summary>
    /// How long a resolved queue type and driver DPI remain good enough to reuse. The driver settings
    /// cannot change within a batch, so a batch resolves them once instead of once per label. Zero disables reuse.
    /// </summary>
    public TimeSpan QueueFactsLifetime { get; init; } = TimeSpan.Zero;

    /// <summary>
    /// Keys ignore case, so printer names differing only in case share one entry.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, QueueFacts> _queueFacts
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// AtTicks is the Environment.TickCount64 value of the last full resolve, which is what
    /// freshness is measured from.
    /// </summary>
    private sealed record QueueFacts(bool IsZebra, bool DpiKnown, int? DriverDpi, long AtTicks);

    // Counts the connections opened to remote print servers.
    internal static long RemoteConnections;

    private readonly ILabelRenderer _labelRenderer;

    public WindowsPrintService(ILabelRenderer labelRenderer)
    {
        ArgumentNullException.ThrowIfNull(labelRenderer);
        _labelRenderer = labelRenderer;
    }


    /// <summary>
    /// True when a queue for <paramref name="printerName"/> can be obtained.
    ///
    /// Still-fresh cached facts count as a successful open; otherwise the queue is resolved once and its
    /// Zebra verdict is remembered for later prints.
    /// </summary>
    public bool CanOpenQueue(string printerName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(printerName);

        // Fresh cached facts count as proof that the queue opened, without touching the spooler.
        if (FreshFacts(printerName) is not null)
        {
            return true;
        }

        if (!TryResolveQueue(printerName, out var open) || open is null)
        {
            return false;
        }

        using (open)
        {
            // The Zebra verdict is cached without a DPI, and DpiKnown stays false until a raster
            // print queries it.
            var isZebra = IsZebraQueue(open.Queue);
            Remember(printerName, facts => facts with { IsZebra = isZebra },
                new QueueFacts(isZebra, false, null, 0));
        }
        return true;
    }

    /// <summary>Drop this queue's cached facts, so the next print starts from a fresh read.</summary>
    public void ForgetQueue(string printerName)
        => _queueFacts.TryRemove(printerName, out _);

    /// <summary>Reuses resolved facts while they are still young enough to be trustworthy.</summary>
    private QueueFacts? FreshFacts(string printerName)
    {
        if (QueueFactsLifetime <= TimeSpan.Zero || !_queueFacts.TryGetValue(printerName, out var facts))
        {
            return null;
        }

        // Example: lifetime 30 s, AtTicks 1 000, now 25 000 gives 24 000 < 30 000, so the facts
        // are fresh. At now 31 001 the difference reaches 30 001 and they are treated as absent.
        // The entry itself is not removed here.
        return Environment.TickCount64 - facts.AtTicks < (long)QueueFactsLifetime.TotalMilliseconds ? facts : null;
    }

    /// <summary>Records a fact, keeping the timestamp of the last full resolve so it keeps expiring.</summary>
    private void Remember(string printerName, Func<QueueFacts, QueueFacts> update, QueueFacts initial)
    {
        // With a zero or negative lifetime nothing is stored, so FreshFacts always returns null
        // and every print resolves the queue again.
        if (QueueFactsLifetime <= TimeSpan.Zero)
        {
            return;
        }

        var now = Environment.TickCount64;
        // While the stored entry is still fresh, the update keeps its original AtTicks. Facts
        // added later therefore expire together with the full resolve that created the entry. A
        // stale or missing entry is replaced by the initial facts stamped now.
        _queueFacts.AddOrUpdate(printerName,
            _ => initial with { AtTicks = now },
            (_, existing) => FreshFacts(printerName) is not null
                ? update(existing) with { AtTicks = existing.AtTicks }
                : initial with { AtTicks = now });
    }

    public Task PrintAsync(
        LabelDocument document,
        IReadOnlyDictionary<string, string>? placeholders = null,
        string? printerName = null,
        int copies = 1,
        Action<int>? onBeforePage = null,
        bool addWatermark = false,
        int copiesPerPage = 1)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Zero or negative copies are rejected before any thread is started.
        if (copies < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(copies), "Copies must be greater than zero.");
        }

        // WPF's PrintQueue.CreateXpsDocumentWriter requires the calling thread to be STA.
        return RunOnStaThreadAsync(() => ExecutePrintJob(document, placeholders, printerName, copies, onBeforePage, addWatermark, copiesPerPage));
    }

    public Task<IReadOnlyList<string>> GetAvailablePrintersAsync() => Task.Run<IReadOnlyList<string>>(() =>
    {
        // Local queues and connections to shared network printers.
        using var server = new LocalPrintServer();
        var list = new List<string>();
        foreach (var q in server.GetPrintQueues(new[]
                 {
                     EnumeratedPrintQueueTypes.Local,
                     EnumeratedPrintQueueTypes.Connections
                 }))
        {
            using (q)
            {
                // FullName is listed because ResolveQueue matches on FullName, so any name shown
                // here can be opened again.
                list.Add(q.FullName);
            }
        }

        // The sort ignores case, matching the case-insensitive lookups used everywhere else.
        list.Sort(StringComparer.OrdinalIgnoreCase);

        return list;
    });

    /// <summary>
    /// Exports the printer driver's output for the rendered label to <paramref name="outputFilePath"/>
    /// without sending it to the printer.
    ///
    /// The label is printed exactly as for a normal job, while the printer's port temporarily points at
    /// the output file; the PrintTicket is built per job from the label's page setup, and the queue's own
    /// driver configuration is not modified.
    /// </summary>
    public Task ExportDriverDataAsync(
        LabelDocument document, IReadOnlyDictionary<string, string>? placeholders,
        string printerName, string outputFilePath, int copies = 1, Action<int>? onBeforePage = null,
        bool addWatermark = false)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(printerName);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFilePath);

        // The same copies rule applies as for PrintAsync.
        if (copies < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(copies));
        }

        // ExecuteExportToFile substitutes the printer's port for the duration of the job.
        return RunOnStaThreadAsync(() => ExecuteExportToFile(document, placeholders, printerName, outputFilePath, copies, onBeforePage, addWatermark));
    }

    /// <summary>
    /// Exports the batch as driver data to a single file — series printing to file.
    /// Mirrors <see cref="ExportDriverDataAsync"/>, including the temporary port redirection.
    /// </summary>
    public Task ExportDriverBatchAsync(
        LabelDocument document, IReadOnlyList<IReadOnlyDictionary<string, string>> perLabelPlaceholders,
        string printerName, string outputFilePath, Action<int>? onBeforeLabel = null,
        bool addWatermark = false)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(perLabelPlaceholders);
        ArgumentException.ThrowIfNullOrWhiteSpace(printerName);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFilePath);

        return RunOnStaThreadAsync(() => ExecuteExportBatchToFile(
            document, perLabelPlaceholders, printerName, outputFilePath, onBeforeLabel, addWatermark));
    }

    /// <summary>
    /// Exports a per-label-data batch through the driver into one file.
    /// The redirection mechanism is described in ExecuteExportToFile.
    /// </summary>
    private void ExecuteExportBatchToFile(
        LabelDocument document, IReadOnlyList<IReadOnlyDictionary<string, string>> perLabelPlaceholders,
        string printerName, string outputFilePath, Action<int>? onBeforeLabel, bool addWatermark)
    {
        if (File.Exists(outputFilePath))
        {
            File.Delete(outputFilePath);
        }

        var origPort = ReadPortName(printerName);
        if (origPort is null)
        {
            throw new InvalidOperationException(PrintingText.Format("PortReadFailed", printerName));
        }

        // Case-insensitive: the port as reported by the spooler and the path handed in can differ in case
        // while naming the same file — a literal compare would then repoint the port at itself.
        var portAlreadySet = string.Equals(origPort, outputFilePath, StringComparison.OrdinalIgnoreCase);

        var redirected = false;
        try
        {
            // This uses the same registration rule as the single-label export. Errors containing
            // "183" are tolerated, and anything else aborts before the port changes.
            if (!portAlreadySet && !TryLocalPortCommand("AddPort", outputFilePath, out var regErr) && regErr is not null && !regErr.Contains("183"))
            {
                throw new InvalidOperationException(PrintingText.Format("PortRegisterFailed", regErr));
            }

            if (!portAlreadySet && !TryWritePortName(printerName, outputFilePath, out var redirErr))
            {
                throw new InvalidOperationException(PrintingText.Format("PortRedirectFailed", redirErr));
            }
            redirected = !portAlreadySet;

            ExecuteBatchPrintJob(document, perLabelPlaceholders, printerName, onBeforeLabel, addWatermark);
            // The job must drain before the port is restored. Otherwise the remaining spool data
            // would go to the original port.
            WaitForSpoolerDrain(printerName, 15000);
        }
        finally
        {
            if (redirected)
            {
                for (var i = 0; i < 10; i++)
                {
                    if (TryWritePortName(printerName, origPort, out _))
                    {
                        break;
                    }
                    Thread.Sleep(150);
                }
            }
        }

        // Unlike the single-label export, this path never injects RFID data into the file.
        if (!File.Exists(outputFilePath) || new FileInfo(outputFilePath).Length == 0)
        {
            throw new InvalidOperationException(PrintingText.Format("DriverExportEmpty", outputFilePath));
        }
    }

    /// <summary>
    /// Print a per-label-data batch as ONE job (one ^XA..^XZ block per label on the raster path,
    /// one page per label on the XPS path).
    /// </summary>
    public Task PrintBatchAsync(
        LabelDocument document, IReadOnlyList<IReadOnlyDictionary<string, string>> perLabelPlaceholders,
        string? printerName = null, Action<int>? onBeforeLabel = null,
        bool addWatermark = false, int copiesPerPage = 1)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(perLabelPlaceholders);
        return RunOnStaThreadAsync(() => ExecuteBatchPrintJob(document, perLabelPlaceholders, printerName, onBeforeLabel, addWatermark, copiesPerPage));
    }

    /// <summary>
    /// Single print job where each label carries its own placeholders (data merge).
    /// Same routing as <see cref="ExecutePrintJob"/>: sheet, Zebra raster or XPS.
    /// </summary>
    private void ExecuteBatchPrintJob(
        LabelDocument document, IReadOnlyList<IReadOnlyDictionary<string, string>> perLabelPlaceholders,
        string? printerName, Action<int>? onBeforeLabel, bool addWatermark, int copiesPerPage = 1)
    {
        // Documents with a sheet layout are printed sheet by sheet; others go label by label.
        if (TryPrintSheetBatch(document, perLabelPlaceholders, printerName, onBeforeLabel, addWatermark, copiesPerPage))
        {
            return;
        }

        // Only the exact values "1" and "0" override detection. Any other value, or none, falls
        // back to checking the printer's driver.
        var force = Environment.GetEnvironmentVariable("ZALTANOR_FORCE_ZEBRA");
        var useZpl = false;
        if (force == "1") useZpl = true;
        else if (force == "0") useZpl = false;
        else if (!string.IsNullOrWhiteSpace(printerName) && IsZebraPrinter(printerName)) useZpl = true;

        LogPrintPath(printerName, useZpl ? "zebra-raster-batch" : "driver-xps-batch");

        // A label with zero or negative width or height never takes the raster path. It goes to
        // XPS even on a Zebra printer.
        if (useZpl && !string.IsNullOrWhiteSpace(printerName)
            && document.Metadata.PrintWidth > 0 && document.Metadata.PrintHeight > 0)
        {
            PrintAsZebraRasterBatch(document, perLabelPlaceholders, printerName, onBeforeLabel, addWatermark, copiesPerPage);
            return;
        }

        // This DPI is handed to BuildPage, but the render target itself is always built at 96.
        var dpi = document.Metadata.DPI > 0 ? document.Metadata.DPI : 96.0;
        // Example: 50 mm gives 188.98 WPF units. The page size, the page build and the ticket all
        // use this same value.
        var labelWidth = document.Metadata.PrintWidth * 96.0 / 25.4;
        var labelHeight = document.Metadata.PrintHeight * 96.0 / 25.4;

        var fixedDoc = new FixedDocument();
        fixedDoc.DocumentPaginator.PageSize = new Size(labelWidth, labelHeight);

        var count = perLabelPlaceholders.Count;
        for (var i = 0; i < count; i++)
        {
            onBeforeLabel?.Invoke(i);
            // The label number is 1-based out of the batch count, so counters and page fields see
            // 1..count.
            var ph = PageContext.Augment(perLabelPlaceholders[i], i + 1, count, copiesPerPage);
            var page = BuildPage(document, ph, dpi, labelWidth, labelHeight, addWatermark);
            fixedDoc.Pages.Add(new PageContent { Child = page });
        }

        var open = ResolveQueue(printerName);
        try
        {
            var queue = open.Queue;
            NameJob(queue, document);
            var writer = PrintQueue.CreateXpsDocumentWriter(queue);
            var ticket = BuildPrintTicket(queue, labelWidth, labelHeight);
            writer.Write(fixedDoc.DocumentPaginator, ticket);
        }
        finally
        {
            open?.Dispose();
        }
    }

    /// <summary>
    /// Prints the document's sheet layout, one XPS page per sheet.
    /// </summary>
    /// <param name="startColumn">0-based column of the first cell to print on the first sheet.</param>
    /// <param name="startRow">0-based row of the first cell to print on the first sheet.</param>
    public Task PrintSheetAsync(
        LabelDocument document, SheetLayout layout,
        IReadOnlyList<IReadOnlyDictionary<string, string>> labelData,
        string? printerName = null, bool addWatermark = false,
        int startColumn = 0, int startRow = 0)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(layout);
        return RunOnStaThreadAsync(() => ExecuteSheetPrintJob(
            document, layout, labelData, printerName, addWatermark, startColumn, startRow));
    }

    private void ExecuteSheetPrintJob(
        LabelDocument document, SheetLayout layout,
        IReadOnlyList<IReadOnlyDictionary<string, string>> labelData,
        string? printerName, bool addWatermark, int startColumn, int startRow)
    {
        // Start cell, clamped to the sheet grid, as a slot offset on the first sheet.
        var columns = Math.Max(1, layout.Columns);
        var rows = Math.Max(1, layout.Rows);
        // Example: 3 columns, startRow 1, startColumn 2 gives offset 5. Out-of-range rows or
        // columns are clamped to the last one, and negative values to 0.
        var startOffset = Math.Clamp(startRow, 0, rows - 1) * columns + Math.Clamp(startColumn, 0, columns - 1);
        WriteSheetJob(document, layout, labelData, printerName, addWatermark, startOffset);
    }

    /// <summary>
    /// Shared sheet composer: one sheet-size <see cref="FixedPage"/> per sheet, all in one XPS job.
    /// startOffset blanks leading slots of the first sheet only.
    /// </summary>
    private void WriteSheetJob(
        LabelDocument document, SheetLayout layout, IReadOnlyList<IReadOnlyDictionary<string, string>> labelData,
        string? printerName, bool addWatermark, int startOffset,
        SheetCounterMode counterMode = SheetCounterMode.None, Action<int>? onBeforeLabel = null,
        int copiesPerPage = 1)
    {
        var (pageWidthMm, pageHeightMm) = SheetComposer.PageSize(document, layout);
        // Millimetres to WPF units (1/96 inch). Example: 210 mm gives 793.7.
        var sheetWidthWpf = pageWidthMm * 96.0 / 25.4;
        var sheetHeightWpf = pageHeightMm * 96.0 / 25.4;

        var fixedDoc = new FixedDocument();
        fixedDoc.DocumentPaginator.PageSize = new Size(sheetWidthWpf, sheetHeightWpf);

        var labelIndex = 0;
        var labelCount = labelData.Count;
        while (labelIndex < labelCount)
        {
            // Only the first sheet is shifted by startOffset. Later sheets always fill from slot
            // 0.
            var slotStart = labelIndex == 0 ? startOffset : 0;
            var page = BuildSheetPage(document, layout, labelData, ref labelIndex,
                slotStart, sheetWidthWpf, sheetHeightWpf, addWatermark, counterMode, onBeforeLabel, copiesPerPage);
            fixedDoc.Pages.Add(new PageContent { Child = page });
        }

        // Empty label data still produces one sheet page, so the job is never sent with no pages.
        if (labelCount == 0)
        {
            var emptyIndex = 0;
            var page = BuildSheetPage(document, layout, labelData, ref emptyIndex,
                0, sheetWidthWpf, sheetHeightWpf, addWatermark, counterMode, onBeforeLabel, copiesPerPage);
            fixedDoc.Pages.Add(new PageContent { Child = page });
        }

        var open = ResolveQueue(printerName);
        try
        {
            var queue = open.Queue;
            NameJob(queue, document);
            var writer = PrintQueue.CreateXpsDocumentWriter(queue);
            var ticket = BuildPrintTicket(queue, sheetWidthWpf, sheetHeightWpf);
            writer.Write(fixedDoc.DocumentPaginator, ticket);
        }
        finally
        {
            open?.Dispose();
        }
    }

    private FixedPage BuildSheetPage(
        LabelDocument document, SheetLayout layout,
        IReadOnlyList<IReadOnlyDictionary<string, string>> labelData, ref int labelIndex,
        int slotStart, double sheetWidthWpf, double sheetHeightWpf, bool addWatermark,
        SheetCounterMode counterMode, Action<int>? onBeforeLabel, int copiesPerPage)
    {
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The sheet is drawn at 96 units per inch, the same unit as the page size.
            var target = new WpfRenderTarget(dc, 96.0);
            SheetComposer.PaintPage(_labelRenderer, target, document, layout, labelData, ref labelIndex,
                slotStart, addWatermark, counterMode, onBeforeLabel, copiesPerPage);
        }

        // The drawing is placed on the page through a VisualBrush on a page-sized rectangle, as in BuildPage.
        var page = new FixedPage
        {
            Width = sheetWidthWpf,
            Height = sheetHeightWpf,
        };
        var content = new Rectangle
        {
            Width = sheetWidthWpf,
            Height = sheetHeightWpf,
        };
        // The viewbox and viewport both equal the sheet, with no stretch, so one drawing unit maps
        // to one page unit and anything outside the sheet is cut off.
        content.Fill = new VisualBrush(visual)
        {
            Stretch = Stretch.None,
            AlignmentX = System.Windows.Media.AlignmentX.Left,
            AlignmentY = System.Windows.Media.AlignmentY.Top,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, sheetWidthWpf, sheetHeightWpf),
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, sheetWidthWpf, sheetHeightWpf),
        };
        FixedPage.SetLeft(content, 0);
        FixedPage.SetTop(content, 0);
        page.Children.Add(content);

        page.Measure(new Size(sheetWidthWpf, sheetHeightWpf));
        page.Arrange(new Rect(new Point(0, 0), new Size(sheetWidthWpf, sheetHeightWpf)));
        page.UpdateLayout();
        return page;
    }

    /// <summary>
    /// Prints a document with a sheet layout: on a Zebra destination each sheet is rendered at the
    /// printer's dot size and sent as one <c>^XA..^XZ</c> raster; elsewhere the sheets go out as XPS pages.
    /// Returns false when the document has no sheet layout or carries RFID elements.
    /// </summary>
    private bool TryPrintSheetBatch(
        LabelDocument document, IReadOnlyList<IReadOnlyDictionary<string, string>> labels,
        string? printerName, Action<int>? onBeforeLabel, bool addWatermark, int copiesPerPage)
    {
        var layout = document.SheetLayout;
        if (layout is null)
        {
            return false;
        }

        // The sheet raster carries no RFID block, so RFID documents take the per-label paths,
        // which write or reject the RFID data.
        if (ZplExporter.HasRfidElements(document))
        {
            return false;
        }

        // The rule matches the per-label path: the environment override comes first, then the
        // printer's driver.
        var useZpl = UseZebraRaster(printerName);
        LogPrintPath(printerName, useZpl ? "zebra-raster-sheet" : "driver-xps-sheet");

        if (useZpl && !string.IsNullOrWhiteSpace(printerName))
        {
            // Sheet raster shares the per-label DPI resolution.
            var dpi = ResolveRasterDpi(printerName, document);
            // The whole sheet batch goes out as one raw job containing one ^XA..^XZ label per
            // sheet.
            var zpl = BuildZebraZplSheetBatch(document, layout, labels, dpi, onBeforeLabel, addWatermark, copiesPerPage);
            SendRawDataToPrinter(printerName, System.Text.Encoding.ASCII.GetBytes(zpl));
            return true;
        }

        // Other destinations get the XPS sheet composition.
        WriteSheetJob(document, layout, labels, printerName, addWatermark, 0, SheetCounterMode.PerLabelCallback, onBeforeLabel, copiesPerPage);
        return true;
    }

    /// <summary>
    /// Same Zebra eligibility as the per-label batch path: force var, else
    /// the resolved queue is Zebra.
    /// </summary>
    private bool UseZebraRaster(string? printerName)
    {
        var force = Environment.GetEnvironmentVariable("ZALTANOR_FORCE_ZEBRA");
        if (force == "1")
        {
            return true;
        }
        if (force == "0")
        {
            return false;
        }
        return !string.IsNullOrWhiteSpace(printerName) && IsZebraPrinter(printerName);
    }

    /// <summary>
    /// Builds the ZPL for a sheet job: each sheet is painted onto one sheet-sized visual, rendered at the
    /// printer's dot size and appended as its own <c>^XA..^XZ</c> raster label.
    /// </summary>
    private string BuildZebraZplSheetBatch(
        LabelDocument document, SheetLayout layout,
        IReadOnlyList<IReadOnlyDictionary<string, string>> labels, int printerDpi,
        Action<int>? onBeforeLabel, bool addWatermark, int copiesPerPage)
    {
        var (pageWidthMm, pageHeightMm) = SheetComposer.PageSize(document, layout);
        // Example: a 100 mm page at 203 DPI gives 799.2, which rounds to 799 dots. A size that
        // rounds to zero is raised to 1 dot so the bitmap is never empty.
        var widthDots = Math.Max(1, (int)Math.Round(pageWidthMm * printerDpi / 25.4));
        var heightDots = Math.Max(1, (int)Math.Round(pageHeightMm * printerDpi / 25.4));

        var zpl = new System.Text.StringBuilder();

        var index = 0;
        // PaintPage must advance index by at least one per sheet for this loop to end. With no
        // labels at all, the returned ZPL is empty.
        while (index < labels.Count)
        {
            // One sheet-sized visual per sheet; PaintPage advances the index past the labels it placed.
            var visual = new System.Windows.Media.DrawingVisual();
            // Aliased edges and text keep pixels close to pure black or white, so the fixed 128
            // threshold gives sharp dots instead of stray fringe pixels.
            RenderOptions.SetEdgeMode(visual, EdgeMode.Aliased);
            System.Windows.Media.TextOptions.SetTextRenderingMode(visual, System.Windows.Media.TextRenderingMode.Aliased);
            System.Windows.Media.TextOptions.SetTextFormattingMode(visual, System.Windows.Media.TextFormattingMode.Display);
            using (var dc = visual.RenderOpen())
            {
                var target = new WpfRenderTarget(dc, printerDpi, binaryRaster: true);
                // The white fill must come first. Uncovered areas would otherwise stay transparent
                // zero pixels, which convert to dark gray values and would print as solid black.
                target.DrawRectangle(0, 0, pageWidthMm, pageHeightMm, "#FFFFFF", null, 0);

                SheetComposer.PaintPage(_labelRenderer, target, document, layout, labels, ref index, 0, addWatermark,
                    SheetCounterMode.PerLabelCallback, onBeforeLabel, copiesPerPage);
            }

            AppendRasterLabel(zpl, visual, widthDots, heightDots, printerDpi, "^LH0,0");
        }

        return zpl.ToString();
    }

    /// <summary>
    /// Renders <paramref name="visual"/> at the printer's dot size, packs it to one bit per dot (dark
    /// pixels set) and appends it as one <c>^XA..^XZ</c> label with a Z64-encoded <c>^GF</c> graphic.
    /// </summary>
    private static void AppendRasterLabel(System.Text.StringBuilder zpl, System.Windows.Media.DrawingVisual visual, int widthDots, int heightDots, int printerDpi, string labelHome)
    {
        // Each row is padded to whole bytes. Example: 203 dots gives 26 bytes per row, and the
        // last 5 bits of each row stay zero (white).
        var packedRow = (widthDots + 7) / 8;
        var packedSize = packedRow * heightDots;

        var bmp = new RenderTargetBitmap(widthDots, heightDots, printerDpi, printerDpi, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(visual);
        var gray = new System.Windows.Media.Imaging.FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Gray8, null, 0);
        var gray8 = new byte[widthDots * heightDots];
        gray.CopyPixels(gray8, widthDots, 0);

        var packed = new byte[packedSize];
        for (var y = 0; y < heightDots; y++)
        {
            var srcRow = y * widthDots;
            var dstRow = y * packedRow;
            for (var x = 0; x < widthDots; x++)
            {
                // The threshold is a fixed gray value of 128. Anything darker prints as a dot and
                // anything lighter is left blank.
                if (gray8[srcRow + x] < 128)
                {
                    // Pixels are packed most-significant-bit first and set for dark pixels.
                    // Example: x = 9 sets bit 6 of the row's second byte.
                    packed[dstRow + (x >> 3)] |= (byte)(1 << (7 - (x & 7)));
                }
            }
        }

        zpl.Append("^XA\n");
        zpl.Append("^PW").Append(widthDots).Append('\n');
        zpl.Append("^LL").Append(heightDots).Append('\n');
        zpl.Append(labelHome).Append('\n');
        zpl.Append("^FO0,0\n");
        // The byte count appears twice: once as the total size and once as the field size. The row
        // width in bytes follows, so the printer can split the data back into rows.
        zpl.Append("^GFA,").Append(packedSize).Append(',').Append(packedSize).Append(',').Append(packedRow).Append(',').Append(EncodeBitmapAsZ64(packed)).Append('\n');
        zpl.Append("^FS\n");
        zpl.Append("^XZ\n");
    }

    /// <summary>
    /// Encodes packed bitmap data as a ZPL Z64 operand: zlib-compressed, Base64-encoded and followed by
    /// the CRC-16/XMODEM of the Base64 text.
    /// </summary>
    private static string EncodeBitmapAsZ64(byte[] payload)
    {
        byte[] compressed;
        using (var ms = new MemoryStream())
        {
            // leaveOpen lets the zlib stream be disposed first, which flushes its final block,
            // while the MemoryStream is still readable.
            using (var zs = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
            {
                zs.Write(payload, 0, payload.Length);
            }
            compressed = ms.ToArray();
        }
        var b64 = Convert.ToBase64String(compressed);
        var crc = Crc16Xmodem(b64);
        // The CRC is written as exactly four uppercase hex digits after the final colon.
        return ":Z64:" + b64 + ":" + crc.ToString("X4");
    }

    /// <summary>
    /// CRC-16/XMODEM over the ASCII bytes of the Z64 Base64 operand. Wraps at 16 bits.
    /// </summary>
    private static ushort Crc16Xmodem(string s)
    {
        ushort crc = 0;
        for (var i = 0; i < s.Length; i++)
        {
            // Each character is cast to its low byte. This matches the ASCII bytes only because
            // Base64 text is pure ASCII.
            crc ^= (ushort)((byte)s[i] << 8);
            for (var j = 0; j < 8; j++)
            {
                // The polynomial is 0x1021 with an initial value of 0. Each shift drops bits above
                // 16 through the ushort cast.
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
        }
        return crc;
    }

    private void ExecutePrintJobDirect(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders, string? printerName, int copies, Action<int>? onBeforePage, bool addWatermark = false, int copiesPerPage = 1)
    {
        var dpi = document.Metadata.DPI > 0 ? document.Metadata.DPI : 96.0;
        var labelWidth = document.Metadata.PrintWidth * 96.0 / 25.4;
        var labelHeight = document.Metadata.PrintHeight * 96.0 / 25.4;

        var fixedDoc = new FixedDocument();
        fixedDoc.DocumentPaginator.PageSize = new Size(labelWidth, labelHeight);

        for (var i = 0; i < copies; i++)
        {
            onBeforePage?.Invoke(i);
            LogCounterTrace(i, document);
            var ph = PageContext.Augment(placeholders, i + 1, copies, copiesPerPage);
            var page = BuildPage(document, ph, dpi, labelWidth, labelHeight, addWatermark);
            fixedDoc.Pages.Add(new PageContent { Child = page });
        }

        var open = ResolveQueue(printerName);
        try
        {
            var queue = open.Queue;
            NameJob(queue, document);
            var writer = PrintQueue.CreateXpsDocumentWriter(queue);
            var ticket = BuildPrintTicket(queue, labelWidth, labelHeight);
            writer.Write(fixedDoc.DocumentPaginator, ticket);
        }
        finally
        {
            open?.Dispose();
        }
    }

    private static void LogCounterTrace(int pageIndex, LabelDocument document)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaltaNor");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "counter-trace.log");
            var sb = new System.Text.StringBuilder();
            // Each line holds one page index, followed by the counter state of every text and
            // barcode element.
            sb.Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  page={pageIndex}");
            var i = 0;
            foreach (var el in document.Elements)
            {
                if (el is TextElement t)
                {
                    sb.Append($"  [text#{i} name='{t.Name}' enabled={t.CounterEnabled} value={t.CounterCurrentValue} step={t.CounterStep} content='{Truncate(t.Content, 30)}'");
                    AppendDataSourceCounter(sb, t.DataSource);
                    sb.Append(']');
                }
                else if (el is BarcodeElement b)
                {
                    sb.Append($"  [bc#{i} name='{b.Name}' content='{Truncate(b.Content, 30)}'");
                    AppendDataSourceCounter(sb, b.DataSource);
                    sb.Append(']');
                }
                i++;
            }
            sb.Append('\n');
            File.AppendAllText(path, sb.ToString());
        }
        catch
        {
            // never let diagnostics break printing
        }
    }

    /// <summary>
    /// Example: a 40-character value with max 30 keeps 30 characters and adds "…". A null or empty
    /// value logs as empty.
    /// </summary>
    private static string Truncate(string? s, int max) =>
        string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= max ? s : s[..max] + "…");

    private static void AppendDataSourceCounter(System.Text.StringBuilder sb, ContentSource? ds)
    {
        if (ds is null || ds.Segments.Count == 0)
        {
            return;
        }
        var j = 0;
        foreach (var seg in ds.Segments)
        {
            if (seg.Kind == ContentSegmentKind.Counter && seg.Counter is not null)
            {
                // j counts every segment, not just counters, so the logged index is the segment's
                // position.
                sb.Append($" ds-counter#{j}={seg.Counter.CurrentValue}");
            }
            j++;
        }
    }

    private static void LogPrintPath(string? printerName, string path)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaltaNor");
            Directory.CreateDirectory(dir);
            var p = Path.Combine(dir, "print-path.log");
            File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  path={path}  printer={printerName ?? "(default)"}\n");
        }
        catch
        {
        }
    }

    private static void NameJob(PrintQueue queue, LabelDocument document)
    {
        var name = document.Metadata.Name;
        try
        {
            // A blank document name leaves just the product name as the job description. Other
            // names are trimmed and appended.
            queue.CurrentJobSettings.Description = string.IsNullOrWhiteSpace(name) ? "ZaltaNor" : "ZaltaNor - " + name.Trim();
        }
        catch (PrintSystemException)
        {
            // A driver/network printer can reject setting the job description.
            // Keep printing on the default job name rather than fail the print.
        }
    }

    private static bool IsZebraQueue(PrintQueue queue)
    {
        var driverName = string.Empty;
        try
        {
            // Reading the driver can throw on some queues. The name then stays empty rather than
            // failing the check.
            driverName = queue.QueueDriver?.Name ?? string.Empty;
        }
        catch
        {
        }

        var fullName = queue.FullName ?? string.Empty;
        // Any one match in the driver name or the queue's full name counts as Zebra. If the driver
        // name cannot be read, only the full name is tested.
        return driverName.Contains("ZDesigner", StringComparison.OrdinalIgnoreCase)
            || driverName.Contains("Zebra", StringComparison.OrdinalIgnoreCase)
            || driverName.Contains("ZPL", StringComparison.OrdinalIgnoreCase)
            || driverName.Contains("ZTC", StringComparison.OrdinalIgnoreCase)
            || driverName.Contains("LP 2", StringComparison.OrdinalIgnoreCase)
            || driverName.Contains("LP 3", StringComparison.OrdinalIgnoreCase)
            || driverName.Contains("GX4", StringComparison.OrdinalIgnoreCase)
            || driverName.Contains("ZD4", StringComparison.OrdinalIgnoreCase)
            || driverName.Contains("ZD2", StringComparison.OrdinalIgnoreCase)
            || driverName.Contains("ZT", StringComparison.OrdinalIgnoreCase)
            || fullName.Contains("Zebra", StringComparison.OrdinalIgnoreCase)
            || fullName.Contains("ZPL", StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Resolves <paramref name="printerName"/> on the server that actually hosts it.
    /// Used for both the raster path and the driver-ticket path.
    /// </summary>
    private static bool TryResolveQueue(string printerName, out OpenQueue? queue)
    {
        PrintServer? owner = null;
        try
        {
            owner = OpenOwningServer(printerName, out var name);
            queue = new OpenQueue(owner.GetPrintQueue(name), owner);
            return true;
        }
        catch
        {
            owner?.Dispose();
            queue = null;
            return false;
        }
    }

    private bool IsZebraPrinter(string printerName)
    {
        // A cached verdict is returned while it is fresh. After that the queue is opened again and
        // the verdict refreshed.
        if (FreshFacts(printerName) is { } cached)
        {
            return cached.IsZebra;
        }

        if (!TryResolveQueue(printerName, out var open) || open is null)
        {
            return false;
        }

        using (open)
        {
            var isZebra = IsZebraQueue(open.Queue);
            Remember(printerName, facts => facts with { IsZebra = isZebra },
                new QueueFacts(isZebra, false, null, 0));
            return isZebra;
        }
    }

    private void PrintAsZebraRaster(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders, string printerName, int copies, Action<int>? onBeforePage, bool addWatermark, int copiesPerPage = 1)
    {
        // The raster is rendered at the printer's own resolution, resolved once per print.
        var printerDpi = ResolveRasterDpi(printerName, document);

        var widthMm = document.Metadata.PrintWidth;
        var heightMm = document.Metadata.PrintHeight;
        if (widthMm <= 0 || heightMm <= 0)
        {
            // A size of zero or less cannot be rasterised, so the job falls back to driver XPS
            // printing.
            ExecutePrintJobDirect(document, placeholders, printerName, copies, onBeforePage, addWatermark, copiesPerPage);
            return;
        }

        // The same placeholders are repeated once per copy, so every copy renders with identical
        // data apart from the page context.
        var zpl = BuildZebraZplBatch(document, Enumerable.Range(0, copies).Select(_ => placeholders), copies, printerDpi, widthMm, heightMm, onBeforePage, addWatermark, copiesPerPage);
        SendRawDataToPrinter(printerName, System.Text.Encoding.ASCII.GetBytes(zpl));
    }

    private void PrintAsZebraRasterBatch(LabelDocument document, IReadOnlyList<IReadOnlyDictionary<string, string>> perLabelPlaceholders, string printerName, Action<int>? onBeforeLabel, bool addWatermark, int copiesPerPage = 1)
    {
        var printerDpi = ResolveRasterDpi(printerName, document);

        var widthMm = document.Metadata.PrintWidth;
        var heightMm = document.Metadata.PrintHeight;
        if (widthMm <= 0 || heightMm <= 0)
        {
            ExecuteBatchPrintJob(document, perLabelPlaceholders, printerName, onBeforeLabel, addWatermark, copiesPerPage);
            return;
        }

        var zpl = BuildZebraZplBatch(document, perLabelPlaceholders, perLabelPlaceholders.Count, printerDpi, widthMm, heightMm, onBeforeLabel, addWatermark, copiesPerPage);
        SendRawDataToPrinter(printerName, System.Text.Encoding.ASCII.GetBytes(zpl));
    }

    /// <summary>
    /// Renders each label at the printer's dot size and emits it as its own <c>^XA..^XZ</c> block with a
    /// Z64 <c>^GF</c> graphic, followed by the label's RFID block when it has one.
    /// </summary>
    private string BuildZebraZplBatch(LabelDocument document, IEnumerable<IReadOnlyDictionary<string, string>?> perLabelPlaceholders, int expectedCount, int printerDpi, double widthMm, double heightMm, Action<int>? onBeforeLabel, bool addWatermark, int copiesPerPage = 1)
    {
        // These are the same mm-to-dot rules as the sheet path. Example: 50 mm at 300 DPI gives
        // 590.55, which rounds to 591 dots.
        var widthDots = Math.Max(1, (int)Math.Round(widthMm * printerDpi / 25.4));
        var heightDots = Math.Max(1, (int)Math.Round(heightMm * printerDpi / 25.4));

        // The initial capacity is only an estimate: twice the raw packed size per label plus 256
        // characters. It never limits the output.
        var zpl = new System.Text.StringBuilder((widthDots + 7) / 8 * heightDots * 2 * Math.Max(1, expectedCount) + 256);

        var index = 0;
        foreach (var placeholders in perLabelPlaceholders)
        {
            onBeforeLabel?.Invoke(index);

            // The white background is drawn on the same visual before the label itself.
            var visual = new System.Windows.Media.DrawingVisual();
            RenderOptions.SetEdgeMode(visual, EdgeMode.Aliased);
            System.Windows.Media.TextOptions.SetTextRenderingMode(visual, System.Windows.Media.TextRenderingMode.Aliased);
            System.Windows.Media.TextOptions.SetTextFormattingMode(visual, System.Windows.Media.TextFormattingMode.Display);
            using (var dc = visual.RenderOpen())
            {
                var target = new WpfRenderTarget(dc, dpi: printerDpi, binaryRaster: true);
                // The white background is drawn at the label size in millimetres, and the renderer
                // then paints over it on the same visual.
                target.DrawRectangle(0, 0, document.Metadata.PrintWidth, document.Metadata.PrintHeight, "#FFFFFF", null, 0);
                // When a single label is printed, the same placeholders, possibly null, are
                // repeated for every copy. The page number passed in is 1-based.
                var stamped = PageContext.Augment(placeholders!, index + 1, expectedCount, copiesPerPage);
                _labelRenderer.RenderLabel(document, target, stamped, addWatermark, true);
            }
            var bmp = new RenderTargetBitmap(widthDots, heightDots, printerDpi, printerDpi, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(visual);
            var gray = new System.Windows.Media.Imaging.FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Gray8, null, 0);
            var gray8 = new byte[widthDots * heightDots];
            gray.CopyPixels(gray8, widthDots, 0);
            var packedRow = (widthDots + 7) / 8;
            var packed = new byte[packedRow * heightDots];
            for (var y = 0; y < heightDots; y++)
            {
                var srcRow = y * widthDots;
                var dstRow = y * packedRow;
                for (var x = 0; x < widthDots; x++)
                {
                    if (gray8[srcRow + x] < 128)
                    {
                        var byteIndex = dstRow + (x >> 3);
                        var bit = 7 - (x & 7);
                        packed[byteIndex] |= (byte)(1 << bit);
                    }
                }
            }
            var data = EncodeBitmapAsZ64(packed);

            zpl.Append("^XA\n");
            zpl.Append("^PW").Append(widthDots).Append('\n');
            zpl.Append("^LL").Append(heightDots).Append('\n');
            zpl.Append(ZaltaNor.Engine.Printing.ZplExporter.BuildLabelHomeCommand(document.Metadata, printerDpi)).Append('\n');
            zpl.Append("^FO0,0\n");
            zpl.Append("^GFA,").Append(packed.Length).Append(',').Append(packed.Length).Append(',').Append(packedRow).Append(',').Append(data).Append('\n');
            zpl.Append("^FS\n");
            // The RFID block is generated per label from that label's own placeholders and placed
            // before ^XZ, so it belongs to the same label.
            var rfidBlock = ZaltaNor.Engine.Printing.ZplExporter.GenerateRfidBlock(document, placeholders);
            if (!string.IsNullOrEmpty(rfidBlock))
            {
                zpl.Append(rfidBlock);
            }
            zpl.Append("^XZ\n");
            index++;
        }

        return zpl.ToString();
    }

    /// <summary>Queries the driver's advertised DPI, or null when it can't be read.</summary>
    public Task<int?> GetPrinterDpiAsync(string? printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return Task.FromResult<int?>(null);
        }

        return Task.Run(() =>
        {
            try
            {
                using var owner = OpenOwningServer(printerName, out var name);
                using var queue = owner.GetPrintQueue(name);
                return QueryDriverDpi(queue);
            }
            catch
            {
                // Any failure to open or query the queue is reported as null rather than thrown.
                return null;
            }
        });
    }

    /// <summary>
    /// Reads the printer's DPI for the raster path from the driver's user (or default) print ticket and
    /// its advertised resolutions; null when neither yields a usable value.
    /// </summary>
    private static int? QueryDriverDpi(PrintQueue queue)
    {
        // The user ticket is preferred over the default, matching BuildPrintTicket.
        var ticket = queue.UserPrintTicket ?? queue.DefaultPrintTicket;
        var requested = ticket?.PageResolution;

        var advertised = new List<(int? X, int? Y)>();
        try
        {
            var caps = queue.GetPrintCapabilities();
            foreach (var resolution in caps.PageResolutionCapability)
            {
                advertised.Add((resolution.X, resolution.Y));
            }
        }
        catch
        {
            // Capabilities are best-effort: keep whatever the ticket told us.
        }

        var dpi = SelectPrinterDpi(requested is null ? (null, null) : (requested.X, requested.Y), advertised);
        // Only a positive value is returned. Zero or no value means "unknown" to callers.
        return dpi is > 0 ? dpi : null;
    }

    /// <summary>
    /// The driver's DPI when known, else the label template's DPI, else 203.
    /// </summary>
    public static int ChooseRasterDpi(int? driverDpi, int templateDpi) =>
        (driverDpi is > 0) ? driverDpi.Value : (templateDpi > 0 ? templateDpi : 203);

    /// <summary>
    /// Printer DPI for the raster path, resolved once per print: reuses fresh cached facts, otherwise
    /// queries the driver and caches the answer. Without a driver value the template DPI is used.
    /// </summary>
    private int ResolveRasterDpi(string printerName, LabelDocument document)
    {
        int? driverDpi = null;
        OpenQueue? open = null;
        try
        {
            // Only entries with DpiKnown reuse the DPI. An entry created just by a Zebra check
            // still triggers a driver query, which then fills in the DPI.
            if (FreshFacts(printerName) is { DpiKnown: true } cachedFacts)
            {
                driverDpi = cachedFacts.DriverDpi;
            }
            else if (TryResolveQueue(printerName, out open) && open is not null)
            {
                driverDpi = QueryDriverDpi(open.Queue);
                // The queried value is copied into a local so the update lambda records exactly
                // what was read, including null.
                var asked = driverDpi;
                var zebra = IsZebraQueue(open.Queue);
                // The Zebra verdict is recomputed here so a brand-new entry starts with both facts
                // filled in.
                Remember(printerName, facts => facts with { DpiKnown = true, DriverDpi = asked },
                    new QueueFacts(zebra, true, asked, 0));
            }
        }
        catch
        {
            // Driver query failures must not block printing.
        }
        finally
        {
            open?.Dispose();
        }

        // Example: driver null with template 300 gives 300. Driver null with template 0 gives 203.
        // Driver 600 always wins.
        var dpi = ChooseRasterDpi(driverDpi, document.Metadata.DPI);
        LogPrintPath(printerName, $"raster-dpi={dpi} (driver={driverDpi?.ToString() ?? "-"}, template={document.Metadata.DPI})");
        return dpi;
    }

    /// <summary>
    /// Chooses the DPI to scale raster output to, from the print ticket's resolution and the resolutions
    /// the driver advertises.
    ///
    /// <para>A usable ticket resolution wins. Otherwise the smallest advertised resolution within
    /// 100–2400 DPI is taken, and failing that the smallest positive advertised value.</para>
    ///
    /// <para><c>null</c> means: no usable value from either source, fall back to the label's own DPI.</para>
    /// </summary>
    public static int? SelectPrinterDpi(
        (int? X, int? Y) ticketResolution,
        IReadOnlyList<(int? X, int? Y)> advertised)
    {
        // A missing axis takes the other axis's value. Non-positive values yield 0, which means
        // "no value".
        static int Physical(int? x, int? y)
        {
            // A missing axis takes the other one; for strongly rectangular resolutions the smaller axis counts.
            var wide = x ?? y ?? 0;
            var tall = y ?? x ?? 0;
            if (wide <= 0 || tall <= 0)
            {
                return 0;
            }
            var larger = Math.Max(wide, tall);
            // Axes more than 20 % of the larger one apart count as rectangular, and the smaller
            // axis is used. Example: 300×600 differ by 300 > 120, giving 300. 300×290 differ by 10
            // < 60, giving the X value 300.
            return Math.Abs(wide - tall) > larger * 0.2 ? Math.Min(wide, tall) : wide;
        }

        var ticket = Physical(ticketResolution.X, ticketResolution.Y);
        // A ticket value in range is returned directly and advertised resolutions are never
        // consulted.
        if (ticket is >= 100 and <= 2400)
        {
            return ticket;
        }

        // A ticket value outside 100-2400 is still returned as reported.
        if (ticket > 0)
        {
            // A ticket value outside the range, such as 50 or 4800, is also returned here. The
            // advertised list is only reached when the ticket gives 0.
            return ticket;
        }

        if (advertised is { Count: > 0 })
        {
            var plausible = advertised
                .Select(r => Physical(r.X, r.Y))
                .Where(v => v >= 100 && v <= 2400)
                .ToList();
            if (plausible.Count > 0)
            {
                // The smallest plausible value wins. Example: advertised 203 and 300 give 203.
                return plausible.Min();
            }

            // Nothing plausible at all: the smallest value offered is still a report from the driver.
            var any = advertised
                .Select(r => Math.Max(r.X ?? 0, r.Y ?? 0))
                .Where(v => v > 0)
                .ToList();
            if (any.Count > 0)
            {
                return any.Min();
            }
        }

        return null;
    }

    private void ExecutePrintJob(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders, string? printerName, int copies, Action<int>? onBeforePage, bool addWatermark = false, int copiesPerPage = 1)
    {
        if (document.SheetLayout is not null)
        {
            // A single label with copies is treated as a sheet batch of identical entries.
            var sheetLabels = Enumerable.Repeat(placeholders, copies).ToList();
            if (TryPrintSheetBatch(document, sheetLabels, printerName, onBeforePage, addWatermark, copiesPerPage))
            {
                return;
            }
        }

        var force = Environment.GetEnvironmentVariable("ZALTANOR_FORCE_ZEBRA");
        var useZpl = false;
        if (force == "1") useZpl = true;
        else if (force == "0") useZpl = false;
        else if (!string.IsNullOrWhiteSpace(printerName) && IsZebraPrinter(printerName))
        {
            useZpl = true;
        }

        LogPrintPath(printerName, useZpl ? "zebra-raster" : "driver-xps");

        if (useZpl && !string.IsNullOrWhiteSpace(printerName))
        {
            PrintAsZebraRaster(document, placeholders, printerName, copies, onBeforePage, addWatermark, copiesPerPage);
            return;
        }

        // RFID labels on a named non-raster printer: export the driver output, add the RFID data,
        // and send it raw.
        if (!string.IsNullOrWhiteSpace(printerName) && ZplExporter.HasRfidElements(document))
        {
            ExecutePrintJobWithRfid(document, placeholders, printerName, copies, onBeforePage, addWatermark, copiesPerPage);
            return;
        }

        ExecutePrintJobDirect(document, placeholders, printerName, copies, onBeforePage, addWatermark, copiesPerPage);
    }

    private void ExecutePrintJobWithRfid(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders, string printerName, int copies, Action<int>? onBeforePage, bool addWatermark, int copiesPerPage = 1)
    {
        // The temporary file is always deleted in the finally block, even when export or sending
        // fails. Delete errors are ignored.
        var tmpPath = Path.Combine(Path.GetTempPath(), $"easylabel_rfid_{Guid.NewGuid():N}.zpl");
        try
        {
            // The driver output is first exported, with the RFID data injected, and only then sent
            // raw to the same printer.
            ExecuteExportToFile(document, placeholders, printerName, tmpPath, copies, onBeforePage, addWatermark, copiesPerPage);
            var zplData = File.ReadAllBytes(tmpPath);
            SendRawDataToPrinter(printerName, zplData);
        }
        finally
        {
            try { File.Delete(tmpPath); } catch { }
            // The local port the export registered for the temporary file is removed again.
            TryLocalPortCommand("DeletePort", tmpPath, out _);
        }
    }

    private static void SendRawDataToPrinter(string printerName, byte[] data)
    {
        var defaults = new PrinterDefaults { pDatatype = null, pDevMode = IntPtr.Zero, DesiredAccess = PRINTER_ACCESS_USE };
        // A printer on a remote server counts as a remote connection.
        var (uncServer, _) = PrinterPath.Split(printerName);
        if (uncServer is not null)
        {
            Interlocked.Increment(ref RemoteConnections);
        }
        if (!OpenPrinterW(printerName, out var hPrinter, ref defaults))
        {
            throw new InvalidOperationException($"OpenPrinter selhal pro „{printerName}“: {Marshal.GetLastWin32Error()}");
        }
        try
        {
            var docInfo = new DOC_INFO_1 { pDocName = "ZaltaNor RFID Label", pOutputFile = null, pDatatype = "RAW" };
            // StartDocPrinterW returns a job id, and 0 means failure. The RAW datatype hands the
            // bytes to the printer without driver rendering.
            if (StartDocPrinterW(hPrinter, 1, ref docInfo) == 0)
            {
                throw new InvalidOperationException($"StartDocPrinter selhal: {Marshal.GetLastWin32Error()}");
            }
            try
            {
                // Each Start call is paired with its End call in a finally block, so the document
                // is closed even when a write fails.
                StartPagePrinter(hPrinter);
                try
                {
                    // WritePrinter needs unmanaged memory. The copy is freed as soon as the write
                    // returns.
                    var p = Marshal.AllocHGlobal(data.Length);
                    try
                    {
                        Marshal.Copy(data, 0, p, data.Length);
                        if (!WritePrinter(hPrinter, p, (uint)data.Length, out _))
                        {
                            throw new InvalidOperationException($"WritePrinter selhal: {Marshal.GetLastWin32Error()}");
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(p);
                    }
                }
                finally
                {
                    EndPagePrinter(hPrinter);
                }
            }
            finally
            {
                EndDocPrinter(hPrinter);
            }
        }
        finally
        {
            ClosePrinter(hPrinter);
        }
    }
    private FixedPage BuildPage(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders, double dpi, double pageWidthWpf, double pageHeightWpf, bool addWatermark = false)
    {
        var page = new FixedPage
        {
            Width = pageWidthWpf,
            Height = pageHeightWpf
        };

        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The label content is inset by the document's left/top margin.
            var originXWpf = document.Metadata.MarginLeft * 96.0 / 25.4;
            var originYWpf = document.Metadata.MarginTop * 96.0 / 25.4;
            // The transform is pushed only when a margin is positive and popped under the same
            // condition, so push and pop always pair up.
            if (originXWpf > 0d || originYWpf > 0d)
            {
                dc.PushTransform(new TranslateTransform(originXWpf, originYWpf));
            }
            // No background fill: transparent areas stay transparent in print.
            var target = new WpfRenderTarget(dc, 96.0);
            _labelRenderer.RenderLabel(document, target, placeholders, addWatermark, true);
            if (originXWpf > 0d || originYWpf > 0d)
            {
                dc.Pop();
            }
        }

        // The drawing is placed on the page through a VisualBrush on a page-sized rectangle, whose
        // viewbox and viewport limit it to the page.
        var clipRect = new Rect(0, 0, pageWidthWpf, pageHeightWpf);

        var content = new Rectangle
        {
            Width = pageWidthWpf,
            Height = pageHeightWpf
        };
        content.Fill = new VisualBrush(visual)
        {
            Stretch = Stretch.None,
            AlignmentX = System.Windows.Media.AlignmentX.Left,
            AlignmentY = System.Windows.Media.AlignmentY.Top,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = clipRect,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = clipRect
        };
        FixedPage.SetLeft(content, 0);
        FixedPage.SetTop(content, 0);
        page.Children.Add(content);
        // Measuring and arranging here fixes the page layout before the XPS writer serialises it.
        page.Measure(new Size(pageWidthWpf, pageHeightWpf));
        page.Arrange(new Rect(new Point(0, 0), new Size(pageWidthWpf, pageHeightWpf)));
        page.UpdateLayout();

        return page;
    }

    /// <summary>
    /// Resolves the print queue named <paramref name="printerName"/> (or the default queue when the
    /// name is empty) together with the <see cref="PrintServer"/> that owns it.
    ///
    /// <para>Local queues and connections are matched by full name; otherwise a UNC name is opened on its
    /// own server. Callers must dispose the result — closing just the queue would leave the server's
    /// connection to the spooler open.</para>
    /// </summary>
    private static OpenQueue ResolveQueue(string? printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            // The default queue carries no owning server, so disposing the result closes only the
            // queue.
            return new OpenQueue(LocalPrintServer.GetDefaultPrintQueue());
        }

        var server = new LocalPrintServer();
        PrintQueue? local = null;
        // Only the first queue whose name matches is kept. All other enumerated queues are
        // disposed immediately, because each one holds spooler resources.
        foreach (var candidate in server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
        {
            // FullName, not Name: the caller's name is the FullName.
            if (local is null && string.Equals(candidate.FullName, printerName, StringComparison.OrdinalIgnoreCase))
            {
                local = candidate;
            }
            else
            {
                candidate.Dispose();
            }
        }
        if (local is not null)
        {
            return new OpenQueue(local, server);
        }
        // The local server is released before any remote attempt, because it owns no queue that is
        // still in use.
        server.Dispose();

        var (uncServer, queueName) = PrinterPath.Split(printerName);
        if (uncServer is not null)
        {
            PrintServer? remote = null;
            try
            {
                // The counter is raised before connecting, so failed connection attempts are
                // counted too.
                Interlocked.Increment(ref RemoteConnections);

                remote = new PrintServer(uncServer);
                return new OpenQueue(remote.GetPrintQueue(queueName), remote);
            }
            catch (Exception ex) when (ex is PrintQueueException or PrintServerException or PrintSystemException)
            {
                remote?.Dispose();
                throw new InvalidOperationException(
                    $"Printer '{printerName}' could not be opened on print server '{uncServer}': {ex.Message}", ex);
            }
        }

        // Neither local nor a resolvable network printer: say so plainly rather than quietly print
        // somewhere the user did not pick.
        throw new InvalidOperationException($"Printer '{printerName}' was not found on the local print server.");
    }

    /// <summary>
    /// Opens the server that owns <paramref name="printerName"/>: the local spooler for a bare queue name,
    /// or the named remote server for a UNC printer.
    /// </summary>
    private static PrintServer OpenOwningServer(string printerName, out string queueName)
    {
        var (server, queue) = PrinterPath.Split(printerName);
        queueName = queue;
        if (server is null)
        {
            return new LocalPrintServer();
        }

        // Every remote open is counted here and in ResolveQueue. Local opens are not counted.
        Interlocked.Increment(ref RemoteConnections);
        return new PrintServer(server);
    }


    /// <summary>
    /// Layers the label's page setup onto the driver's own print ticket, so the job keeps every driver
    /// setting (media type, darkness, speed, copies...) while the label still sets its size and orientation.
    ///
    /// It starts from the queue's user ticket (or the default ticket, or a fresh one) and overrides only the
    /// page size — by name when the driver advertises a matching one — and the orientation.
    /// </summary>
    private static PrintTicket BuildPrintTicket(PrintQueue queue, double pageWidthWpf, double pageHeightWpf)
    {
        PrintTicket? basis = null;
        try
        {
            // Any exception while reading the driver's ticket falls back to a fresh PrintTicket
            // below.
            basis = queue.UserPrintTicket ?? queue.DefaultPrintTicket;
            // This is a static value, so every instance and thread shares it and the last call to
            // BuildPrintTicket decides its value.
            LastDriverTicketError = null;
        }
        catch (Exception ex)
        {
            LastDriverTicketError = ex.GetType().Name + ": " + ex.Message;
        }

        var ticket = basis ?? new PrintTicket();

        PageMediaSize? named = null;
        try
        {
            named = TrySelectNamedMediaSize(queue.GetPrintCapabilities().PageMediaSizeCapability, pageWidthWpf, pageHeightWpf);
        }
        catch
        {
            // Capabilities are best-effort — a driver that refuses to enumerate them still gets a label.
        }

        // A matching named size when the driver advertises one, else a custom width/height.
        ticket.PageMediaSize = named ?? new PageMediaSize(pageWidthWpf, pageHeightWpf);
        // Orientation is always forced to portrait. A landscape label relies on its own width and
        // height instead.
        ticket.PageOrientation = System.Printing.PageOrientation.Portrait;

        return ticket;
    }

    /// <summary>
    /// Last reason <see cref="BuildPrintTicket"/> could not start from the driver's own ticket, or
    /// null when it could. Published rather than thrown because the caller degrades to a fresh
    /// ticket either way.
    /// </summary>
    public static string? LastDriverTicketError { get; private set; }

    /// <summary>
    /// The advertised named size closest to the label's dimensions, so the ticket can request it by name
    /// rather than by a bare width/height pair. Returns null when none is within tolerance.
    /// </summary>
    /// <param name="widthWpf">In WPF units (1/96 inch), which is the ticket's own unit.</param>
    /// <param name="toleranceWpf">
    /// Allowed difference per dimension, absorbing the rounding in the mm → WPF conversion.
    /// </param>
    public static PageMediaSize? TrySelectNamedMediaSize(
        IReadOnlyList<PageMediaSize> advertised, double widthWpf, double heightWpf, double toleranceWpf = 2d)
    {
        if (advertised is null || advertised.Count == 0)
        {
            return null;
        }

        PageMediaSize? best = null;
        var bestScore = double.MaxValue;

        foreach (var candidate in advertised)
        {
            // Candidates without a name or either dimension are skipped, since they cannot be
            // requested by name.
            if (candidate?.PageMediaSizeName is null || candidate.Width is not { } w || candidate.Height is not { } h)
            {
                continue;
            }

            // Example: a 100×150 mm label is 377.95×566.93 WPF units. An advertised 378×567
            // differs by 0.05 and 0.07, which is within the 2-unit tolerance, giving a score of
            // 0.12.
            var dw = Math.Abs(w - widthWpf);
            var dh = Math.Abs(h - heightWpf);
            if (dw > toleranceWpf || dh > toleranceWpf)
            {
                continue;
            }

            // The closest size within tolerance wins.
            var score = dw + dh;
            // The strict comparison keeps the first candidate on a tie.
            if (score < bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        return best;
    }

    private static Task RunOnStaThreadAsync(Action action)
    {
        // Every WPF print path enters here: PrintQueue.CreateXpsDocumentWriter requires an STA thread.
        return StaThread.RunAsync(action);
    }

    private void ExecuteExportToFile(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders, string printerName, string outputFilePath, int copies, Action<int>? onBeforePage, bool addWatermark = false, int copiesPerPage = 1)
    {
        // Any earlier file is deleted first, so the size check after the job reflects only this
        // export.
        if (File.Exists(outputFilePath))
        {
            File.Delete(outputFilePath);
        }

        var origPort = ReadPortName(printerName);
        if (origPort is null)
        {
            throw new InvalidOperationException(PrintingText.Format("PortReadFailed", printerName));
        }

        // Ordinal, case-insensitive: the port as the spooler reports it and the path we pass in are the SAME
        // port when they differ only in case. A literal == would miss that and repoint the printer's port at
        // itself.
        // When the port already is the output file, the job prints through the driver with no
        // redirection and no restore step.
        var portAlreadySet = string.Equals(origPort, outputFilePath, StringComparison.OrdinalIgnoreCase);
        // For drivers that ignore user-chosen output paths: temporarily point the printer's own port at the
        // export file (XcvData "AddPort" on the local port monitor + SetPrinter pPortName), print normally,
        // then restore the original port.
        var redirected = false;
        try
        {
            // A failed registration whose error text contains "183" does not stop the export, and
            // the redirect is still tried. Any other error throws before the printer is changed.
            if (!portAlreadySet && !TryLocalPortCommand("AddPort", outputFilePath, out var regErr) && regErr is not null && !regErr.Contains("183"))
            {
                throw new InvalidOperationException(PrintingText.Format("PortRegisterFailed", regErr));
            }
            if (!portAlreadySet && !TryWritePortName(printerName, outputFilePath, out var redirErr))
            {
                throw new InvalidOperationException(PrintingText.Format("PortRedirectFailedTip", redirErr));
            }
            // This is set only after the port has actually been switched, so the finally block
            // restores only a port that was changed.
            redirected = !portAlreadySet;
            ExecutePrintJobDirect(document, placeholders, printerName, copies, onBeforePage, addWatermark, copiesPerPage);
            // Wait until the spooler has finished writing, but never past the deadline.
            WaitForSpoolerDrain(printerName, 15_000);
        }
        finally
        {
            if (redirected)
            {
                // The restore is tried up to 10 times, 150 ms apart, which is at most about 1.35 s
                // of sleeping. A final failure is not reported.
                for (var i = 0; i < 10; i++)
                {
                    if (TryWritePortName(printerName, origPort, out _))
                    {
                        break;
                    }
                    Thread.Sleep(150);
                }
            }
        }
        // This check runs after the port is restored, so a missing or empty file fails the export
        // without leaving the printer redirected.
        if (!File.Exists(outputFilePath) || new FileInfo(outputFilePath).Length == 0)
        {
            throw new InvalidOperationException(PrintingText.Get("DriverWroteNothing"));
        }

        // Documents with RFID elements get the RFID data injected into the driver output.
        if (ZaltaNor.Engine.Printing.ZplExporter.HasRfidElements(document))
        {
            // ReadAllText and WriteAllText use the default UTF-8 handling, so the driver output is
            // treated as text here.
            var raw = File.ReadAllText(outputFilePath);
            var stamped = ZaltaNor.Engine.Printing.ZplExporter.InjectRfidIntoDriverZpl(raw, document, placeholders);
            // The file is rewritten only when the injection changed the text.
            if (!ReferenceEquals(raw, stamped) && !string.Equals(raw, stamped, StringComparison.Ordinal))
            {
                File.WriteAllText(outputFilePath, stamped);
            }
        }
    }


    private static void WaitForSpoolerDrain(string printerName, int timeoutMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // The queue is polled about every 200 ms for at most timeoutMs. Once it reports no jobs,
        // the loop waits 250 ms more and stops. Lookups that throw count as "not empty yet".
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var ps = new LocalPrintServer();
                // The queue is looked up on the local server only.
                using var pq = ps.GetPrintQueue(printerName);
                pq.Refresh();
                if (pq.NumberOfJobs == 0)
                {
                    Thread.Sleep(250);
                    break;
                }
            }
            catch
            {
                // printer enumeration should not block export
            }
            Thread.Sleep(200);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1
    {
        public string pDocName;
        public string? pOutputFile;
        public string? pDatatype;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterDefaults
    {
        public string? pDatatype;
        public IntPtr pDevMode;
        public uint DesiredAccess;
    }
    private struct PRINTER_INFO_2
    {
        public IntPtr pServerName;
        public IntPtr pPrinterName;
        public IntPtr pShareName;
        public IntPtr pPortName;
        public IntPtr pDriverName;
        public IntPtr pComment;
        public IntPtr pLocation;
        public IntPtr pDevMode;
        public IntPtr pSepFile;
        public IntPtr pPrintProcessor;
        public IntPtr pDatatype;
        public IntPtr pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }
    private const uint PRINTER_ACCESS_ADMINISTER = 0x00000004;
    private const uint PRINTER_ACCESS_USE = 0x00000008;
    private const uint SERVER_ACCESS_ADMINISTER = 0x00000001;

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinterW(string pPrinterName, out IntPtr phPrinter, ref PrinterDefaults pDefault);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetPrinterW(IntPtr hPrinter, int Level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetPrinterW(IntPtr hPrinter, int Level, IntPtr pPrinter, uint Command);
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool XcvDataW(IntPtr hXcv, string pszDataName, IntPtr pInputData, uint cbInputData, IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pdwStatus);
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint StartDocPrinterW(IntPtr hPrinter, uint Level, ref DOC_INFO_1 pDocInfo);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBuf, uint cbBuf, out uint pcWritten);

    private static string? ReadPortName(string printerName)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printerName);
            // Null covers an unreadable port and a queue that cannot be opened. Both callers treat
            // null as failure.
            return queue.QueuePort?.Name;
        }
        catch
        {
            return null;
        }
    }

    // "AddPort" or "DeletePort" is sent to the local port monitor through the ",XcvMonitor Local Port"
    // pseudo-printer, opened with SERVER_ACCESS_ADMINISTER; the input is the NUL-terminated UTF-16 port name.
    private static bool TryLocalPortCommand(string command, string portName, out string? error)
    {
        error = null;
        var defaults = new PrinterDefaults { pDatatype = null, pDevMode = IntPtr.Zero, DesiredAccess = SERVER_ACCESS_ADMINISTER };
        // This opens the local port monitor rather than a printer, so it needs server
        // administration rights.
        if (!OpenPrinterW(",XcvMonitor Local Port", out var hXcv, ref defaults))
        {
            error = $"OpenPrinter(XcvMonitor Local Port): {Marshal.GetLastWin32Error()}";
            return false;
        }
        try
        {
            // The NUL terminator is included in the byte count handed to XcvDataW.
            var nameUtf16 = System.Text.Encoding.Unicode.GetBytes(portName + "\0");
            var p = Marshal.AllocHGlobal(nameUtf16.Length);
            try
            {
                Marshal.Copy(nameUtf16, 0, p, nameUtf16.Length);
                // Registration succeeds only when the call returns true and the status is 0.
                if (!XcvDataW(hXcv, command, p, (uint)nameUtf16.Length, IntPtr.Zero, 0, out _, out var status) || status != 0)
                {
                    error = $"XcvData {command}: status={status}, lastError={Marshal.GetLastWin32Error()}";
                    return false;
                }
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }
        finally
        {
            ClosePrinter(hXcv);
        }
    }


    // Replaces PRINTER_INFO_2's pPortName (all other fields kept verbatim, as bytes) and SetPrinter(level 2).
    private static bool TryWritePortName(string printerName, string newPort, out string? errorMessage)
    {
        errorMessage = null;
        var h = IntPtr.Zero;
        var buf = IntPtr.Zero;
        var newPortPtr = IntPtr.Zero;
        try
        {
            // Changing the port needs administer access on the printer itself, in addition to use
            // access.
            var defaults = new PrinterDefaults { pDatatype = null, pDevMode = IntPtr.Zero, DesiredAccess = PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE };
            if (!OpenPrinterW(printerName, out h, ref defaults))
            {
                errorMessage = $"OpenPrinter: {Marshal.GetLastWin32Error()}";
                return false;
            }
            // This first call passes no buffer and exists only to learn the size, so its return
            // value is ignored. A size of zero or less is the only failure signal read here.
            GetPrinterW(h, 2, IntPtr.Zero, 0, out var needed);
            if (needed <= 0)
            {
                errorMessage = $"GetPrinter(size): {Marshal.GetLastWin32Error()}";
                return false;
            }
            buf = Marshal.AllocHGlobal(needed);
            if (!GetPrinterW(h, 2, buf, needed, out _))
            {
                errorMessage = $"GetPrinter: {Marshal.GetLastWin32Error()}";
                return false;
            }
            newPortPtr = Marshal.StringToHGlobalUni(newPort);
            // Only the pPortName slot inside the buffer that GetPrinterW filled is overwritten.
            // Every other field, including the strings the buffer points into, goes back to
            // SetPrinterW unchanged. newPortPtr must stay allocated until SetPrinterW returns, so
            // the finally block frees it only after that call.
            var offset = (int)Marshal.OffsetOf<PRINTER_INFO_2>(nameof(PRINTER_INFO_2.pPortName));
            Marshal.WriteIntPtr(buf, offset, newPortPtr);
            if (!SetPrinterW(h, 2, buf, 0))
            {
                errorMessage = $"SetPrinter: {Marshal.GetLastWin32Error()}";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
        finally
        {
            if (newPortPtr != IntPtr.Zero) Marshal.FreeHGlobal(newPortPtr);
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            if (h != IntPtr.Zero) ClosePrinter(h);
        }
    }
    /// <summary>
    /// Case-insensitive substring test over driver metadata.
    /// </summary>
    internal static bool ContainsIgnoreCase(string s, string needle) => s.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A resolved print queue, kept together with the server that owns it.
    ///
    /// <para>Disposing the queue alone leaks: <see cref="PrintServer"/> holds its own
    /// connection to the spooler independent of any queue taken from it.</para>
    /// </summary>
    private sealed class OpenQueue : IDisposable
    {
        private readonly PrintServer? _owner;

        public OpenQueue(PrintQueue queue, PrintServer? owner = null)
        {
            Queue = queue;
            _owner = owner;
        }

        public PrintQueue Queue { get; }

        public void Dispose()
        {
            // The queue is disposed before the server that produced it.
            Queue.Dispose();
            _owner?.Dispose();
        }
    }
}
