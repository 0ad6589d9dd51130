/*
 * Joins the print station's services over one temp folder: a renderer on in-memory image assets,
 * the .lpx file service, a label output policy built from a licence file and a trial started at
 * construction, and a print service that records calls instead of printing. Tests save labels and
 * a CSV into Folder and read back what the printer captured.
 */
using ZaltaNor.Core.FileFormat;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Licensing;
using ZaltaNor.Printing.Windows;
using ZaltaNor.PrintStation.Services;
using ZaltaNor.Tests.TestSupport;

namespace ZaltaNor.Tests.PrintStation;

/// <summary>
/// The station's services joined as App joins them, with a printer queue that records what reaches it
/// (the Windows spooler doesn't run here).
/// </summary>
internal sealed class StationFixture
{
    /// <summary>
    /// Holds this fixture's labels, data.csv and licence file.
    /// </summary>
    public string Folder { get; } = TestEnvironment.NewTempFolder("station");
    public InMemoryImageAssetProvider Assets { get; } = new();
    public LpxFileService Lpx { get; } = new();
    public ILabelRenderer Renderer { get; }
    /// <summary>
    /// Only P1 and P2 count as installed, which lets tests name a missing printer.
    /// </summary>
    public RecordingPrintService Printer { get; } = new("P1", "P2");
    public LabelOutputPolicy Policy { get; }

    public StationFixture()
    {
        Renderer = new LabelRenderer(ElementRenderers.CreateProvider(Assets));
        var license = new LicenseService(Path.Combine(Folder, "activation.lic"));
        var trial = new TrialLicenseService(license);
        // The trial is started here so the policy sees an open trial from the first call.
        trial.EnsureTrialStarted();
        Policy = new LabelOutputPolicy(license, trial);
    }

    /// <summary>
    /// Builds a 60 × 40 mm label with one text element showing the Name column, applies edit before
    /// saving and returns the full path; saving the same name again overwrites it.
    /// </summary>
    public async Task<string> SaveLabelAsync(string fileName, Action<LabelDocument>? edit = null)
    {
        var doc = new LabelDocument
        {
            Metadata = { Name = "Box label", Width = 60, Height = 40 },
            Elements = { new TextElement { Name = "T", Content = "{{Name}}", Width = 50, Height = 10 } },
        };
        edit?.Invoke(doc);
        string path = Path.Combine(Folder, fileName);
        await Lpx.SaveAsync(doc, path);
        return path;
    }

    public string WriteCsv(params string[] lines)
    {
        // The file name is fixed, so each call replaces the previous data.
        string path = Path.Combine(Folder, "data.csv");
        File.WriteAllLines(path, lines);
        return path;
    }
}

/// <summary>
/// Captures each print as placeholders, printer name and copies; calls it doesn't model throw
/// NotSupportedException so a test that reaches them fails.
/// </summary>
internal sealed class RecordingPrintService(params string[] printers) : IPrintService
{
    public List<(IReadOnlyDictionary<string, string> Values, string? Printer, int Copies)> Labels { get; } = [];

    public Task PrintAsync(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders = null,
        string? printerName = null, int copies = 1, Action<int>? onBeforePage = null,
        bool addWatermark = false, int copiesPerPage = 1)
    {
        Labels.Add((placeholders ?? new Dictionary<string, string>(), printerName, copies));
        return Task.CompletedTask;
    }

    public Task PrintBatchAsync(LabelDocument document, IReadOnlyList<IReadOnlyDictionary<string, string>> perLabelPlaceholders,
        string? printerName = null, Action<int>? onBeforeLabel = null, bool addWatermark = false, int copiesPerPage = 1)
    {
        // A batch is stored as one entry per label, each with one copy.
        foreach (var values in perLabelPlaceholders) Labels.Add((values, printerName, 1));
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<string>> GetAvailablePrintersAsync() => Task.FromResult<IReadOnlyList<string>>(printers);

    public Task PrintSheetAsync(LabelDocument document, SheetLayout layout, IReadOnlyList<IReadOnlyDictionary<string, string>> labelData,
        string? printerName = null, bool addWatermark = false, int startColumn = 0, int startRow = 0) => throw new NotSupportedException();

    public Task<int?> GetPrinterDpiAsync(string? printerName) => throw new NotSupportedException();

    public Task ExportDriverDataAsync(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders, string printerName,
        string outputFilePath, int copies = 1, Action<int>? onBeforePage = null, bool addWatermark = false) => throw new NotSupportedException();

    public Task ExportDriverBatchAsync(LabelDocument document, IReadOnlyList<IReadOnlyDictionary<string, string>> perLabelPlaceholders,
        string printerName, string outputFilePath, Action<int>? onBeforeLabel = null, bool addWatermark = false) => throw new NotSupportedException();
}
