/*
 * Prints label documents to Windows printers through WPF, and can capture a printer driver's raw
 * output into a file. Public entry points check their arguments, then run the work on an STA
 * thread, using the caller's thread when it is already STA and a new one otherwise. Label pages
 * are drawn by the injected renderer into a DrawingVisual, wrapped in FixedPages, and written to a
 * PrintQueue as one XPS job. Driver export temporarily points the printer's port at the output
 * file, prints, waits for the queue to empty and then restores the original port. RFID documents
 * sent to a named printer take the export route and are then sent to the printer as a RAW spooler
 * job.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Xps;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;
using ZaltaNor.Engine.Printing;
using System.Printing;
using System.Runtime.InteropServices;
using TextElement = ZaltaNor.Core.Models.TextElement;

namespace ZaltaNor.Designer.Services;

/// <summary>
/// Apart from the renderer, the only state it changes is outside the object: spooler ports,
/// temporary files, and counter values on the document's elements when printing sheets.
/// </summary>
public sealed class WindowsPrintService : IPrintService
{
    /// <summary>
    /// Shared by single-label and sheet printing; every page is produced by calling RenderLabel on
    /// it.
    /// </summary>
    private readonly ILabelRenderer _labelRenderer;

    // Windows print server access rights (winspool.h)
    private const uint PRINTER_ACCESS_ADMINISTER = 0x0004;
    /// <summary>
    /// Used alone for sending RAW jobs, and together with PRINTER_ACCESS_ADMINISTER when rewriting
    /// a printer's port.
    /// </summary>
    private const uint PRINTER_ACCESS_USE = 0x0008;
    /// <summary>
    /// Requested when opening the Local Port Xcv monitor, which both AddPort and DeletePort need.
    /// </summary>
    private const uint SERVER_ACCESS_ADMINISTER = 0x00000001;

    /// <summary>
    /// Opens either a real printer by name or the ",XcvMonitor Local Port" monitor; each successful
    /// open in this class is closed again in a finally block.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string pPrinterName, out IntPtr phPrinter, ref PrinterDefaults pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    /// <summary>
    /// Called twice in TryWritePortName: first with a null buffer to learn the size needed, then
    /// with a buffer of that size.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinterW(IntPtr hPrinter, int Level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

    /// <summary>
    /// Command 0 applies the supplied PRINTER_INFO_2 buffer, which is how the port name is
    /// replaced.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetPrinterW(IntPtr hPrinter, int Level, IntPtr pPrinter, uint Command);

    /// <summary>
    /// Sends an "AddPort" or "DeletePort" command to the port monitor, with the port name as
    /// null-terminated UTF-16 input and no output buffer.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool XcvDataW(IntPtr hXcv, string pszDataName, IntPtr pInputData, uint cbInputData, IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pdwStatus);

    /// <summary>
    /// Returns the job identifier, and 0 on failure; SendRawDataToPrinter treats 0 as an error.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint StartDocPrinterW(IntPtr hPrinter, uint Level, ref DOC_INFO_1 pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    /// <summary>
    /// Writes one buffer of bytes into the open page; the number of bytes written is not checked.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBuf, uint cbBuf, out uint pcWritten);

    /// <summary>
    /// Rejects a null renderer at construction so later print calls can use it without checks.
    /// </summary>
    public WindowsPrintService(ILabelRenderer labelRenderer)
    {
        ArgumentNullException.ThrowIfNull(labelRenderer);
        _labelRenderer = labelRenderer;
    }

    /// <summary>
    /// Arguments are checked on the caller's thread before any thread switch, so bad input throws
    /// at once instead of faulting the returned task; for example copies = 0 throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public Task PrintAsync(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders = null, string? printerName = null, int copies = 1, Action<int>? onBeforePage = null, bool addWatermark = false)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (copies < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(copies), "Copies must be greater than zero.");
        }

        // WPF objekty i XPS spooler writer vyžadují STA thread — WPF UI thread je STA už default,
        // ale z async kontextu (Task.Run, ThreadPool) se může ztratit. Pokud nejsme na STA,
        // spustíme celou print cestu na dedikovaném STA threadu.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            // On an STA thread the job runs synchronously, so the task is already complete and any
            // exception reaches the caller directly.
            ExecutePrintJob(document, placeholders, printerName, copies, onBeforePage, addWatermark);
            return Task.CompletedTask;
        }

        // Otherwise a dedicated STA thread runs the job, and its exceptions surface through the
        // returned task.
        return RunOnStaThreadAsync(() => ExecutePrintJob(document, placeholders, printerName, copies, onBeforePage, addWatermark));
    }

    /// <summary>
    /// Runs on the thread pool, since WPF is not touched; returns names sorted without regard to
    /// case.
    /// </summary>
    public Task<IReadOnlyList<string>> GetAvailablePrintersAsync()
    {
        return Task.Run<IReadOnlyList<string>>(() =>
        {
            using var server = new LocalPrintServer();
            // Lists local and connected queues by FullName, the same set and key that ResolveQueue
            // searches, so any listed name can be passed back as printerName.
            return server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .Select(q => q.FullName)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        });
    }

    /// <summary>
    /// Zachytí výstup tiskového ovladače (např. ZPL/EPL/DPL) do souboru. Postup:
    /// 1. Zaregistruje <paramref name="outputFilePath"/> jako Local port a přesměruje na něj port tiskárny.
    /// 2. Spustí standardní XPS tisk — ovladač zapíše raw data do souboru místo na tiskárnu.
    /// 3. Vrátí původní port na tiskárně.
    /// </summary>
    public Task ExportDriverDataAsync(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders, string printerName, string outputFilePath, int copies = 1, Action<int>? onBeforePage = null, bool addWatermark = false)
    {
        // Export needs a real printer name and an output path, because the port of that specific
        // printer gets redirected.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(printerName);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFilePath);

        if (copies < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(copies));
        }

        // Same STA choice as PrintAsync: run inline on STA, otherwise on a new STA thread.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            ExecuteExportToFile(document, placeholders, printerName, outputFilePath, copies, onBeforePage, addWatermark);
            return Task.CompletedTask;
        }

        return RunOnStaThreadAsync(() => ExecuteExportToFile(document, placeholders, printerName, outputFilePath, copies, onBeforePage, addWatermark));
    }

    public Task PrintSheetAsync(
        LabelDocument document,
        SheetLayout layout,
        IReadOnlyList<IReadOnlyDictionary<string, string>> labelData,
        string? printerName = null,
        bool addWatermark = false,
        int startColumn = 0,
        int startRow = 0)
    {
        // Document and layout are required; startColumn and startRow are not validated here
        // because ExecuteSheetPrintJob clamps them.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(layout);

        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            ExecuteSheetPrintJob(document, layout, labelData, printerName, addWatermark, startColumn, startRow);
            return Task.CompletedTask;
        }

        return RunOnStaThreadAsync(() => ExecuteSheetPrintJob(document, layout, labelData, printerName, addWatermark, startColumn, startRow));
    }

    private void ExecuteSheetPrintJob(
        LabelDocument document,
        SheetLayout layout,
        IReadOnlyList<IReadOnlyDictionary<string, string>> labelData,
        string? printerName,
        bool addWatermark,
        int startColumn,
        int startRow)
    {
        // A DPI of zero or less falls back to 96; the value is passed to BuildSheetPage with the
        // other sizes.
        double dpi = document.Metadata.DPI > 0 ? document.Metadata.DPI : 96.0;

        // Rozměry archu jsou v WPF DIP (1 DIP = 1/96"),
        // protože WpfRenderTarget vždy renderuje v 96 DPI.
        double sheetWidthWpf = layout.SheetWidthMm * 96.0 / 25.4;
        // Millimetres to DIPs: an A4 sheet of 210 × 297 mm becomes about 793.7 × 1122.5 DIP.
        double sheetHeightWpf = layout.SheetHeightMm * 96.0 / 25.4;
        // Label size from metadata is passed to GetCellOrigin when placing each cell.
        double labelW = document.Metadata.Width;
        double labelH = document.Metadata.Height;

        // Forcing at least one column and row keeps the Math.Clamp upper bounds (rows - 1, cols -
        // 1) at zero or more; Math.Clamp throws when max is below min.
        int cols = Math.Max(1, layout.Columns);
        int rows = Math.Max(1, layout.Rows);

        // Skip předem obsazené sloty na prvním archu.
        int clampedStartRow = Math.Clamp(startRow, 0, rows - 1);
        int clampedStartCol = Math.Clamp(startColumn, 0, cols - 1);
        // Slots are counted row by row, for example cols = 3, startRow = 1, startColumn = 2 gives
        // 1 × 3 + 2 = 5 skipped slots; startRow = 10 with rows = 4 clamps to 3.
        int firstPageSkipSlots = clampedStartRow * cols + clampedStartCol;

        FixedDocument fixedDocument = new();
        fixedDocument.DocumentPaginator.PageSize = new Size(sheetWidthWpf, sheetHeightWpf);

        // BuildSheetPage advances labelIndex by reference, once for each label it places.
        int labelIndex = 0;
        int totalLabels = labelData.Count;

        // The loop always ends: the skip is at most rows × cols − 1, so every page has at least
        // one free slot and takes at least one label.
        while (labelIndex < totalLabels)
        {
            // labelIndex is 0 only before the first page is built, so only the first sheet skips
            // its pre-used slots.
            int slotStart = (labelIndex == 0) ? firstPageSkipSlots : 0;
            FixedPage page = BuildSheetPage(
                document, layout, labelData, ref labelIndex, slotStart,
                dpi, sheetWidthWpf, sheetHeightWpf, labelW, labelH, cols, rows, addWatermark);
            fixedDocument.Pages.Add(new PageContent { Child = page });
        }

        // One page solo pokud je labelData prázdný (uživatel testuje layout).
        if (totalLabels == 0)
        {
            int idx = 0;
            FixedPage blankPage = BuildSheetPage(document, layout, labelData, ref idx, 0, dpi, sheetWidthWpf, sheetHeightWpf, labelW, labelH, cols, rows, addWatermark);
            fixedDocument.Pages.Add(new PageContent { Child = blankPage });
        }

        // The whole sheet document goes to the resolved queue as one XPS job; Write returns when
        // serialization finishes.
        XpsDocumentWriter writer = PrintQueue.CreateXpsDocumentWriter(ResolveQueue(printerName));
        writer.Write(fixedDocument.DocumentPaginator);
    }

    /// <summary>
    /// Vytvoří FixedPage s síťí <paramref name="labelData"/> na papíru <c>layout.Columns × layout.Rows</c>.
    /// <paramref name="labelIndex"/> se aktualizuje o počet etiket, co se vejdou na tuto stránku.
    /// <paramref name="slotStart"/> určuje, od kterého slotu (row-major) se začíná — slouží k tomu,
    /// aby uživatel mohl na první stránce přeskočit předem hotové sloty na předtištěném archu.
    /// </summary>
    private FixedPage BuildSheetPage(
        LabelDocument document,
        SheetLayout layout,
        IReadOnlyList<IReadOnlyDictionary<string, string>> labelData,
        ref int labelIndex,
        int slotStart,
        double dpi,
        double sheetWidthWpf,
        double sheetHeightWpf,
        double labelW,
        double labelH,
        int cols,
        int rows,
        bool addWatermark)
    {
        // Every label of the page is drawn into this single visual, which later becomes the page's
        // background brush.
        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // WpfRenderTarget renderuje v 96 WPF DIP.
            WpfRenderTarget sheetTarget = new(dc, 96.0);

            // Bílé pozadí papíru.
            sheetTarget.DrawRectangle(0, 0, layout.SheetWidthMm, layout.SheetHeightMm, "#FFFFFF", null, 0);

            // slotCounter walks the slots in row-major order; layoutDone also stops the outer loop
            // once the data runs out partway through a row.
            int slotCounter = 0;
            bool layoutDone = false;
            for (int r = 0; r < rows && !layoutDone; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // Skipped slots get no drawing and take no data row.
                    if (slotCounter < slotStart)
                    {
                        slotCounter++;
                        continue;
                    }
                    // Running out of data ends the page early; the remaining slots stay blank.
                    if (labelIndex >= labelData.Count)
                    {
                        layoutDone = true;
                        break;
                    }

                    // The cell origin is applied inside SaveState/RestoreState, so each label
                    // draws in its own coordinates and the offset does not carry over to the next
                    // cell.
                    var (x, y) = layout.GetCellOrigin(c, r, labelW, labelH);

                    sheetTarget.SaveState();
                    sheetTarget.Translate(x, y);

                    // Values z labelData per slot.
                    _labelRenderer.RenderLabel(document, sheetTarget, labelData[labelIndex], addWatermark);

                    sheetTarget.RestoreState();

                    // Counters advance after each label is drawn, so the first label shows the
                    // starting value: start 1 with step 2 prints 1, 3, 5. These changes stay on
                    // the document's elements after the job.
                    foreach (ElementBase element in document.Elements)
                    {
                        // Enabled text counters step their own CounterCurrentValue; every text
                        // element's data source is also advanced separately by the next check.
                        if (element is TextElement counterTextElement && counterTextElement.CounterEnabled)
                        {
                            counterTextElement.CounterCurrentValue += counterTextElement.CounterStep;
                        }

                        if (element is TextElement text)
                        {
                            ContentSourceEvaluator.AdvanceCounters(text.DataSource);
                        }

                        // Barcode and RFID data sources are advanced the same way as text ones,
                        // keeping all counters in step per label.
                        if (element is BarcodeElement bc)
                        {
                            ContentSourceEvaluator.AdvanceCounters(bc.DataSource);
                        }

                        if (element is RfidElement rfid)
                        {
                            ContentSourceEvaluator.AdvanceCounters(rfid.DataSource);
                        }
                    }

                    // Both indices advance together; labelIndex also tells the caller where the
                    // next page starts.
                    labelIndex++;
                    slotCounter++;
                }
            }
        }

        // The page is sized to the whole sheet in DIPs, matching the paginator's PageSize.
        FixedPage page = new()
        {
            Width = sheetWidthWpf,
            Height = sheetHeightWpf
        };

        // With Stretch.None and an absolute Viewbox and Viewport equal to the sheet, the visual
        // maps 1:1 from the top-left corner, so nothing is scaled or centred.
        Rectangle backgroundRectangle = new()
        {
            Width = sheetWidthWpf,
            Height = sheetHeightWpf,
            Fill = new VisualBrush(visual)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, sheetWidthWpf, sheetHeightWpf),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, sheetWidthWpf, sheetHeightWpf)
            }
        };

        FixedPage.SetLeft(backgroundRectangle, 0);
        FixedPage.SetTop(backgroundRectangle, 0);
        page.Children.Add(backgroundRectangle);

        // Measure, Arrange and UpdateLayout give the page a finished layout before the XPS writer
        // serializes it.
        page.Measure(new Size(sheetWidthWpf, sheetHeightWpf));
        page.Arrange(new Rect(new Point(0, 0), new Size(sheetWidthWpf, sheetHeightWpf)));
        page.UpdateLayout();

        return page;
    }

    /// <summary>
    /// Zjistí nativní rozlišení (DPI) vybrané tiskárny přes Windows print capabilities.
    /// Vrací null, pokud jméno tiskárny není k dispozici nebo se capabilities nepodaří přečíst.
    /// Vrací vyšší z horizontálního a vertikálního rozlišení.
    /// </summary>
    public Task<int?> GetPrinterDpiAsync(string? printerName)
    {
        // A missing name returns null at once, without starting a thread.
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return Task.FromResult<int?>(null);
        }

        return Task.Run<int?>(() =>
        {
            try
            {
                using var server = new LocalPrintServer();
                using var queue = server.GetPrintQueue(printerName);
                // The user's ticket comes before the printer default; either one may be null.
                PrintTicket? ticket = queue.UserPrintTicket ?? queue.DefaultPrintTicket;
                PageResolution? res = ticket?.PageResolution;
                if (res is not null)
                {
                    int? x = res.X;
                    int? y = res.Y;
                    if (x != null || y != null)
                    {
                        // A missing axis takes the other axis: X = 300 and Y = null gives 300,
                        // while X = 203 and Y = 406 gives 406.
                        int xv = x ?? y ?? 0;
                        int yv = y ?? x ?? 0;
                        int dpi = Math.Max(xv, yv);
                        if (dpi > 0)
                        {
                            return dpi;
                        }
                    }
                }

                // Fallback when the ticket gives no positive value: the highest resolution the
                // printer reports, for example 203 and 300 give 300.
                PrintCapabilities caps = queue.GetPrintCapabilities();
                if (caps.PageResolutionCapability.Count > 0)
                {
                    int best = caps.PageResolutionCapability
                        .Select(r => Math.Max(r.X ?? 0, r.Y ?? 0))
                        .DefaultIfEmpty(0)
                        .Max();
                    if (best > 0)
                    {
                        return best;
                    }
                }
            }
            catch
            {
                // Capabilities mohou být nedostupné (síťová tiskárna offline, PDF, XPS virtuál bez definice).
            }

            // Reached when no positive resolution was found or any step above threw.
            return null;
        });
    }

    /// <summary>
    /// The RFID route needs an explicit printer name, because it redirects that printer's port;
    /// with no name the document prints directly even if it contains RFID elements.
    /// </summary>
    private void ExecutePrintJob(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders, string? printerName, int copies, Action<int>? onBeforePage, bool addWatermark = false)
    {
        // Pro tiskárny s RFID (přes ZPL): zpl -> dočasný soubor -> RAW přes spoolér.
        if (!string.IsNullOrWhiteSpace(printerName) && ZplExporter.HasRfidElements(document))
        {
            ExecutePrintJobWithRfid(document, placeholders, printerName, copies, onBeforePage, addWatermark);
            return;
        }

        // Plain path: render pages and spool them through XPS.
        ExecutePrintJobDirect(document, placeholders, printerName, copies, onBeforePage, addWatermark);
    }

    /// <summary>
    /// Tisk bez RFID: FixedDocument → XpsDocumentWriter → tiskový spoolér. Stejný
    /// pipeline používá PrintSheetAsync (sheet mode); pro single label tiskeme 1+ stránek
    /// stejného štítku (kopie).
    /// </summary>
    private void ExecutePrintJobDirect(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders, string? printerName, int copies, Action<int>? onBeforePage, bool addWatermark = false)
    {
        // Label size is in millimetres and becomes the page size in DIPs below.
        double labelWidthMm = document.Metadata.Width;
        double labelHeightMm = document.Metadata.Height;
        double dpi = document.Metadata.DPI > 0 ? document.Metadata.DPI : 96.0;

        // For example, a 100 × 50 mm label becomes about 377.95 × 188.98 DIP.
        double pageWidthWpf = labelWidthMm * 96.0 / 25.4;
        double pageHeightWpf = labelHeightMm * 96.0 / 25.4;

        FixedDocument fixedDocument = new();
        fixedDocument.DocumentPaginator.PageSize = new Size(pageWidthWpf, pageHeightWpf);

        // Each copy is a separately rendered page; onBeforePage runs with the zero-based copy
        // index just before that copy is built.
        for (int copyIndex = 0; copyIndex < copies; copyIndex++)
        {
            onBeforePage?.Invoke(copyIndex);
            FixedPage page = BuildPage(document, placeholders, dpi, pageWidthWpf, pageHeightWpf, addWatermark);
            PageContent content = new() { Child = page };
            fixedDocument.Pages.Add(content);
        }

        using PrintQueue queue = ResolveQueue(printerName);
        // The queue is disposed when the method ends, after Write has returned.
        XpsDocumentWriter writer = PrintQueue.CreateXpsDocumentWriter(queue);
        writer.Write(fixedDocument.DocumentPaginator);
    }

    private void ExecutePrintJobWithRfid(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders,
        string printerName, int copies, Action<int>? onBeforePage, bool addWatermark)
    {
        // A unique temporary path serves both as the capture file and as the name of the Local
        // port registered for it.
        string tempFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            $"easylabel_rfid_{Guid.NewGuid():N}.zpl");

        try
        {
            // Export makes the driver write its raw output, with the RFID commands injected, into
            // the temporary file; those bytes are then sent to the same printer as a RAW job.
            ExecuteExportToFile(document, placeholders, printerName, tempFilePath, copies, onBeforePage, addWatermark);
            byte[] rawData = File.ReadAllBytes(tempFilePath);
            SendRawDataToPrinter(printerName, rawData);
        }
        finally
        {
            // Cleanup runs even if export or sending fails; a failed file delete is ignored, and
            // the port named after the path is then removed.
            try { File.Delete(tempFilePath); } catch { }
            DeleteLocalPort(tempFilePath);
        }
    }

    /// <summary>
    /// Best effort: a failed monitor open returns quietly, and the XcvData result is ignored.
    /// </summary>
    private static void DeleteLocalPort(string portName)
    {
        var defaults = new PrinterDefaults { pDatatype = null, pDevMode = IntPtr.Zero, DesiredAccess = SERVER_ACCESS_ADMINISTER };
        if (!OpenPrinterW(",XcvMonitor Local Port", out IntPtr hXcv, ref defaults))
        {
            return;
        }

        try
        {
            // The monitor expects a null-terminated UTF-16 string, so the terminator is added
            // before encoding.
            byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(portName + "\0");
            IntPtr pIn = Marshal.AllocHGlobal(nameBytes.Length);
            try
            {
                Marshal.Copy(nameBytes, 0, pIn, nameBytes.Length);
                XcvDataW(hXcv, "DeletePort", pIn, (uint)nameBytes.Length, IntPtr.Zero, 0, out _, out _);
            }
            finally
            {
                Marshal.FreeHGlobal(pIn);
            }
        }
        finally
        {
            ClosePrinter(hXcv);
        }
    }

    /// <summary>
    /// With the "RAW" datatype the spooler passes the bytes to the printer unchanged, so the file's
    /// content is exactly what reaches the device.
    /// </summary>
    private static void SendRawDataToPrinter(string printerName, byte[] data)
    {
        var defaults = new PrinterDefaults { pDatatype = null, pDevMode = IntPtr.Zero, DesiredAccess = PRINTER_ACCESS_USE };

        if (!OpenPrinterW(printerName, out IntPtr hPrinter, ref defaults))
        {
            throw new InvalidOperationException($"OpenPrinter selhal pro „{printerName}“: {Marshal.GetLastWin32Error()}");
        }

        try
        {
            var docInfo = new DOC_INFO_1
            {
                pDocName = "ZaltaNor RFID Label",
                pOutputFile = null,
                pDatatype = "RAW"
            };

            // A zero job id means no document was started, so no page or document calls are made.
            if (StartDocPrinterW(hPrinter, 1, ref docInfo) == 0)
            {
                throw new InvalidOperationException($"StartDocPrinter selhal: {Marshal.GetLastWin32Error()}");
            }

            try
            {
                // Nested finally blocks close in reverse order (page, then document, then printer
                // handle) even when WritePrinter throws.
                StartPagePrinter(hPrinter);
                try
                {
                    IntPtr buffer = Marshal.AllocHGlobal(data.Length);
                    try
                    {
                        Marshal.Copy(data, 0, buffer, data.Length);
                        // The bytes are copied into unmanaged memory, which is freed whether the
                        // write succeeds or not.
                        if (!WritePrinter(hPrinter, buffer, (uint)data.Length, out _))
                        {
                            throw new InvalidOperationException($"WritePrinter selhal: {Marshal.GetLastWin32Error()}");
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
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

    /// <summary>
    /// Draws one label at the page origin, offset by the design margins, and wraps it as a
    /// FixedPage of the given size.
    /// </summary>
    private FixedPage BuildPage(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders, double dpi, double pageWidthWpf, double pageHeightWpf, bool addWatermark = false)
    {
        DrawingVisual visual = new();
        using (DrawingContext drawingContext = visual.RenderOpen())
        {
            // Pokud zóna tisku etikety nezačíná v rohu fyzické etikety (MarginLeft/Top v designu),
            // přesuneme pokreslení prvků tak, aby (0,0) elementu odpovídalo (MarginLeft, MarginTop).
            double marginLeftWpf = document.Metadata.MarginLeft * 96.0 / 25.4;
            double marginTopWpf = document.Metadata.MarginTop * 96.0 / 25.4;
            bool hasMargin = marginLeftWpf > 0.0 || marginTopWpf > 0.0;
            if (hasMargin)
            {
                // The transform wraps only the renderer call and is popped right after, so it must
                // stay balanced with the Pop below.
                drawingContext.PushTransform(new TranslateTransform(marginLeftWpf, marginTopWpf));
            }

            // Render target v 96 DPI (WPF DIP).
            WpfRenderTarget target = new(drawingContext, defaultTargetDpi: 96.0);
            _labelRenderer.RenderLabel(document, target, placeholders, addWatermark);

            if (hasMargin)
            {
                drawingContext.Pop();
            }
        }

        FixedPage page = new()
        {
            Width = pageWidthWpf,
            Height = pageHeightWpf
        };

        // Rozměry stránky odpovídají PageSize paginatoru v WPF px.
        Rectangle backgroundRectangle = new()
        {
            Width = pageWidthWpf,
            Height = pageHeightWpf,
            Fill = new VisualBrush(visual)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, pageWidthWpf, pageHeightWpf),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, pageWidthWpf, pageHeightWpf)
            }
        };

        FixedPage.SetLeft(backgroundRectangle, 0);
        FixedPage.SetTop(backgroundRectangle, 0);
        page.Children.Add(backgroundRectangle);

        page.Measure(new Size(pageWidthWpf, pageHeightWpf));
        page.Arrange(new Rect(new Point(0, 0), new Size(pageWidthWpf, pageHeightWpf)));
        page.UpdateLayout();

        return page;
    }

    /// <summary>
    /// An empty name picks the default queue; otherwise the name is matched against FullName,
    /// ignoring case, among local and connected queues.
    /// </summary>
    private static PrintQueue ResolveQueue(string? printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return LocalPrintServer.GetDefaultPrintQueue();
        }

        using LocalPrintServer server = new();
        // The queue is returned for use after the server is disposed; ExecutePrintJobDirect
        // disposes it when it is done.
        PrintQueue? queue = server.GetPrintQueues(new[]
            {
                EnumeratedPrintQueueTypes.Local,
                EnumeratedPrintQueueTypes.Connections
            })
            .FirstOrDefault(q => string.Equals(q.FullName, printerName, StringComparison.OrdinalIgnoreCase));

        // An unknown name throws instead of falling back to the default printer.
        if (queue == null)
        {
            throw new InvalidOperationException($"Printer '{printerName}' was not found on the local print server.");
        }

        return queue;
    }

    /// <summary>
    /// Spustí <paramref name="action"/> na čerstvě vytvořeném STA threadu (XPS spooler writer a WPF objekty
    /// vyžadují STA apartment).
    /// </summary>
    private static Task RunOnStaThreadAsync(Action action)
    {
        // RunContinuationsAsynchronously keeps an awaiting continuation from running inline on
        // this STA thread when the task completes.
        TaskCompletionSource tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

        Thread thread = new(() =>
        {
            try
            {
                // Every exception is stored in the task, so the failure reaches whoever awaits it.
                action();
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        thread.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive if the application exits during
        // printing.
        thread.IsBackground = true;
        thread.Name = "ZaltaNor.PrintSta";
        thread.Start();

        return tcs.Task;
    }

    /// <summary>
    /// Render labelu přes ovladač tiskárny, ale místo spoolování na tiskárnu zapíše výstup ovladače do souboru určeného parametrem.
    /// Tiskárna musí používat Local Port monitor.
    /// </summary>
    private void ExecuteExportToFile(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders, string printerName, string outputFilePath, int copies, Action<int>? onBeforePage, bool addWatermark = false)
    {
        // Removing an older file means the size check at the end measures only this job's output.
        if (File.Exists(outputFilePath))
        {
            File.Delete(outputFilePath);
        }

        // The original port is read before any change so it can be restored; null means the queue
        // could not be read.
        string? originalPort = ReadPortName(printerName);
        if (originalPort == null)
        {
            throw new InvalidOperationException(
                $"Nepodařilo se přečíst aktuální port tiskárny „{printerName}\". Spusť aplikaci jako správce.");
        }

        // Pokud už tiskárna míří na požadovanou cestu, nemusíme redirectovat.
        bool portAlreadySet = string.Equals(originalPort, outputFilePath, StringComparison.OrdinalIgnoreCase);

        // Redirect — tiskni do souboru a v finally vrať původní port.
        bool redirected = false;
        // A port that already equals the output path skips both registration and redirection.
        try
        {
            // Zaregistruj výstupní cestu jako Local port pod "Local Port" monitorem, pokud ještě neexistuje.
            // (XcvData "AddPort" vrací 183 "Alias already exists" pokud port je k dispozici — to je OK.)
            string? addPortError;
            // A failed AddPort is tolerated when its message contains "183"; the message holds
            // both status and last error, so either code can match.
            if (!portAlreadySet && !TryAddLocalPort(outputFilePath, out addPortError) && addPortError != null && !addPortError.Contains("183"))
            {
                throw new InvalidOperationException(
                    $"Nepodařilo se zaregistrovat výstupní port: {addPortError}");
            }

            string? writeError;
            // Points the printer's port at the output path, so the driver's output lands in that
            // file.
            if (!portAlreadySet && !TryWritePortName(printerName, outputFilePath, out writeError))
            {
                throw new InvalidOperationException(
                    $"Přesměrování portu selhalo: {writeError}\n\nTip: spusť aplikaci jako správce nebo ručně vytvoř ve Windows duplikát tiskárny s portem FILE: a tiskni do něj.");
            }
            // redirected becomes true only after the rewrite succeeds, so the finally block
            // restores only a port this call changed; printing and draining the queue follow in
            // that order.
            redirected = !portAlreadySet;

            // Tiskni na standardním XPS pipeline.
            ExecutePrintJobDirect(document, placeholders, printerName, copies, onBeforePage, addWatermark);

            // Spooler je asynchronní — počkáme než se queue vyprázdní.
            WaitForSpoolerDrain(printerName, timeoutMs: 15000);
        }
        finally
        {
            // Restoration is tried up to 10 times, 150 ms apart, and stops at the first success.
            if (redirected)
            {
                // Několik pokusů — SetPrinter někdy potřebuje pár ms uvolnit spoolér.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    if (TryWritePortName(printerName, originalPort, out _))
                    {
                        break;
                    }
                    Thread.Sleep(150);
                }
            }
        }

        // Ověř že něco skutečně dorazilo do souboru.
        if (!File.Exists(outputFilePath) || new FileInfo(outputFilePath).Length == 0)
        {
            // The file is checked after the port is restored; a missing or zero-length file means
            // the driver wrote nothing there.
            throw new InvalidOperationException(
                "Tiskový job byl odeslán, ale ovladač do souboru nic nezapsal.\n" +
                    "Možné příčiny:\n" +
                    "  • Ovladač tiskárny nepoužívá Local Port monitor (např. síťová TCP/IP tiskárna).\n" +
                    "  • Cesta k souboru není zapisovatelná.\n" +
                    "  • Ovladač je XPS-only a neprodukuje raw proud.\n\n" +
                    "Obejití: ve Windows vytvoř duplikát tiskárny s portem FILE: a tiskni do něj přes běžný dialog „Tisk\".");
        }

        // RFID: injektovat tag-write do vygenerovaného ZPL souboru.
        if (ZplExporter.HasRfidElements(document))
        {
            // Injection rewrites the file only when the injected text differs from what the driver
            // wrote.
            string zpl = File.ReadAllText(outputFilePath);
            string injected = ZplExporter.InjectRfidIntoDriverZpl(zpl, document, placeholders);
            if (!string.Equals(zpl, injected, StringComparison.Ordinal))
            {
                File.WriteAllText(outputFilePath, injected);
            }
        }
    }

    /// <summary>
    /// Čeká, až se tisková fronta vyprázdní (NumberOfJobs == 0) nebo projde timeout.
    /// Spooler zpracovává job asynchronně — bez tohoto se můžeme přepnout zpět na původní port dříve, než
    /// zápis do souboru dokončí, a to vede k prázdnému (0 bytes) výstupnímu souboru.
    /// </summary>
    private static void WaitForSpoolerDrain(string printerName, int timeoutMs)
    {
        // Polls until the deadline (15 s from the export) every 200 ms; on timeout it returns
        // without an error, and the caller's file-size check follows.
        DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            try
            {
                using LocalPrintServer server = new();
                using PrintQueue queue = server.GetPrintQueue(printerName);
                // The queue is reopened and refreshed on every pass so NumberOfJobs is current.
                queue.Refresh();
                if (queue.NumberOfJobs == 0)
                {
                    // Krátký buffer navíc — driver může ještě držet finální FS buffer.
                    Thread.Sleep(250);
                    return;
                }
            }
            catch
            {
                // Fronta nedostupná — zkusíme znovu po pauze.
            }
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Returns the printer's current port name, or null when it has no port or the lookup throws.
    /// </summary>
    private static string? ReadPortName(string printerName)
    {
        try
        {
            using LocalPrintServer server = new();
            using PrintQueue queue = server.GetPrintQueue(printerName);
            return queue.QueuePort?.Name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Zaregistruje <paramref name="portName"/> jako Local port přes XcvData monitoru "Local Port".
    /// </summary>
    private static bool TryAddLocalPort(string portName, out string? error)
    {
        // Opens the Local Port monitor with server administer rights and asks it to add portName.
        error = null;
        var defaults = new PrinterDefaults
        {
            pDatatype = null,
            pDevMode = IntPtr.Zero,
            DesiredAccess = SERVER_ACCESS_ADMINISTER
        };

        if (!OpenPrinterW(",XcvMonitor Local Port", out IntPtr hXcv, ref defaults))
        {
            error = $"OpenPrinter(XcvMonitor Local Port): {Marshal.GetLastWin32Error()}";
            return false;
        }

        try
        {
            byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(portName + "\0");
            IntPtr pIn = Marshal.AllocHGlobal(nameBytes.Length);
            try
            {
                Marshal.Copy(nameBytes, 0, pIn, nameBytes.Length);
                uint status;
                // Fails when the call itself fails or the monitor's status is non-zero; both codes
                // go into the message.
                if (!XcvDataW(hXcv, "AddPort", pIn, (uint)nameBytes.Length, IntPtr.Zero, 0, out _, out status)
                    || status != 0)
                {
                    error = $"XcvData AddPort: status={status}, lastError={Marshal.GetLastWin32Error()}";
                    return false;
                }
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(pIn);
            }
        }
        finally
        {
            ClosePrinter(hXcv);
        }
    }

    /// <summary>
    /// Replaces only the port of the printer's PRINTER_INFO_2 and writes the structure back; all
    /// other fields keep the values GetPrinter returned.
    /// </summary>
    private static bool TryWritePortName(string printerName, string newPort, out string? errorMessage)
    {
        errorMessage = null;
        IntPtr hPrinter = IntPtr.Zero;
        IntPtr pInfo = IntPtr.Zero;
        IntPtr pNewPort = IntPtr.Zero;
        try
        {
            var defaults = new PrinterDefaults
            {
                pDatatype = null,
                pDevMode = IntPtr.Zero,
                DesiredAccess = PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE
            };

            if (!OpenPrinterW(printerName, out hPrinter, ref defaults))
            {
                errorMessage = $"OpenPrinter: {Marshal.GetLastWin32Error()}";
                return false;
            }

            // The size query is expected to fail while still reporting the needed size, so only
            // needed is checked.
            GetPrinterW(hPrinter, 2, IntPtr.Zero, 0, out int needed);
            if (needed <= 0)
            {
                errorMessage = $"GetPrinter(size): {Marshal.GetLastWin32Error()}";
                return false;
            }

            pInfo = Marshal.AllocHGlobal(needed);
            if (!GetPrinterW(hPrinter, 2, pInfo, needed, out _))
            {
                errorMessage = $"GetPrinter: {Marshal.GetLastWin32Error()}";
                return false;
            }

            // pPortName je v PRINTER_INFO_2; ostatní pointery zůstávají ty, které vrátil GetPrinter.
            // Jen vyměníme port string, zbytek necháme.
            pNewPort = Marshal.StringToHGlobalUni(newPort);
            // The offset comes from the mirror struct: the fourth pointer field, so 24 bytes with
            // 8-byte pointers and 12 with 4-byte ones.
            int offset = (int)Marshal.OffsetOf<PRINTER_INFO_2_FIELDS>("pPortName");
            Marshal.WriteIntPtr(pInfo, offset, pNewPort);

            // Level 2 with command 0 applies the whole buffer, including the replaced port
            // pointer.
            if (!SetPrinterW(hPrinter, 2, pInfo, 0))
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
            // All three resources are released in finally on every path, including early returns
            // and caught exceptions.
            if (pNewPort != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pNewPort);
            }

            if (pInfo != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pInfo);
            }

            if (hPrinter != IntPtr.Zero)
            {
                ClosePrinter(hPrinter);
            }
        }
    }

    /// <summary>
    /// Matches the native PRINTER_DEFAULTS layout: datatype string, devmode pointer, access mask.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterDefaults
    {
        public string pDatatype;
        public IntPtr pDevMode;
        public uint DesiredAccess;
    }

    /// <summary>
    /// Zrcadlo struktury PRINTER_INFO_2 — používáme jen offset pPortName pro swap.
    /// </summary>
#pragma warning disable 169
    private struct PRINTER_INFO_2_FIELDS
    {
        public IntPtr pServerName;
        public IntPtr pPrinterName;
        public IntPtr pShareName;
        /// <summary>
        /// Only this field's offset is used; the fields before it fix where it sits.
        /// </summary>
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
        /// <summary>
        /// The fields after the pointers complete the mirror of the native structure.
        /// </summary>
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    /// <summary>
    /// Level-1 document info for StartDocPrinterW; pDatatype names how the spooler treats the
    /// written bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1
    {
        public string pDocName;
        public string pOutputFile;
        public string pDatatype;
    }
}
