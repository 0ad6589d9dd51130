/*
 * Collects the settings for a new label (name, size, DPI, printer, units, border) and, optionally,
 * a sheet grid from which the label size is derived. `LoadPrintersAsync` fills the printer list
 * and may pick the first entry; any printer selection starts an async DPI query. While sheet
 * layout is on, each change to sheet size, grid, gaps or margins recomputes `WidthMm` and
 * `HeightMm`. `BuildMetadata` and `BuildSheetLayout` turn the current state into the objects the
 * caller stores.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>
/// ViewModel for the New Label dialog: printer and DPI selection.
/// </summary>
public sealed partial class NewLabelDialogViewModel : ObservableObject
{
    /// <summary>
    /// Stays null when the parameterless constructor is used; printer loading and DPI detection
    /// then return without doing anything.
    /// </summary>
    private readonly IPrintService? _printService;

    /// <summary>
    /// Displayed printer names (first = default).
    /// </summary>
    public ObservableCollection<string> AvailablePrinters { get; } = new();

    /// <summary>
    /// Selected printer from the list.
    /// </summary>
    [ObservableProperty]
    private string? _selectedPrinter;

    [ObservableProperty]
    private bool _useSheetLayout;

    [ObservableProperty]
    private string _sheetPreset = "A4";

    [ObservableProperty]
    private double _sheetWidthMm = 210;

    [ObservableProperty]
    private double _sheetHeightMm = 297;

    [ObservableProperty]
    private int _sheetColumns = 3;

    [ObservableProperty]
    private int _sheetRows = 8;

    [ObservableProperty]
    private double _sheetGapH;

    [ObservableProperty]
    private double _sheetGapV;

    [ObservableProperty]
    private double _sheetMarginL = 5;

    [ObservableProperty]
    private double _sheetMarginT = 5;

    /// <summary>
    /// Count of labels per sheet.
    /// </summary>
    public int LabelsPerSheet => Math.Max(1, SheetColumns) * Math.Max(1, SheetRows);

    /// <summary>
    /// Only "A4" and "Letter" change the dimensions; any other value, such as "Vlastní", keeps the
    /// current width and height. Setting them fires the width and height change hooks, so the label
    /// size is recomputed when sheet layout is on.
    /// </summary>
    private void ApplySheetPreset(string preset)
    {
        switch (preset)
        {
            case "A4":
                SheetWidthMm = 210;
                SheetHeightMm = 297;
                break;
            case "Letter":
                SheetWidthMm = 216;
                SheetHeightMm = 279;
                break;
            default:
                break;
        }
    }

    private void RecalcLabelFromSheet()
    {
        if (!UseSheetLayout)
            return;
        // Counts below 1 are treated as 1, which avoids dividing by zero or a negative count;
        // `LabelsPerSheet` and `BuildSheetLayout` clamp the same way.
        var cols = Math.Max(1, SheetColumns);
        var rows = Math.Max(1, SheetRows);
        // The left margin is subtracted twice, standing in for the right margin too; likewise the
        // top margin below. With the defaults: (210 − 10 − 2·0) / 3 = 66.67, rounded to 66.7 mm,
        // and (297 − 10 − 7·0) / 8 = 35.875, rounded to 35.9 mm.
        var w = (SheetWidthMm - 2 * SheetMarginL - (cols - 1) * SheetGapH) / cols;
        var h = (SheetHeightMm - 2 * SheetMarginT - (rows - 1) * SheetGapV) / rows;
        // If margins and gaps use up the whole sheet, the result is zero or negative and the
        // previous label size is kept.
        if (w > 0) WidthMm = Math.Round(w, 1);
        if (h > 0) HeightMm = Math.Round(h, 1);
        // `LabelsPerSheet` is a computed property without its own change notification, so it is
        // raised here after the grid changes.
        OnPropertyChanged(nameof(LabelsPerSheet));
    }

    /// <summary>
    /// Switching sheet layout off keeps the last computed label size.
    /// </summary>
    partial void OnUseSheetLayoutChanged(bool value)
    {
        if (value)
            RecalcLabelFromSheet();
    }

    partial void OnSheetPresetChanged(string value) => ApplySheetPreset(value);

    partial void OnSheetWidthMmChanged(double value) => RecalcLabelFromSheet();

    partial void OnSheetHeightMmChanged(double value) => RecalcLabelFromSheet();

    partial void OnSheetColumnsChanged(int value) => RecalcLabelFromSheet();

    partial void OnSheetRowsChanged(int value) => RecalcLabelFromSheet();

    partial void OnSheetGapHChanged(double value) => RecalcLabelFromSheet();

    partial void OnSheetGapVChanged(double value) => RecalcLabelFromSheet();

    partial void OnSheetMarginLChanged(double value) => RecalcLabelFromSheet();

    partial void OnSheetMarginTChanged(double value) => RecalcLabelFromSheet();

    /// <summary>
    /// Label name.
    /// </summary>
    [ObservableProperty]
    private string _name = "Nová etiketa";

    /// <summary>
    /// Width in millimeters.
    /// </summary>
    [ObservableProperty]
    private double _widthMm = 100;

    /// <summary>
    /// Height in millimeters.
    /// </summary>
    [ObservableProperty]
    private double _heightMm = 50;

    /// <summary>
    /// DPI – typically related to the selected printer.
    /// </summary>
    [ObservableProperty]
    private int _detectedDpi = 203;

    /// <summary>
    /// These display strings are also the values matched in `BuildMetadata`; anything other than
    /// the inches string maps to millimeters.
    /// </summary>
    public const string UnitSystemMillimeters = "Milimetry";
    public const string UnitSystemInches = "Palce";

    /// <summary>
    /// Currently selected unit system for UI display.
    /// </summary>
    [ObservableProperty]
    private string _selectedUnitSystem = UnitSystemMillimeters;

    public static IReadOnlyList<string> UnitSystemOptions { get; } = new[] { UnitSystemMillimeters, UnitSystemInches };

    public static IReadOnlyList<string> SheetPresetOptions { get; } = new[] { "A4", "Letter", "Vlastní" };

    [ObservableProperty]
    private bool _printBorder;

    [ObservableProperty]
    private double _borderThicknessMm = 1.0;

    /// <summary>
    /// Create ViewModel without parameters (for XAML binding).
    /// </summary>
    public NewLabelDialogViewModel()
    {
    }

    /// <summary>
    /// Create ViewModel.
    /// </summary>
    /// <param name="printService">Printer list service.</param>
    public NewLabelDialogViewModel(IPrintService printService)
    {
        ArgumentNullException.ThrowIfNull(printService);
        _printService = printService;
    }

    /// <summary>
    /// Asynchronously load available printers.
    /// </summary>
    public async Task LoadPrintersAsync()
    {
        if (_printService is null)
        {
            return;
        }

        // `ConfigureAwait(true)` resumes on the captured context, so the bound collection is
        // updated there.
        var printers = await _printService.GetAvailablePrintersAsync().ConfigureAwait(true);
        AvailablePrinters.Clear();
        foreach (var p in printers)
        {
            AvailablePrinters.Add(p);
        }

        // An existing selection is kept even if it is not in the new list. Assigning the first
        // printer triggers `OnSelectedPrinterChanged` and so DPI detection.
        if (SelectedPrinter is null && AvailablePrinters.Count > 0)
        {
            SelectedPrinter = AvailablePrinters[0];
        }
    }

    /// <summary>
    /// When the user selects a printer, try to apply the printer-reported DPI.
    /// </summary>
    partial void OnSelectedPrinterChanged(string? value)
    {
        if (_printService is null || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // The returned task is discarded; `DetectDpiAsync` applies its own result when it
        // completes.
        _ = DetectDpiAsync(value);
    }

    private async Task DetectDpiAsync(string printerName)
    {
        if (_printService is null)
        {
            return;
        }

        var dpi = await _printService.GetPrinterDpiAsync(printerName).ConfigureAwait(true);
        // If the user picked another printer while the query ran, the result is ignored. A null or
        // non-positive DPI also leaves the current value, 203 by default.
        if (dpi.HasValue && dpi.Value > 0 && string.Equals(printerName, SelectedPrinter, StringComparison.Ordinal))
        {
            DetectedDpi = dpi.Value;
        }
    }

    /// <summary>
    /// Sestaví metadata nové etikety.
    /// </summary>
    public LabelMetadata BuildMetadata()
    {
        // A blank name falls back to the default name, and a blank printer is stored as null. A
        // negative border thickness becomes 0.
        return new LabelMetadata
        {
            Name = string.IsNullOrWhiteSpace(Name) ? "Nová etiketa" : Name.Trim(),
            Width = WidthMm,
            Height = HeightMm,
            DPI = DetectedDpi,
            PrinterName = string.IsNullOrWhiteSpace(SelectedPrinter) ? null : SelectedPrinter,
            UnitSystem = SelectedUnitSystem == UnitSystemInches ? UnitSystem.Inch : UnitSystem.Millimeter,
            PrintBorder = PrintBorder,
            BorderThickness = Math.Max(0, BorderThicknessMm),
            CreatedAt = DateTime.UtcNow,
            ModifiedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Builds sheet layout configuration for printing (or null when it should not be saved).
    /// </summary>
    public SheetLayout? BuildSheetLayout()
    {
        // Null means no sheet layout is saved. Columns and rows are clamped to at least 1,
        // matching the recalculation.
        if (!UseSheetLayout)
            return null;

        return new SheetLayout
        {
            SheetWidthMm = SheetWidthMm,
            SheetHeightMm = SheetHeightMm,
            Columns = Math.Max(1, SheetColumns),
            Rows = Math.Max(1, SheetRows),
            GapHorizontalMm = SheetGapH,
            GapVerticalMm = SheetGapV,
            MarginLeftMm = SheetMarginL,
            MarginTopMm = SheetMarginT
        };
    }
}
