/*
 * Writes a label document to a PDF file with one page per placeholder set, drawing each page
 * through the injected label renderer. Both public methods pass the PdfExport license gate before
 * RenderPdf opens the output file. RenderPdf sizes every page from the document's millimetre width
 * and height converted to points and shifts drawing by the left and top margins. The work runs
 * synchronously, and the returned tasks are already completed.
 */
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Licensing;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Licensing.Models;
using SkiaSharp;

namespace ZaltaNor.Engine.Printing;

public sealed class SkiaPdfExportService : IPdfExportService
{
    private readonly ILabelRenderer _labelRenderer;

    public SkiaPdfExportService(ILabelRenderer labelRenderer)
    {
        _labelRenderer = labelRenderer ?? throw new ArgumentNullException(nameof(labelRenderer));
    }

    public Task ExportAsync(
        LabelDocument document,
        string outputPath,
        IReadOnlyDictionary<string, string>? placeholders = null,
        bool addWatermark = false)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        EngineLicense.Require(Feature.PdfExport);

        // A single export is a one-page list; null placeholders become an empty map so the page
        // still renders.
        RenderPdf(document, outputPath, [placeholders ?? new Dictionary<string, string>()], addWatermark);
        return Task.CompletedTask;
    }

    public Task ExportBatchAsync(
        LabelDocument document,
        string outputPath,
        IEnumerable<IReadOnlyDictionary<string, string>> dataRows)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        EngineLicense.Require(Feature.PdfExport);

        var rows = dataRows?.ToList() ?? [];
        // A null or empty row set still yields one page with no placeholder values.
        if (rows.Count == 0)
        {
            rows.Add(new Dictionary<string, string>());
        }

        // The watermark flag is left at its default, so batch pages are never watermarked.
        RenderPdf(document, outputPath, rows);
        return Task.CompletedTask;
    }

    private void RenderPdf(LabelDocument document, string outputPath, IReadOnlyList<IReadOnlyDictionary<string, string>> pages, bool addWatermark = false)
    {
        var widthPt = MmToPoints(document.Metadata.Width);
        var heightPt = MmToPoints(document.Metadata.Height);

        using var stream = new SKFileWStream(outputPath);
        using var pdf = SKDocument.CreatePdf(stream);

        var marginLeftPt = MmToPoints(document.Metadata.MarginLeft);
        var marginTopPt = MmToPoints(document.Metadata.MarginTop);

        foreach (var placeholders in pages)
        {
            var canvas = pdf.BeginPage(widthPt, heightPt);
            if (marginLeftPt > 0 || marginTopPt > 0)
            {
                canvas.Translate(marginLeftPt, marginTopPt);
            }

            // 72 units per inch matches PDF points, the unit used for page sizes.
            var target = new SkiaRenderTarget(canvas, 72d);

            _labelRenderer.RenderLabel(document, target, placeholders, addWatermark);
            pdf.EndPage();
        }

        pdf.Close();
    }

    /// <summary>
    /// 72 points per inch over 25.4 mm per inch, so 50 mm gives about 141.7 points.
    /// </summary>
    private static float MmToPoints(double mm) => (float)(mm * 72 / 25.4);
}
