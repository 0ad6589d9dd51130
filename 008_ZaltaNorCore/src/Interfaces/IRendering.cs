using ZaltaNor.Core.Models;

namespace ZaltaNor.Core.Interfaces;

/// <summary>Draws a whole label onto a render target.</summary>
public interface ILabelRenderer
{
    /// <param name="placeholders">Values for {{placeholders}} and data fields; null for none.</param>
    /// <param name="addWatermark">Draws the trial watermark over the label.</param>
    /// <param name="applyPrintRotation">Turns the label by its print rotation onto the page; false
    /// where the caller has placed it already (a sheet cell).</param>
    void RenderLabel(LabelDocument document, IRenderTarget target,
        IReadOnlyDictionary<string, string>? placeholders,
        bool addWatermark = false, bool applyPrintRotation = false);
}

/// <summary>Draws one kind of element.</summary>
public interface IElementRenderer<in T> where T : ElementBase
{
    void Render(T element, IRenderTarget target, IReadOnlyDictionary<string, string> placeholders);
}

/// <summary>Prints labels to printers.</summary>
public interface IPrintService
{
    Task PrintAsync(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders = null,
        string? printerName = null, int copies = 1, Action<int>? onBeforePage = null,
        bool addWatermark = false, int copiesPerPage = 1);

    Task PrintBatchAsync(LabelDocument document, IReadOnlyList<IReadOnlyDictionary<string, string>> perLabelPlaceholders,
        string? printerName = null, Action<int>? onBeforeLabel = null,
        bool addWatermark = false, int copiesPerPage = 1);

    Task PrintSheetAsync(LabelDocument document, SheetLayout layout,
        IReadOnlyList<IReadOnlyDictionary<string, string>> labelData,
        string? printerName = null, bool addWatermark = false,
        int startColumn = 0, int startRow = 0);

    Task<IReadOnlyList<string>> GetAvailablePrintersAsync();

    /// <summary>The driver's resolution, or null when it can't be read.</summary>
    Task<int?> GetPrinterDpiAsync(string? printerName);

    /// <summary>Writes the data the printer's driver would receive to a file instead.</summary>
    Task ExportDriverDataAsync(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders,
        string printerName, string outputFilePath, int copies = 1, Action<int>? onBeforePage = null,
        bool addWatermark = false);

    Task ExportDriverBatchAsync(LabelDocument document, IReadOnlyList<IReadOnlyDictionary<string, string>> perLabelPlaceholders,
        string printerName, string outputFilePath, Action<int>? onBeforeLabel = null,
        bool addWatermark = false);
}

/// <summary>Exports labels as PDF.</summary>
public interface IPdfExportService
{
    Task ExportAsync(LabelDocument document, string outputPath,
        IReadOnlyDictionary<string, string>? placeholders = null, bool addWatermark = false);

    /// <summary>One page per data row.</summary>
    Task ExportBatchAsync(LabelDocument document, string outputPath,
        IEnumerable<IReadOnlyDictionary<string, string>> dataRows);
}
