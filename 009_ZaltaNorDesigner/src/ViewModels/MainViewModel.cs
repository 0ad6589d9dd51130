/*
 * Runs the label designer window. It holds the document being edited and exposes its metadata and
 * sheet layout as bindable millimetre properties. Tool, clipboard, alignment and rotation actions
 * become commands run through the active tab's undo service. Open, save, export and print go
 * through the injected services. Each open document lives in a DocumentTab; changing ActiveTab
 * copies the live document, path, modified flag, zoom and data source back into the old tab, then
 * loads the new tab's state, undo stack and element view models. Every edit path ends in
 * MarkModified, which drives the title star and the active tab's flag.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Resources;
using ZaltaNor.Designer.Services;
using ZaltaNor.Designer.Services.Commands;
using ZaltaNor.Designer.Views;
using ZaltaNor.Licensing;
using ZaltaNor.Printing.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>
/// Hlavni ViewModel vizualniho editoru etiket (MVVM). Spravuje kolekci elementu
/// ze sdileneho <see cref="LabelDocument"/> (Core), prikazy, dokument, (de)serializaci pres
/// ILpxFileService, PDF export pres IPdfExportService a tisk pres IPrintService.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Prevod mm -> WPF px (96 WPF px na palec).</summary>
    private const double MmToWpfPx = 96.0 / 25.4;

    #region kvalita zivota

    /// <summary>
    /// Size in WPF px of the area the canvas may occupy. ZoomFit only computes a fitted zoom when
    /// both this and AvailableCanvasHeight are above zero; otherwise it falls back to 100 %.
    /// </summary>
    [ObservableProperty]
    private double _availableCanvasWidth;

    [ObservableProperty]
    private double _availableCanvasHeight;

    /// <summary>Image tool selection handoff: stored when tool dialog picks an image.</summary>
    private string? _pendingImageFilePath;

    // Zoom: krok 10 %, limity 10 % .. 800 %.
    private const double ZoomStep = 0.1;
    /// <summary>
    /// ZoomMin and ZoomMax bound every path that changes zoom: the ZoomPercent setter, ZoomIn,
    /// ZoomOut and ZoomFit. CanZoomIn and CanZoomOut compare against them, so the buttons disable
    /// at exactly 10 % and 800 %.
    /// </summary>
    private const double ZoomMin = 0.1;
    private const double ZoomMax = 8.0;
    /// <summary>
    /// Also the initial value of ZoomLevel, and the value ZoomFit uses when the available area or
    /// canvas size is still unknown.
    /// </summary>
    private const double ZoomFitDefault = 1.0;

    // Vychozi velikost etikety: 100 x 50 mm.
    private const double DefaultLabelWidthMm = 100.0;
    /// <summary>
    /// Used only by CreateDefaultDocument, for the tab created at startup and the replacement tab
    /// created when the last tab is closed.
    /// </summary>
    private const double DefaultLabelHeightMm = 50.0;

    /// <summary>
    /// Required services; the constructor rejects null for each of them.
    /// </summary>
    private readonly ILpxFileService _lpxFileService;
    private readonly IPdfExportService _pdfExportService;
    private readonly IPrintService _printService;
    /// <summary>
    /// Not readonly because it always points at the active tab's UndoRedo. OnActiveTabChanged swaps
    /// it and moves the StateChanged subscription, so Undo and Redo always act on the document that
    /// is visible.
    /// </summary>
    private UndoRedoService _undoRedo;
    /// <summary>
    /// One instance created in the constructor serves every tab, so elements copied in one tab can
    /// be pasted into another.
    /// </summary>
    private readonly ClipboardService _clipboard;
    /// <summary>
    /// Filled by PopulateImageAssetsFromFileAsync when a file is opened, and handed to every
    /// ImageElementViewModel so embedded images can be shown.
    /// </summary>
    private readonly InMemoryImageAssetProvider _imageAssetProvider;
    private readonly ILabelRenderer _labelRenderer;
    /// <summary>
    /// Its IsExpired flag gates WarnIfTrialExpired and is also passed into preview, print and
    /// export calls.
    /// </summary>
    private readonly ZaltaNor.Licensing.TrialLicenseService _trialService;
    private readonly ZaltaNor.Licensing.ILicenseService _licenseService;
    /// <summary>
    /// Optional constructor argument, possibly null; it is only handed on to the license dialog.
    /// </summary>
    private readonly ZaltaNor.Licensing.OnlineActivationService? _onlineActivation;
    private readonly ZaltaNor.Designer.Services.ThemeService _themeService;
    private readonly ZaltaNor.Designer.Services.LanguageService _languageService;
    /// <summary>
    /// Path of the active document. Null means it was never saved or came from a template, and
    /// SaveDocument then falls through to Save As. It is copied to and from DocumentTab.FilePath on
    /// tab switches.
    /// </summary>
    private string? _currentFilePath;
    /// <summary>
    /// Data source of the active tab. Null, or a definition whose Type is None, both mean no data
    /// source; print, preview and column refresh check for both.
    /// </summary>
    private ZaltaNor.Core.Models.DataSourceDefinition? _currentDataSource;

    /// <summary>
    /// Setting this raises change notifications for every label and sheet property through
    /// OnCurrentDocumentChanged. Outside a tab switch it also stores the document into the active
    /// tab.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private LabelDocument _currentDocument;

    /// <summary>
    /// Drives the star in Title and, outside a tab switch, is mirrored into ActiveTab.IsModified by
    /// OnIsModifiedChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private bool _isModified;

    /// <summary>
    /// Primary selection. Its change handler recomputes IsSelected on every element and refreshes
    /// CanExecute of the selection-dependent commands.
    /// </summary>
    [ObservableProperty]
    private ElementViewModelBase? _selectedElement;

    /// <summary>
    /// Assigning this swaps the whole editing state in OnActiveTabChanged. The constructor writes
    /// the backing field directly so that swap does not run before a document exists.
    /// </summary>
    [ObservableProperty]
    private DocumentTab? _activeTab;

    /// <summary>
    /// Re-entrancy guard for OnActiveTabChanged. While it is true, document and modified-flag
    /// changes are not written back into the tab (the tab is their source), and a nested ActiveTab
    /// change is ignored.
    /// </summary>
    private bool _isSwitchingTab;
    #endregion

    #region Label properties

    /// <summary>
    /// Raised by the Elements change handler whenever the collection changes.
    /// </summary>
    public bool HasNoElements => Elements.Count == 0;

    /// <summary>
    /// Label width in mm converted at 96/25.4 px per mm; for example, the default 100 mm width
    /// gives about 377.95 px.
    /// </summary>
    public double CanvasWidth => CurrentDocument.Metadata.Width * MmToWpfPx;

    public double CanvasHeight => CurrentDocument.Metadata.Height * MmToWpfPx;

    /// <summary>
    /// Writes straight into the document metadata, turning null into an empty string. It also
    /// re-raises Title and refreshes the tab header, because both show the name.
    /// </summary>
    public string LabelName
    {
        get => CurrentDocument.Metadata.Name;
        set
        {
            if (CurrentDocument.Metadata.Name == value) return;
            CurrentDocument.Metadata.Name = value ?? string.Empty;
            OnPropertyChanged(nameof(LabelName));
            OnPropertyChanged(nameof(Title));
            ActiveTab?.RefreshDisplayName();
            MarkModified();
        }
    }

    /// <summary>
    /// Values are clamped to 1..1000 mm before the equality test, so 0 becomes 1 and 1500 becomes
    /// 1000. Repeating an out-of-range value that clamps to the stored width changes nothing and
    /// does not mark the document modified.
    /// </summary>
    public double LabelWidthMm
    {
        get => CurrentDocument.Metadata.Width;
        set
        {
            var clamped = Math.Clamp(value, 1.0, 1000.0);
            if (CurrentDocument.Metadata.Width == clamped) return;
            CurrentDocument.Metadata.Width = clamped;
            OnPropertyChanged(nameof(LabelWidthMm));
            // CanvasWidth is derived from the width, so it must be raised too for the canvas to
            // resize.
            OnPropertyChanged(nameof(CanvasWidth));
            MarkModified();
        }
    }

    public double LabelHeightMm
    {
        get => CurrentDocument.Metadata.Height;
        set
        {
            var clamped = Math.Clamp(value, 1.0, 1000.0);
            if (CurrentDocument.Metadata.Height == clamped) return;
            CurrentDocument.Metadata.Height = clamped;
            OnPropertyChanged(nameof(LabelHeightMm));
            OnPropertyChanged(nameof(CanvasHeight));
            MarkModified();
        }
    }

    /// <summary>
    /// Clamped to 72..1200 before storing; a value of 2400 is stored as 1200.
    /// RefreshLabelDpiFromPrinterAsync also writes through here, so printer-reported DPI gets the
    /// same limits.
    /// </summary>
    public int LabelDpi
    {
        get => CurrentDocument.Metadata.DPI;
        set
        {
            var clamped = Math.Clamp(value, 72, 1200);
            if (CurrentDocument.Metadata.DPI == clamped) return;
            CurrentDocument.Metadata.DPI = clamped;
            OnPropertyChanged(nameof(LabelDpi));
            MarkModified();
        }
    }

    /// <summary>
    /// Margins are stored as given, with no clamping; only an unchanged value is ignored.
    /// </summary>
    public double LabelMarginLeft
    {
        get => CurrentDocument.Metadata.MarginLeft;
        set
        {
            if (CurrentDocument.Metadata.MarginLeft == value) return;
            CurrentDocument.Metadata.MarginLeft = value;
            OnPropertyChanged(nameof(LabelMarginLeft));
            MarkModified();
        }
    }

    public double LabelMarginTop
    {
        get => CurrentDocument.Metadata.MarginTop;
        set
        {
            if (CurrentDocument.Metadata.MarginTop == value) return;
            CurrentDocument.Metadata.MarginTop = value;
            OnPropertyChanged(nameof(LabelMarginTop));
            MarkModified();
        }
    }

    public double LabelMarginRight
    {
        get => CurrentDocument.Metadata.MarginRight;
        set
        {
            if (CurrentDocument.Metadata.MarginRight == value) return;
            CurrentDocument.Metadata.MarginRight = value;
            OnPropertyChanged(nameof(LabelMarginRight));
            MarkModified();
        }
    }

    public double LabelMarginBottom
    {
        get => CurrentDocument.Metadata.MarginBottom;
        set
        {
            if (CurrentDocument.Metadata.MarginBottom == value) return;
            CurrentDocument.Metadata.MarginBottom = value;
            OnPropertyChanged(nameof(LabelMarginBottom));
            MarkModified();
        }
    }

    /// <summary>
    /// Toggling the border also changes LabelBorderThicknessWpf, which reads 0 while the border is
    /// off.
    /// </summary>
    public bool LabelPrintBorder
    {
        get => CurrentDocument.Metadata.PrintBorder;
        set
        {
            if (CurrentDocument.Metadata.PrintBorder == value) return;
            CurrentDocument.Metadata.PrintBorder = value;
            OnPropertyChanged(nameof(LabelPrintBorder));
            OnPropertyChanged(nameof(LabelBorderThicknessWpf));
            MarkModified();
        }
    }

    /// <summary>
    /// Thickness is clamped to 0..50 mm, then its WPF-pixel counterpart is re-raised.
    /// </summary>
    public double LabelBorderThicknessMm
    {
        get => CurrentDocument.Metadata.BorderThickness;
        set
        {
            var clamped = Math.Clamp(value, 0.0, 50.0);
            if (CurrentDocument.Metadata.BorderThickness == clamped) return;
            CurrentDocument.Metadata.BorderThickness = clamped;
            OnPropertyChanged(nameof(LabelBorderThicknessMm));
            OnPropertyChanged(nameof(LabelBorderThicknessWpf));
            MarkModified();
        }
    }

    /// <summary>
    /// Border thickness for drawing, in WPF px; 0.5 mm with the border on gives about 1.89 px, and
    /// any thickness gives 0 with the border off.
    /// </summary>
    public double LabelBorderThicknessWpf =>
        CurrentDocument.Metadata.PrintBorder ? CurrentDocument.Metadata.BorderThickness * MmToWpfPx : 0.0;

    /// <summary>
    /// Compared ordinally, so a change in letter case counts as a new printer. A non-blank name
    /// also starts a background DPI lookup; clearing the printer leaves the DPI untouched.
    /// </summary>
    public string? LabelPrinterName
    {
        get => CurrentDocument.Metadata.PrinterName;
        set
        {
            if (string.Equals(CurrentDocument.Metadata.PrinterName, value, StringComparison.Ordinal)) return;
            CurrentDocument.Metadata.PrinterName = value;
            OnPropertyChanged(nameof(LabelPrinterName));
            MarkModified();
            if (!string.IsNullOrWhiteSpace(value))
                _ = RefreshLabelDpiFromPrinterAsync(value);
        }
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured UI context, so the LabelDpi setter runs on the
    /// UI thread. A null or non-positive DPI is ignored, and any failure is swallowed, leaving the
    /// current DPI.
    /// </summary>
    private async Task RefreshLabelDpiFromPrinterAsync(string printerName)
    {
        try
        {
            var document = CurrentDocument;
            var dpi = await _printService.GetPrinterDpiAsync(printerName).ConfigureAwait(true);
            if (dpi is > 0 && ReferenceEquals(document, CurrentDocument))
                LabelDpi = dpi.Value;
        }
        catch
        {
            // DPI tiskarny nelze zjistit - ponechat stavajici hodnotu.
        }
    }

    /// <summary>
    /// Turning this on attaches a fresh SheetLayout with its own defaults and immediately derives
    /// the label size from it. Turning it off drops the layout; RecalcLabelFromSheet then returns
    /// early, so the label keeps its last size.
    /// </summary>
    public bool UseSheetLayout
    {
        get => CurrentDocument.SheetLayout is not null;
        set
        {
            if ((CurrentDocument.SheetLayout is not null) == value) return;
            CurrentDocument.SheetLayout = value ? new SheetLayout() : null;
            OnPropertyChanged(nameof(UseSheetLayout));
            NotifyAllSheetProperties();
            RecalcLabelFromSheet();
            MarkModified();
        }
    }

    /// <summary>
    /// Without a layout, the getter shows a fallback value and the setter does nothing. The same
    /// pattern holds for every sheet property below.
    /// </summary>
    public int SheetColumns
    {
        get => CurrentDocument.SheetLayout?.Columns ?? 3;
        set
        {
            var layout = CurrentDocument.SheetLayout;
            if (layout is null) return;
            // Values below 1 become 1. There is no equality test, so writing the same value still
            // recalculates the label and marks the document modified.
            layout.Columns = Math.Max(1, value);
            OnPropertyChanged(nameof(SheetColumns));
            OnPropertyChanged(nameof(LabelsPerSheet));
            RecalcLabelFromSheet();
            MarkModified();
        }
    }

    public int SheetRows
    {
        get => CurrentDocument.SheetLayout?.Rows ?? 8;
        set
        {
            var layout = CurrentDocument.SheetLayout;
            if (layout is null) return;
            layout.Rows = Math.Max(1, value);
            OnPropertyChanged(nameof(SheetRows));
            OnPropertyChanged(nameof(LabelsPerSheet));
            RecalcLabelFromSheet();
            MarkModified();
        }
    }

    /// <summary>
    /// Sheet dimensions, gaps and margins are stored unclamped. A bad combination only shows up
    /// when RecalcLabelFromSheet gets a non-positive size, which it ignores.
    /// </summary>
    public double SheetWidthMm
    {
        get => CurrentDocument.SheetLayout?.SheetWidthMm ?? 210.0;
        set
        {
            var layout = CurrentDocument.SheetLayout;
            if (layout is null) return;
            layout.SheetWidthMm = value;
            OnPropertyChanged(nameof(SheetWidthMm));
            RecalcLabelFromSheet();
            MarkModified();
        }
    }

    public double SheetHeightMm
    {
        get => CurrentDocument.SheetLayout?.SheetHeightMm ?? 297.0;
        set
        {
            var layout = CurrentDocument.SheetLayout;
            if (layout is null) return;
            layout.SheetHeightMm = value;
            OnPropertyChanged(nameof(SheetHeightMm));
            RecalcLabelFromSheet();
            MarkModified();
        }
    }

    public double SheetGapH
    {
        get => CurrentDocument.SheetLayout?.GapHorizontalMm ?? 0.0;
        set
        {
            var layout = CurrentDocument.SheetLayout;
            if (layout is null) return;
            layout.GapHorizontalMm = value;
            OnPropertyChanged(nameof(SheetGapH));
            RecalcLabelFromSheet();
            MarkModified();
        }
    }

    public double SheetGapV
    {
        get => CurrentDocument.SheetLayout?.GapVerticalMm ?? 0.0;
        set
        {
            var layout = CurrentDocument.SheetLayout;
            if (layout is null) return;
            layout.GapVerticalMm = value;
            OnPropertyChanged(nameof(SheetGapV));
            RecalcLabelFromSheet();
            MarkModified();
        }
    }

    public double SheetMarginL
    {
        get => CurrentDocument.SheetLayout?.MarginLeftMm ?? 5.0;
        set
        {
            var layout = CurrentDocument.SheetLayout;
            if (layout is null) return;
            layout.MarginLeftMm = value;
            OnPropertyChanged(nameof(SheetMarginL));
            RecalcLabelFromSheet();
            MarkModified();
        }
    }

    public double SheetMarginT
    {
        get => CurrentDocument.SheetLayout?.MarginTopMm ?? 5.0;
        set
        {
            var layout = CurrentDocument.SheetLayout;
            if (layout is null) return;
            layout.MarginTopMm = value;
            OnPropertyChanged(nameof(SheetMarginT));
            RecalcLabelFromSheet();
            MarkModified();
        }
    }

    /// <summary>
    /// Derives the label size from the layout, rounds it to 0.1 mm and assigns it through the
    /// LabelWidthMm and LabelHeightMm setters, so the 1..1000 mm clamp and the modified flag apply;
    /// 37.46 mm becomes 37.5 mm. A non-positive result, such as margins and gaps larger than the
    /// sheet, leaves that dimension unchanged.
    /// </summary>
    private void RecalcLabelFromSheet()
    {
        var layout = CurrentDocument.SheetLayout;
        if (layout is null) return;
        var width = layout.ComputeLabelWidthMm();
        var height = layout.ComputeLabelHeightMm();
        if (width > 0) LabelWidthMm = Math.Round(width, 1);
        if (height > 0) LabelHeightMm = Math.Round(height, 1);
    }

    /// <summary>
    /// Needed after the whole layout object is replaced or removed, since every sheet getter then
    /// reads a different source or its fallback.
    /// </summary>
    private void NotifyAllSheetProperties()
    {
        OnPropertyChanged(nameof(SheetColumns));
        OnPropertyChanged(nameof(SheetRows));
        OnPropertyChanged(nameof(SheetWidthMm));
        OnPropertyChanged(nameof(SheetHeightMm));
        OnPropertyChanged(nameof(SheetGapH));
        OnPropertyChanged(nameof(SheetGapV));
        OnPropertyChanged(nameof(SheetMarginL));
        OnPropertyChanged(nameof(SheetMarginT));
        OnPropertyChanged(nameof(LabelsPerSheet));
    }

    /// <summary>
    /// Zero when the document has no sheet layout.
    /// </summary>
    public int LabelsPerSheet => CurrentDocument.SheetLayout?.LabelsPerSheet ?? 0;

    public double ZoomScale => ZoomLevel;

    /// <summary>
    /// The getter truncates, so a ZoomLevel of 0.995 reads as 99. The setter divides by 100 and
    /// clamps: 50 gives 0.5, 5 gives 0.1 and 1000 gives 8.0.
    /// </summary>
    public int ZoomPercent
    {
        get => (int)(ZoomLevel * 100);
        set
        {
            var level = Math.Clamp(value / 100.0, ZoomMin, ZoomMax);
            if (ZoomLevel == level) return;
            ZoomLevel = level;
            OnPropertyChanged(nameof(ZoomPercent));
        }
    }

    /// <summary>
    /// Radio-button style bindings: setting true selects the tool, and setting false is ignored, so
    /// unchecking a button never leaves the tool undefined. The change notifications come from
    /// OnCurrentToolChanged.
    /// </summary>
    public bool IsSelectToolActive
    {
        get => CurrentTool == "Select";
        set { if (value) SetCurrentTool("Select"); }
    }

    public bool IsTextToolActive
    {
        get => CurrentTool == "Text";
        set { if (value) SetCurrentTool("Text"); }
    }

    public bool IsRichTextToolActive
    {
        get => CurrentTool == "RichText";
        set { if (value) SetCurrentTool("RichText"); }
    }

    public bool IsBarcodeToolActive
    {
        get => CurrentTool == "Barcode";
        set { if (value) SetCurrentTool("Barcode"); }
    }

    public bool IsShapeToolActive
    {
        get => CurrentTool == "Shape";
        set { if (value) SetCurrentTool("Shape"); }
    }

    public bool IsImageToolActive
    {
        get => CurrentTool == "Image";
        set { if (value) SetCurrentTool("Image"); }
    }

    public bool IsLineToolActive
    {
        get => CurrentTool == "Line";
        set { if (value) SetCurrentTool("Line"); }
    }

    /// <summary>
    /// Shorter names for the generated commands, so bindings can use either name and reach the same
    /// command.
    /// </summary>
    public IRelayCommand NewCommand => NewDocumentCommand;
    public IAsyncRelayCommand OpenCommand => OpenDocumentCommand;
    public IAsyncRelayCommand SaveCommand => SaveDocumentCommand;
    public IAsyncRelayCommand SaveAsCommand => SaveDocumentAsCommand;
    public IRelayCommand DistributeHCommand => DistributeHorizontallyCommand;
    public IRelayCommand DistributeVCommand => DistributeVerticallyCommand;

    #endregion

    #region Commands
    /// <summary>
    /// Static because it only closes the application's main window; any save prompt on close is
    /// outside this method.
    /// </summary>
    [RelayCommand]
    private static void Exit()
    {
        Application.Current.MainWindow?.Close();
    }

    /// <summary>
    /// Fills the multi-selection first, then makes the last element primary, so
    /// OnSelectedElementChanged sees the full SelectedElements set when it updates IsSelected.
    /// </summary>
    [RelayCommand]
    private void SelectAll()
    {
        if (Elements.Count == 0) return;
        SelectedElements.Clear();
        foreach (var el in Elements)
            SelectedElements.Add(el);
        SelectedElement = Elements[^1];
    }

    /// <summary>
    /// Tool commands only change CurrentTool; elements are created later by AddElement or
    /// AddElementAtPosition according to the tool in effect.
    /// </summary>
    [RelayCommand]
    private void SelectTool()
    {
        SetCurrentTool("Select");
    }

    [RelayCommand]
    private void TextTool()
    {
        SetCurrentTool("Text");
    }

    [RelayCommand]
    private void RichTextTool()
    {
        SetCurrentTool("RichText");
    }

    [RelayCommand]
    private void BarcodeTool()
    {
        SetCurrentTool("Barcode");
    }

    [RelayCommand]
    private void ShapeTool()
    {
        SetCurrentTool("Shape");
    }

    [RelayCommand]
    private void ImageTool()
    {
        SetCurrentTool("Image");
    }

    [RelayCommand]
    private void LineTool()
    {
        SetCurrentTool("Line");
    }

    [RelayCommand]
    private void RfidTool()
    {
        SetCurrentTool("Rfid");
    }

    [RelayCommand]
    private void ToggleGrid()
    {
        ShowGrid = !ShowGrid;
    }

    [RelayCommand]
    private void ToggleRulers()
    {
        ShowRulers = !ShowRulers;
    }

    [RelayCommand]
    private void ToggleSnapping()
    {
        SnapToGrid = !SnapToGrid;
    }

    /// <summary>
    /// IsDarkTheme is read straight from the theme service, so it has to be raised by hand after
    /// the toggle.
    /// </summary>
    [RelayCommand]
    private void ToggleTheme()
    {
        _themeService.Toggle();
        OnPropertyChanged(nameof(IsDarkTheme));
    }

    public bool IsDarkTheme => _themeService.IsDark;

    /// <summary>
    /// Does nothing when the code is already current. Title is re-raised because it includes the
    /// localized application title and default document name.
    /// </summary>
    [RelayCommand]
    private void ChangeLanguage(string code)
    {
        if (_languageService.CurrentLanguage == code) return;
        _languageService.SetLanguage(code);
        OnPropertyChanged(nameof(Title));
    }

    public string CurrentLanguage => _languageService.CurrentLanguage;

    [RelayCommand]
    private void ShowLicenseDialog()
    {
        var window = new ZaltaNor.Designer.Views.LicenseDialog(_licenseService, _onlineActivation)
        {
            Owner = Application.Current.MainWindow
        };
        window.ShowDialog();
    }

    [RelayCommand]
    private void ShowAboutDialog()
    {
        var window = new ZaltaNor.Designer.Views.AboutDialog
        {
            Owner = Application.Current.MainWindow
        };
        window.ShowDialog();
    }

    /// <summary>
    /// The rotate commands are enabled only while an element is selected; NotifySelectionCommands
    /// re-evaluates them whenever the selection changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void Rotate90() => ApplyRotation(90);

    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void Rotate180() => ApplyRotation(180);

    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void Rotate270() => ApplyRotation(270);

    /// <summary>
    /// The preview receives the live document and the current data source, which may be null,
    /// together with the expiry flag.
    /// </summary>
    [RelayCommand]
    private void PreviewData()
    {
        var preview = new ZaltaNor.Designer.Views.PrintPreviewDialog(_labelRenderer, CurrentDocument, _currentDataSource, _trialService.IsExpired)
        {
            Owner = Application.Current.MainWindow
        };
        preview.ShowDialog();
    }

    /// <summary>Alias: Print preview = Data → Preview data.</summary>
    public IRelayCommand PrintPreviewCommand => PreviewDataCommand;

    /// <summary>
    /// Both a null data source and Type None count as unconfigured and only produce an information
    /// message.
    /// </summary>
    [RelayCommand]
    private void ShowDataTable()
    {
        if (_currentDataSource == null || _currentDataSource.Type == DataSourceType.None)
        {
            ThemedMessageBox.Show("Není nakonfigurován žádný datový zdroj.\nPoužijte Data → Nastavit datový zdroj.", "Náhled dat", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new DataTableDialog(_currentDataSource) { Owner = Application.Current.MainWindow };
        dlg.ShowDialog();
    }

    /// <summary>
    /// Places an element of the current tool at the label centre; with the Select tool the model is
    /// null and nothing happens.
    /// </summary>
    [RelayCommand]
    private void AddElement()
    {
        AddElementAtCenter();
    }

    private void SetCurrentTool(string tool)
    {
        CurrentTool = tool;
    }

    /// <summary>
    /// Rotates only the primary SelectedElement, wrapping with modulo 360, so 270 plus 180 gives
    /// 90. The change goes through a PropertyChangeCommand in the undo service, so one undo
    /// restores the old angle.
    /// </summary>
    private void ApplyRotation(int degrees)
    {
        if (SelectedElement is null) return;
        var oldRotation = SelectedElement.Rotation;
        var newRotation = (oldRotation + degrees) % 360;
        var cmd = new ZaltaNor.Designer.Services.Commands.PropertyChangeCommand(
            SelectedElement, nameof(ElementViewModelBase.Rotation), oldRotation, newRotation, SelectedElement.Name);
        _undoRedo.Execute(cmd);
        MarkModified();
    }

    /// <summary>
    /// Builds a model with tool-specific defaults in mm and a unique name from NextName. The Image
    /// tool first opens a file dialog, and cancelling it yields null, which ends the method without
    /// any change.
    /// </summary>
    private void AddElementAtCenter()
    {
        ElementBase? model = CurrentTool switch
        {
            "Text" => new TextElement { Name = NextName(Strings.Get("ElementName_Text")), Content = "Text", Width = 30, Height = 8, FontSize = 12 },
            "RichText" => new RichTextElement { Name = NextName(Strings.Get("ElementName_RichText")), Width = 30, Height = 8, Runs = new System.Collections.Generic.List<RichTextRun> { new() { Text = "Text", FontSize = 12 } } },
            "Barcode" => new BarcodeElement { Name = NextName(Strings.Get("ElementName_Barcode")), Content = "1234567890", BarcodeType = BarcodeType.Code128, Width = 40, Height = 15 },
            "Shape" => new ShapeElement { Name = NextName(Strings.Get("ElementName_Shape")), ShapeType = ShapeType.Rectangle, Width = 20, Height = 20 },
            "Image" => CreateImageElementWithDialog(),
            "Line" => new ShapeElement { Name = NextName(Strings.Get("ElementName_Line")), ShapeType = ShapeType.Line, Width = 30, Height = 0 },
            "Rfid" => new RfidElement { Name = NextName(Strings.Get("ElementName_Rfid")), Width = 15, Height = 8, Content = string.Empty, MemoryBank = "EPC", DataFormat = "Hex", StartPosition = 4 },
            _ => null
        };
        if (model is null) return;

        var docW = CurrentDocument.Metadata.Width;
        var docH = CurrentDocument.Metadata.Height;
        // Centres the element on the label: a 30 × 8 mm text on a 100 × 50 mm label lands at X 35,
        // Y 21. Elements larger than the label are pinned to 0 instead of going negative.
        model.X = Math.Max(0, (docW - model.Width) / 2);
        model.Y = Math.Max(0, (docH - model.Height) / 2);
        // One above the highest existing ZIndex so the new element draws on top; 0 for an empty
        // label.
        model.ZIndex = Elements.Count > 0 ? Elements.Max(e => e.ZIndex) + 1 : 0;

        var vm = CreateElementViewModel(model);
        if (vm is null) return;

        // The file chosen in CreateImageElementWithDialog is handed over through
        // _pendingImageFilePath and cleared after use, so a later add does not reuse it.
        if (vm is ImageElementViewModel imgVm && _pendingImageFilePath is not null)
        {
            imgVm.LoadPreviewFromFile(_pendingImageFilePath);
            _pendingImageFilePath = null;
        }

        // The add is executed by the undo service as an AddElementCommand that is given both the
        // document and the Elements collection, so it can be undone as one step.
        var cmd = new AddElementCommand(CurrentDocument, Elements, model, vm);
        _undoRedo.Execute(cmd);
        MarkModified();

        // The tool falls back to Select after each placement, so every click with a tool adds
        // exactly one element, and the new element becomes the selection.
        SetCurrentTool("Select");
        SelectedElement = vm;
        OnPropertyChanged(nameof(HasNoElements));
        StatusText = "Added " + model.Name;
    }

    /// <summary>
    /// Has a side effect: a chosen file path is parked in _pendingImageFilePath for
    /// AddElementAtCenter, and a cancel clears it. Only the file name, not the full path, is stored
    /// as the element's AssetFileName.
    /// </summary>
    private ImageElement? CreateImageElementWithDialog()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Vyberte obrázek",
            Filter = "Obrázky (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.webp|Všechny soubory (*.*)|*.*",
            CheckFileExists = true,
            CheckPathExists = true,
            Multiselect = false
        };
        if (dlg.ShowDialog() != true)
        {
            _pendingImageFilePath = null;
            return null;
        }

        _pendingImageFilePath = dlg.FileName;
        return new ImageElement
        {
            Name = NextName(Strings.Get("ElementName_Image")),
            Width = 20,
            Height = 20,
            AssetFileName = Path.GetFileName(dlg.FileName)
        };
    }

    /// <summary>
    /// Takes the click point in label mm. It reuses the centre placement, then moves the new
    /// element so its centre sits on the point, clamped at 0: a 20 × 20 mm shape clicked at (10, 5)
    /// ends at X 0, Y 0. The move is applied to the view model after the add command has already
    /// run.
    /// </summary>
    public void AddElementAtPosition(double mmX, double mmY)
    {
        if (CurrentTool == "Select") return;
        AddElementAtCenter();
        if (SelectedElement is not null)
        {
            SelectedElement.X = Math.Max(0, mmX - SelectedElement.Width / 2);
            SelectedElement.Y = Math.Max(0, mmY - SelectedElement.Height / 2);
        }
    }

    /// <summary>
    /// Returns the first free suffix, compared case-sensitively against current element names: with
    /// Text_1 and Text_3 present it returns Text_2.
    /// </summary>
    private string NextName(string prefix)
    {
        var index = 1;
        while (Elements.Any(e => e.Name == $"{prefix}_{index}")) index++;
        return $"{prefix}_{index}";
    }
    #endregion

    #region MainTab Properties

    // BindingOptions
    [ObservableProperty] private bool _showGrid = true;
    [ObservableProperty] private bool _showRulers = true;  // default: rulers visible
    [ObservableProperty] private bool _snapToGrid = true;
    [ObservableProperty] private string _cursorPositionText = string.Empty;

    // DesignerTab
    public ObservableCollection<string> AvailablePrinters { get; } = new();

    // Datový zdroj — prvně načtený řádek datové tabulky (case-insensitive).
    private Dictionary<string, string> _dataSourceFirstRow = new(StringComparer.OrdinalIgnoreCase);

    // Names of the columns loaded from the current data source.
    private readonly HashSet<string> _dataSourceColumnNames = new(StringComparer.OrdinalIgnoreCase);

    // Values entered in the prompt dialog for the print job in progress.
    private Dictionary<string, string>? _printPromptValues;

    // Zoom multiplikátor (1 = 100 %)
    [ObservableProperty]
    private double _zoomLevel = ZoomFitDefault;

    // Current drawing tool (Select = pointer)
    [ObservableProperty]
    private string _currentTool = "Select";

    // Multi-select: all currently selected elements
    public ObservableCollection<ElementViewModelBase> SelectedElements { get; } = new();

    // Status-line text shown at bottom of main window
    [ObservableProperty]
    private string _statusText = string.Empty;

    // Tabs pro více otevřených dokumentů najednou
    public ObservableCollection<DocumentTab> Tabs { get; } = new();

    /// <summary>
    /// Column names exposed by the currently configured data source, system variables,
    /// element names and prompt fields; feeds the "Insert placeholder" picker in text editors.
    /// </summary>
    public ObservableCollection<string> DataSourceColumns { get; } = new();

    /// <summary>
    /// Promenne (pole pro operatora) definovane pro aktualni etiketu.
    /// Jejich nazvy se zaroven davaji do DataSourceColumns, takze je lze vlozit do textu
    /// stejnym zpusobem jako sloupec datoveho zdroje a pri tisku se doplni z dialogu.
    /// </summary>
    public ObservableCollection<PromptFieldViewModel> PromptFields { get; } = new();

    /// <summary>
    /// Required services are null-checked; online activation is optional. The active tab and
    /// current document are assigned through their backing fields, so their change handlers do not
    /// fire before Elements, the undo subscription and the document all exist.
    /// </summary>
    public MainViewModel(
        ILpxFileService lpxFileService,
        IPdfExportService pdfExportService,
        IPrintService printService,
        InMemoryImageAssetProvider imageAssetProvider,
        ILabelRenderer labelRenderer,
        ZaltaNor.Licensing.TrialLicenseService trialService,
        ZaltaNor.Licensing.ILicenseService licenseService,
        ZaltaNor.Designer.Services.ThemeService themeService,
        ZaltaNor.Designer.Services.LanguageService languageService,
        ZaltaNor.Licensing.OnlineActivationService? onlineActivation = null)
    {
        ArgumentNullException.ThrowIfNull(lpxFileService);
        ArgumentNullException.ThrowIfNull(pdfExportService);
        ArgumentNullException.ThrowIfNull(printService);
        ArgumentNullException.ThrowIfNull(imageAssetProvider);
        ArgumentNullException.ThrowIfNull(labelRenderer);
        ArgumentNullException.ThrowIfNull(trialService);
        ArgumentNullException.ThrowIfNull(licenseService);
        ArgumentNullException.ThrowIfNull(themeService);
        ArgumentNullException.ThrowIfNull(languageService);

        _lpxFileService = lpxFileService;
        _pdfExportService = pdfExportService;
        _printService = printService;
        _imageAssetProvider = imageAssetProvider;
        _labelRenderer = labelRenderer;
        _trialService = trialService;
        _licenseService = licenseService;
        _onlineActivation = onlineActivation;
        _themeService = themeService;
        _languageService = languageService;
        _clipboard = new ZaltaNor.Designer.Services.ClipboardService();

        // Any change in the element list refreshes the placeholder column list and the design-time
        // values, so element names are available for insertion as soon as elements are added.
        Elements = new ObservableCollection<ElementViewModelBase>();
        Elements.CollectionChanged += (_, _) =>
        {
            RefreshElementPlaceholderColumns();
            OnPropertyChanged(nameof(HasNoElements));
        };
        // Subscribing before the first sync means prompt fields loaded by SyncElementsFromDocument
        // get their rename handlers attached.
        PromptFields.CollectionChanged += OnPromptFieldsCollectionChanged;
        // System variables go in first so they sit at the head of the placeholder picker.
        AddSystemVariablesToColumns();
        var document = CreateDefaultDocument();
        var initialTab = new DocumentTab { Document = document };
        Tabs.Add(initialTab);
        _activeTab = initialTab;
        // The first tab's undo stack becomes the active one and its StateChanged is wired to
        // refresh the Undo and Redo buttons.
        _undoRedo = initialTab.UndoRedo;
        WireUndoRedo();

        _currentDocument = document;
        // Builds the element and prompt view models for the default document, as a tab switch
        // would.
        SyncElementsFromDocument();
        StatusText = Strings.Status_Ready;
        // Fire-and-forget: the printer list fills in when the print service answers, and stays
        // empty on failure.
        _ = LoadAvailablePrintersAsync();
        // Deferred until layout has run, so the fit can use the real available area.
        ScheduleZoomFit();
    }

    /// <summary>
    /// ConfigureAwait(true) keeps the continuation on the UI context, which the
    /// ObservableCollection bound to the view needs.
    /// </summary>
    private async Task LoadAvailablePrintersAsync()
    {
        try
        {
            var printers = await _printService.GetAvailablePrintersAsync().ConfigureAwait(true);
            AvailablePrinters.Clear();
            foreach (var printer in printers)
                AvailablePrinters.Add(printer);
        }
        catch
        {
            // Seznam tiskaren neni dostupny - ponechat prazdny.
        }
    }

    /// <summary>
    /// Only subscribes; OnActiveTabChanged unsubscribes the previous stack before calling this, so
    /// only one stack feeds the buttons.
    /// </summary>
    private void WireUndoRedo()
    {
        _undoRedo.StateChanged += OnUndoRedoStateChanged;
    }

    /// <summary>
    /// Re-evaluates Undo and Redo availability whenever the active stack changes.
    /// </summary>
    private void OnUndoRedoStateChanged(object? sender, EventArgs e)
    {
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }
    #endregion

    #region Datový zdroj — systémové proměnné
    // Systémové proměnné dostupné pro textové prvky.
    internal static string[] GetSystemVariableNames() => new[]
    {
        Strings.Get("SysVar_DateTime"),
        Strings.Get("SysVar_Counter"),
        Strings.Get("SysVar_PromptInput")
    };

    /// <summary>Sloupce datového zdroje — bez systémových proměnných a bez prompt polí (ta mají vlastní sekci).</summary>
    internal IReadOnlyList<string> GetDatabaseColumnNames()
    {
        // Everything in DataSourceColumns except system variables and prompt names, using an
        // ordinal comparison. Text and barcode element names added by
        // RefreshElementPlaceholderColumns are still included.
        var sysVars = GetSystemVariableNames();
        var prompts = new HashSet<string>(
            PromptFields.Select(p => p.Name).Where(n => !string.IsNullOrWhiteSpace(n)),
            StringComparer.Ordinal);
        return DataSourceColumns
            .Where(c =>
                !sysVars.Contains(c)
                && !prompts.Contains(c))
            .ToList();
    }

    /// <summary>Pojmenované prvky (neprázdný Název) dokumentu, bez duplicit.</summary>
    internal IReadOnlyList<string> GetNamedElementNames() =>
        CurrentDocument.Elements
            .Where(el => !string.IsNullOrWhiteSpace(el.Name))
            .Select(el => el.Name)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    // Zobrazovaný štítek pro vstup operátora.
    internal static string PromptFieldPickerLabel => Strings.Get("SysVar_PromptInput");

    /// <summary>
    /// Maps the localized display names of the date-time and counter variables to their fixed
    /// tokens; the prompt-input variable has no token here.
    /// </summary>
    internal static Dictionary<string, string> GetSystemVariableTokens() => new(StringComparer.Ordinal)
    {
        [Strings.Get("SysVar_DateTime")] = "_DatumCas",
        [Strings.Get("SysVar_Counter")] = "_Counter"
    };

    /// <summary>
    /// Inserting at index 0 while walking the names backwards leaves them in their original order
    /// at the top: for A, B, C it inserts C, then B before it, then A. Names already present are
    /// skipped.
    /// </summary>
    private void AddSystemVariablesToColumns()
    {
        foreach (var sysVar in GetSystemVariableNames().Reverse())
        {
            if (!DataSourceColumns.Contains(sysVar))
                DataSourceColumns.Insert(0, sysVar);
        }
    }

    /// <summary>Přidá jména textových a čárových prvků do DataSourceColumns a obnoví hodnoty placeholderů pro návrh.</summary>
    public void RefreshElementPlaceholderColumns()
    {
        // Only adds: names of text and barcode elements, de-duplicated case-insensitively, are
        // appended when missing. Stale names are removed only in OnPromptFieldPropertyChanged and
        // RefreshDataSourceColumnsAsync.
        foreach (var name in Elements
            .Where(e => e is TextElementViewModel or BarcodeElementViewModel)
            .Select(e => e.Name).Where(n => !string.IsNullOrWhiteSpace(n))
            .ToHashSet(StringComparer.OrdinalIgnoreCase))
        {
            if (!DataSourceColumns.Contains(name))
                DataSourceColumns.Add(name);
        }

        // Element-based placeholders come first and the first data-source row is layered over
        // them, so a column with the same name as an element wins. The result goes into a static
        // property that every element view model reads.
        var placeholders = ZaltaNor.Engine.Rendering.PlaceholderHelper.BuildElementPlaceholders(CurrentDocument);
        foreach (var kvp in _dataSourceFirstRow)
            placeholders[kvp.Key] = kvp.Value;
        ElementViewModelBase.DesignTimePlaceholders = placeholders;
    }
    #endregion

    #region Tabs
    /// <summary>
    /// The tab is added before it is activated, so it is already in Tabs when OnActiveTabChanged
    /// runs.
    /// </summary>
    private void AddAndActivateTab(DocumentTab tab)
    {
        Tabs.Add(tab);
        ActiveTab = tab;
    }

    /// <summary>
    /// A null argument means the active tab. The live state of the active tab is held in this view
    /// model's fields, so it is copied into the tab first; otherwise IsModified and the save prompt
    /// would see stale values.
    /// </summary>
    [RelayCommand]
    private void CloseTab(DocumentTab? tab)
    {
        tab ??= ActiveTab;
        if (tab is null) return;

        var wasActive = tab == ActiveTab;
        if (wasActive)
        {
            // Sync current state back to the active tab about to close
            tab.Document = CurrentDocument;
            tab.IsModified = IsModified;
            tab.FilePath = _currentFilePath;
        }

        if (tab.IsModified)
        {
            // Falls back to a fixed name for unnamed documents, and turns literal backslash-n
            // sequences in the resource text into real line breaks.
            var name = string.IsNullOrWhiteSpace(tab.Document?.Metadata?.Name) ? "Bez názvu" : tab.Document!.Metadata.Name;
            var result = SavePromptDialog.Show(string.Format(Strings.Get("SavePrompt_DocMessage"), name)
                .Replace("\\n", "\n"));
            // Cancel keeps the tab open. Save saves and then closes; Discard closes without saving.
            if (result == PromptResult.Cancel) return;
            if (result == PromptResult.Save)
            {
                // Saving always works on the active document, so an inactive tab is activated
                // before the save command runs.
                if (!wasActive)
                    ActiveTab = tab;
                // The tab is closed only after the save has finished and left it unmodified.
                _ = SaveThenCloseTabAsync(tab);
                return;
            }
        }

        // The index is captured before removal so a neighbour can be chosen afterwards.
        var index = Tabs.IndexOf(tab);
        Tabs.Remove(tab);

        // At least one tab always exists: closing the last one opens a fresh default document.
        if (Tabs.Count == 0)
        {
            var newTab = new DocumentTab { Document = CreateDefaultDocument() };
            AddAndActivateTab(newTab);
            return;
        }

        if (wasActive)
        {
            // The clamp picks the tab that moved into the closed slot, or the new last tab:
            // closing index 2 of 3 activates index 1, and closing index 0 activates the former
            // second tab.
            var newIndex = Math.Clamp(index, 0, Tabs.Count - 1);
            ActiveTab = Tabs[newIndex];
        }
    }

    private async Task SaveThenCloseTabAsync(DocumentTab tab)
    {
        await SaveDocumentAsync().ConfigureAwait(true);
        if (!IsModified && ReferenceEquals(ActiveTab, tab))
            CloseTab(tab);
    }

    #endregion

    #region Title
    /// <summary>
    /// Name, or the localized default when blank, then a star while modified, then an em dash and
    /// the application title.
    /// </summary>
    public string Title => $"{(string.IsNullOrWhiteSpace(CurrentDocument.Metadata.Name) ? Strings.Document_DefaultName : CurrentDocument.Metadata.Name)}{(IsModified ? "*" : string.Empty)} — {Strings.App_Title}";
    #endregion

    #region Elements

    /// <summary>
    /// View models for CurrentDocument.Elements; they are rebuilt from the document on every tab
    /// switch.
    /// </summary>
    public ObservableCollection<ElementViewModelBase> Elements { get; }

    /// <summary>List of all prompt field types - used by the Designer UI to populate the field-type picker.</summary>
    public static IReadOnlyList<string> PromptFieldTypeValues => PromptFieldViewModel.TypeValues;

    /// <summary>
    /// Prida novou promennou pole a vraci jeji jmeno, aby ji volajici mohl ihned vlozit do textu.
    /// Jmeno se zaroven doplni do DataSourceColumns, aby bylo okamzite k dispozici pro textove prvky.
    /// </summary>
    internal string CreatePromptField()
    {
        // Generovane jmeno je unikatni v ramci existujicich promennych; operator jej muze prepsat
        // v editaci bunky Nazev.
        var index = 1;
        // Picks the first Pole_n not taken, compared case-insensitively: with Pole_1 and pole_2
        // present it creates Pole_3. The new field is a required text field.
        while (CurrentDocument.PromptFields.Any(f => f.Name.Equals($"Pole_{index}", StringComparison.OrdinalIgnoreCase)))
            index++;

        var field = new PromptField
        {
            Name = $"Pole_{index}",
            FieldType = PromptFieldType.Text,
            IsRequired = true
        };
        // Added to the document model and to PromptFields. The collection change attaches the
        // rename handler and refreshes placeholders.
        CurrentDocument.PromptFields.Add(field);
        PromptFields.Add(new PromptFieldViewModel(field));
        // Make the new prompt name available in the "Insert placeholder" picker right away
        if (!DataSourceColumns.Contains(field.Name)) DataSourceColumns.Add(field.Name);
        MarkModified();
        return field.Name;
    }

    /// <summary>
    /// Attaches and detaches the rename handler as view models come and go, then rebuilds the
    /// design-time placeholder values.
    /// </summary>
    private void OnPromptFieldsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
        {
            foreach (PromptFieldViewModel vm in e.NewItems)
                vm.PropertyChanged += OnPromptFieldPropertyChanged;
        }
        if (e.OldItems != null)
        {
            foreach (PromptFieldViewModel vm in e.OldItems)
                vm.PropertyChanged -= OnPromptFieldPropertyChanged;
        }
        RefreshElementPlaceholderColumns();
    }

    /// <summary>
    /// After a rename, DataSourceColumns is pruned to system variables, text and barcode element
    /// names, data-source columns and current prompt names, so the old prompt name disappears; any
    /// other entry is dropped too. The new name is then appended if missing.
    /// </summary>
    private void OnPromptFieldPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Promenna prejmenovana: ponechat jen systemove promenne, jmena prvku, sloupce datoveho zdroje a jmena promennych.
        if (e.PropertyName == nameof(PromptFieldViewModel.Name))
        {
            var systemVarNames = GetSystemVariableNames();
            var elementColumns = Elements
                .Where(el => el is TextElementViewModel or BarcodeElementViewModel)
                .Select(el => el.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var promptNames = PromptFields
                .Select(p => p.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var keep = systemVarNames.Concat(elementColumns).Concat(_dataSourceColumnNames).Concat(promptNames).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var c in DataSourceColumns.Where(c => !keep.Contains(c)).ToList())
                DataSourceColumns.Remove(c);
            // Add prompt names which are just renamed
            foreach (var n in promptNames)
                if (!DataSourceColumns.Contains(n)) DataSourceColumns.Add(n);
        }
        RefreshElementPlaceholderColumns();
    }

    /// <summary>Vytvori promennou pro kazdy segment obsahu, ktery odkazuje na prompt pole,
    /// jez v CurrentDocument.PromptFields neexistuje, aby se pri tisku na nej operator zeptal.</summary>
    internal void EnsurePromptFieldsForReferencedSegments()
    {
        // Walks every element's content segments and, for each prompt-field segment whose name is
        // not yet a prompt field (case-insensitive), creates a required text field. Adding the
        // name to the set prevents duplicates when several elements use the same name, and the
        // document is marked modified only when something was created.
        var existing = new HashSet<string>(
            CurrentDocument.PromptFields.Select(p => p.Name),
            StringComparer.OrdinalIgnoreCase);
        bool anyAdded = false;
        foreach (var el in CurrentDocument.Elements)
        {
            foreach (var cs in ContentSources(el))
            {
                if (cs is null) continue;
                foreach (var seg in cs.Segments)
                {
                    if (seg.Kind != ContentSegmentKind.PromptField) continue;
                    var name = seg.FieldName;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (existing.Contains(name)) continue;
                    var field = new PromptField
                    {
                        Name = name,
                        FieldType = PromptFieldType.Text,
                        IsRequired = true
                    };
                    CurrentDocument.PromptFields.Add(field);
                    PromptFields.Add(new PromptFieldViewModel(field));
                    existing.Add(name);
                    anyAdded = true;
                }
            }
        }
        if (anyAdded)
            MarkModified();
    }

    /// <summary>
    /// Returns prompt fields whose {name} occurs in the given content.
    /// </summary>
    internal IReadOnlyList<PromptFieldViewModel> GetReferencedPromptFields(string? content)
    {
        // A plain case-insensitive search for the literal text {name}: content "Lot {pole_1}"
        // matches a prompt named Pole_1. Empty content or no prompts return an empty list without
        // searching.
        if (string.IsNullOrEmpty(content) || PromptFields.Count == 0)
            return Array.Empty<PromptFieldViewModel>();
        return PromptFields.Where(pf => !string.IsNullOrEmpty(pf.Name)
            && content.Contains("{" + pf.Name + "}", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>Vraci zdroje obsahu textoveho, caroveho a RFID prvku.</summary>
    internal static IEnumerable<ContentSource?> ContentSources(ElementBase el) =>
        el switch
        {
            TextElement te => [te.DataSource],
            BarcodeElement be => [be.DataSource],
            RfidElement re => [re.DataSource],
            _ => Array.Empty<ContentSource?>()
        };
    #endregion

    #region Old Commands

    /// <summary>
    /// The new-label dialog is prefilled with the active tab's printer. A cancel or a missing
    /// result changes nothing; otherwise the dialog's metadata and optional sheet layout become a
    /// new document in a new active tab.
    /// </summary>
    [RelayCommand]
    private void NewDocument()
    {
        // Take printer from the active tab so that newly opened document inherits it
        var activeMeta = ActiveTab?.Document?.Metadata;
        var printer = activeMeta?.PrinterName;
        var dlg = new NewLabelDialog(_printService, printer) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true || dlg.Result is null)
            return;

        var document = new LabelDocument { Metadata = dlg.Result, SheetLayout = dlg.SheetLayout };
        var tab = new DocumentTab { Document = document };
        AddAndActivateTab(tab);
        StatusText = Strings.Status_NewDocument;
        ScheduleZoomFit();
    }

    /// <summary>When true, the new-label dialog is not shown at startup.</summary>
    public bool SuppressStartupNewLabelDialog { get; set; }

    /// <summary>Shows NewLabelDialog at startup; the created document replaces the default one.</summary>
    public void ShowStartupNewLabelDialog()
    {
        // At startup the dialog's document replaces the default tab. The new tab is activated
        // before the old one is removed, so Tabs is never empty and the switch can save the old
        // state.
        if (SuppressStartupNewLabelDialog) return;
        var dlg = new NewLabelDialog(_printService, null) { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true || dlg.Result is null)
            return;
        var document = new LabelDocument { Metadata = dlg.Result, SheetLayout = dlg.SheetLayout };
        var tab = new DocumentTab { Document = document };
        var old = ActiveTab;
        AddAndActivateTab(tab);
        if (old is not null && !ReferenceEquals(old, tab)) Tabs.Remove(old);
        StatusText = Strings.Status_NewDocument;
        ScheduleZoomFit();
    }

    /// <summary>
    /// Fit-to-view needs the area measured by layout, so it is queued at Loaded priority. Without a
    /// running application (no dispatcher) it runs at once and falls back to 100 %.
    /// </summary>
    private void ScheduleZoomFit()
    {
        // Fit-to-view potřebuje bounds Viewboxu - naplní se až po průchodu layoutem,
        // proto spustit až po dokončení layoutu.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            // Bez aplikace (např. unit testy) – spustit synchronně.
            ZoomFitCommand.Execute(null);
            return;
        }
        dispatcher.BeginInvoke(
            new Action(() => ZoomFitCommand.Execute(null)),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Starts in a Templates folder next to the executable when that folder exists. Templates open
    /// with asTemplate set, so they get no file path and the first save asks where to save.
    /// </summary>
    [RelayCommand]
    private async Task OpenTemplateAsync()
    {
        var templatesDir = Path.Combine(AppContext.BaseDirectory, "Templates");
        var dialog = new OpenFileDialog
        {
            Title = Strings.Dialog_OpenTemplate_Title,
            Filter = Strings.Filter_Lpx
        };
        if (Directory.Exists(templatesDir)) dialog.InitialDirectory = templatesDir;
        if (dialog.ShowDialog() != true) return;
        await OpenFileAsync(dialog.FileName, asTemplate: true);
    }

    [RelayCommand]
    private async Task OpenDocumentAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = Strings.Dialog_Open_Title,
            Filter = Strings.Filter_Lpx
        };
        if (dialog.ShowDialog() != true) return;
        await OpenFileAsync(dialog.FileName, asTemplate: false);
    }

    /// <summary>
    /// Missing or blank paths are ignored. The untouched startup tab (only tab, no path, nothing to
    /// undo) is removed after the file opens, but only if another tab became active, so a failed
    /// open leaves it in place.
    /// </summary>
    public async Task OpenFromCommandLineAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;
        // Don't duplicate the default untouched tab so that opening a file via command line
        // replaces the empty tab instead of creating a new one beside it.
        var bootstrapTab = Tabs.Count == 1
            && Tabs[0].FilePath is null
            && !Tabs[0].UndoRedo.CanUndo
                ? Tabs[0]
                : null;
        await OpenFileAsync(filePath, asTemplate: false);
        if (bootstrapTab is not null && !ReferenceEquals(ActiveTab, bootstrapTab))
            Tabs.Remove(bootstrapTab);
    }

    /// <summary>
    /// A normal open of a path already open in a tab (compared case-insensitively) only activates
    /// that tab. Templates always open a new tab, and any failure is reported in a message box
    /// instead of being thrown.
    /// </summary>
    private async Task OpenFileAsync(string filePath, bool asTemplate)
    {
        try
        {
            if (!asTemplate)
            {
                var existing = Tabs.FirstOrDefault(t =>
                    string.Equals(t.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
                if (existing is not null)
                {
                    ActiveTab = existing;
                    StatusText = string.Format(Strings.Status_Opened, filePath);
                    return;
                }
            }

            // The document is loaded first, and its embedded image assets are then copied into the
            // asset provider so image elements can display once their view models are created.
            var loaded = await _lpxFileService.LoadAsync(filePath);
            // Load all embedded image assets into the image asset provider so they display correctly.
            await PopulateImageAssetsFromFileAsync(filePath, loaded).ConfigureAwait(true);

            var tab = new DocumentTab
            {
                Document = loaded,
                FilePath = asTemplate ? null : filePath,
                DataSource = loaded.DataSource.Type != DataSourceType.None ? loaded.DataSource : null
            };
            AddAndActivateTab(tab);
            StatusText = string.Format(Strings.Status_Opened, filePath);
            ScheduleZoomFit();
        }
        catch (Exception ex)
        {
            ShowError(Strings.Error_OpenFailed, ex);
        }
    }

    /// <summary>
    /// Documents without a path go through Save As; others are written straight to their current
    /// path.
    /// </summary>
    [RelayCommand]
    private async Task SaveDocumentAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentFilePath))
        {
            await SaveDocumentAsAsync();
            return;
        }
        await SaveToPathAsync(_currentFilePath);
    }

    /// <summary>
    /// The file name is prefilled from the label name, with .lpx as the default extension;
    /// cancelling the dialog saves nothing.
    /// </summary>
    [RelayCommand]
    private async Task SaveDocumentAsAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = Strings.Dialog_Save_Title,
            Filter = Strings.Filter_Lpx,
            FileName = CurrentDocument.Metadata.Name,
            DefaultExt = ".lpx"
        };
        if (dialog.ShowDialog() != true) return;
        await SaveToPathAsync(dialog.FileName);
    }

    /// <summary>
    /// Warns that the trial has expired. Returns true when the action may continue.
    /// </summary>
    private bool WarnIfTrialExpired()
    {
        // Returns true at once while the trial is valid. After expiry, only a Yes answer lets the
        // export or print go ahead.
        if (!_trialService.IsExpired) return true;
        var answer = ThemedMessageBox.Show(
            "Zkušební verze ZaltaNor vypršela.\n\nVýstup bude obsahovat vodoznak ZaltaNor TRIAL.\nPokračovat?",
            "Zkušební verze", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        return answer == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Needs a printer in the document metadata, since the output comes from that printer's driver.
    /// It writes one copy to the chosen file and, on success, advances counters so the next export
    /// or print continues the sequence.
    /// </summary>
    [RelayCommand]
    private async Task ExportDriverDataAsync()
    {
        if (!WarnIfTrialExpired()) return;
        var printerName = CurrentDocument.Metadata?.PrinterName;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            ThemedMessageBox.Show(
                "Nejprve vyber tiskárnu ve vlastnostech etikety nebo v dialogu \"Nová etiketa\".",
                "Export tiskového výstupu", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var saveDialog = new SaveFileDialog
        {
            Title = "Uložit výstup ovladače (ZPL / PCL / PS)",
            Filter = "ZPL (*.zpl)|*.zpl|Prn (*.prn)|*.prn|Všechny soubory (*.*)|*.*",
            FileName = (string.IsNullOrWhiteSpace(CurrentDocument.Metadata.Name) ? "etiketa" : CurrentDocument.Metadata.Name) + ".zpl",
            DefaultExt = ".zpl"
        };
        if (saveDialog.ShowDialog() != true) return;

        try
        {
            StatusText = "Exportuji tiskový výstup…";
            // Passes no placeholder data and a single copy, together with the expiry flag.
            await _printService.ExportDriverDataAsync(CurrentDocument, null, printerName, saveDialog.FileName, 1, null, _trialService.IsExpired).ConfigureAwait(true);
            StatusText = "Výstup uložen: " + saveDialog.FileName;

            // After a successful export, advance counters so that repeated exports and prints
            // do not repeat values. Applied to every counter text element.
            AdvanceElementCounters(CurrentDocument);
            RefreshElementPreviews();
        }
        catch (Exception ex)
        {
            ShowError("Export tiskového výstupu selhal", ex);
        }
    }

    /// <summary>
    /// Builds the ZPL text in memory for one label from the current document, with no placeholder
    /// data, and writes it in one call. A LicenseException gets its own notice instead of the
    /// generic error.
    /// </summary>
    [RelayCommand]
    private async Task ExportZplNativeAsync()
    {
        if (!WarnIfTrialExpired()) return;
        var saveDialog = new SaveFileDialog
        {
            Title = "Uložit nativní ZPL",
            Filter = "ZPL (*.zpl)|*.zpl|Text (*.txt)|*.txt|Všechny soubory (*.*)|*.*",
            FileName = (string.IsNullOrWhiteSpace(CurrentDocument.Metadata.Name) ? "etiketa" : CurrentDocument.Metadata.Name) + ".zpl",
            DefaultExt = ".zpl"
        };
        if (saveDialog.ShowDialog() != true) return;

        try
        {
            StatusText = "Generuji ZPL…";
            var exporter = new ZaltaNor.Engine.Printing.ZplExporter(CurrentDocument, null, _trialService.IsExpired);
            var zpl = exporter.Generate(1);
            await File.WriteAllTextAsync(saveDialog.FileName, zpl).ConfigureAwait(true);
            RefreshElementPreviews();
            MarkModified();
            StatusText = "ZPL uloženo: " + saveDialog.FileName;
        }
        catch (LicenseException lexExpm)
        {
            ShowLicenseRefused(lexExpm);
            StatusText = string.Empty;
        }
        catch (Exception ex)
        {
            ShowError("Export ZPL selhal", ex);
        }
    }

    /// <summary>
    /// PDF export of the current document. A LicenseException shows the license notice and clears
    /// the status; other failures show the generic export error.
    /// </summary>
    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        if (!WarnIfTrialExpired()) return;
        var dialog = new SaveFileDialog
        {
            Title = Strings.Dialog_ExportPdf_Title,
            Filter = Strings.Filter_Pdf,
            FileName = CurrentDocument.Metadata.Name,
            DefaultExt = ".pdf"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            StatusText = Strings.Status_Exporting;
            await _pdfExportService.ExportAsync(CurrentDocument, dialog.FileName, null, _trialService.IsExpired);
            StatusText = string.Format(Strings.Status_Exported, dialog.FileName);
        }
        catch (LicenseException lexPdf)
        {
            ShowLicenseRefused(lexPdf);
            StatusText = string.Empty;
        }
        catch (Exception ex)
        {
            ShowError(Strings.Error_ExportFailed, ex);
        }
    }

    /// <summary>
    /// Order matters: trial check, print dialog, creation of prompt fields referenced only in
    /// content, the prompt dialog, saving the chosen printer, then printing. Cancelling either
    /// dialog stops before anything is sent.
    /// </summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        if (!WarnIfTrialExpired()) return;
        var defaultPrinter = CurrentDocument.Metadata?.PrinterName;
        var dialog = new PrintDialog(_printService, _currentDataSource, defaultPrinter, CurrentDocument.SheetLayout) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        // Ask the operator for prompt values (including prompts referenced only in content).
        EnsurePromptFieldsForReferencedSegments();
        Dictionary<string, string>? promptValues = null;
        if (CurrentDocument.PromptFields.Count > 0)
        {
            var promptDialog = new PrintPromptDialog(CurrentDocument.PromptFields) { Owner = Application.Current.MainWindow };
            if (promptDialog.ShowDialog() != true) return;
            promptValues = promptDialog.Values;
        }
        _printPromptValues = promptValues;

        // Persist printer chosen in print dialog to document metadata.
        if (!string.IsNullOrWhiteSpace(dialog.SelectedPrinter)
            && !string.Equals(CurrentDocument.Metadata.PrinterName, dialog.SelectedPrinter, StringComparison.Ordinal))
        {
            // Written straight into the metadata instead of through LabelPrinterName, so choosing
            // a printer here does not start the DPI lookup.
            CurrentDocument.Metadata.PrinterName = dialog.SelectedPrinter;
            MarkModified();
        }

        try
        {
            StatusText = Strings.Status_Printing;
            // A sheet layout takes precedence over a data source. The data-source batch runs only
            // when the dialog asks for it and a real data source is configured; otherwise a single
            // label is printed in the requested number of copies.
            if (CurrentDocument.SheetLayout is not null)
            {
                await PrintSheetAsync(dialog).ConfigureAwait(true);
            }
            else if (dialog.UseDataSource && _currentDataSource is not null && _currentDataSource.Type != DataSourceType.None)
            {
                await PrintBatchAsync(dialog).ConfigureAwait(true);
            }
            else
            {
                var placeholders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (promptValues is not null)
                    foreach (var kvp in promptValues) placeholders[kvp.Key] = kvp.Value;
                // The copy count is at least 1 even if the dialog reports 0.
                var copies = Math.Max(1, dialog.Copies);
                var progress = new PrintProgressWindow(copies) { Owner = Application.Current.MainWindow };
                progress.Show();
                try
                {
                    await _printService.PrintAsync(CurrentDocument, placeholders, dialog.SelectedPrinter, copies,
                        onBeforePage: pageIndex =>
                        {
                            progress.SetCurrent(pageIndex);
                            // The callback advances counters before every label after the first, and
                            // one more advance follows the job. With 3 copies a counter at 10 with
                            // step 1 is advanced twice during the job and ends at 13, ready for the
                            // next print.
                            if (pageIndex > 0) AdvanceElementCounters(CurrentDocument);
                        },
                        addWatermark: _trialService.IsExpired).ConfigureAwait(true);
                }
                finally
                {
                    progress.Close();
                }
                AdvanceElementCounters(CurrentDocument);
                RefreshElementPreviews();
                MarkModified();
            }
            StatusText = Strings.Status_Printed;
        }
        catch (LicenseException lex)
        {
            ShowLicenseRefused(lex);
            StatusText = string.Empty;
        }
        catch (Exception ex)
        {
            ShowError(Strings.Error_PrintFailed, ex);
        }
    }

    /// <summary>
    /// Each data-source row becomes a case-insensitive dictionary keyed by the trimmed column name,
    /// and DBNull values convert to empty strings.
    /// </summary>
    private async Task PrintBatchAsync(PrintDialog dialog)
    {
        // Batch print: one label per datasource row, optionally limited to the rows selected in the dialog.
        var provider = new ZaltaNor.Engine.Data.DataProviderFactory(Microsoft.Data.SqlClient.SqlClientFactory.Instance).CreateProvider(_currentDataSource!.Type);
        var dataTable = await provider.GetDataAsync(_currentDataSource!).ConfigureAwait(true);

        var allRows = new List<IReadOnlyDictionary<string, string>>(dataTable.Rows.Count);
        foreach (System.Data.DataRow row in dataTable.Rows)
        {
            var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Data.DataColumn col in dataTable.Columns)
                data[col.ColumnName.Trim()] = row[col]?.ToString() ?? string.Empty;
            allRows.Add(data);
        }

        // If the dialog provided a selection of row indexes, apply it. Otherwise all rows are printed.
        var selected = dialog.SelectedRowIndices;
        // Selected indices outside the table are skipped silently. Rows print in selection order,
        // and a repeated index prints its row again.
        var rowsToPrint = selected.Count > 0
            ? selected.Where(i => i >= 0 && i < allRows.Count).Select(i => allRows[i]).ToList()
            : allRows;

        // Copies are applied per row (row by row), each row printed N times.
        var copiesPerRow = Math.Max(1, dialog.Copies);
        // One print job per row with N copies. Counters advance within the row as in the
        // single-label path and once more after each row: 2 rows × 2 copies starting at 1 with
        // step 1 end at 5.
        var progress = new PrintProgressWindow(rowsToPrint.Count * copiesPerRow) { Owner = Application.Current.MainWindow };
        progress.Show();
        try
        {
            for (int i = 0; i < rowsToPrint.Count; i++)
            {
                var placeholders = WithPromptValues(rowsToPrint[i]);
                var pagesBefore = i * copiesPerRow;
                await _printService.PrintAsync(CurrentDocument, placeholders, dialog.SelectedPrinter, copiesPerRow,
                    onBeforePage: pageIndex =>
                    {
                        progress.SetCurrent(pagesBefore + pageIndex);
                        if (pageIndex > 0) AdvanceElementCounters(CurrentDocument);
                    },
                    addWatermark: _trialService.IsExpired).ConfigureAwait(true);
                // Advance counter after each row so the whole sequence runs without repeats.
                AdvanceElementCounters(CurrentDocument);
            }
        }
        finally
        {
            progress.Close();
        }
        RefreshElementPreviews();
        MarkModified();
    }

    /// <summary>
    /// Builds one flat list with an entry per label position: a data row, or null for the plain
    /// label. The sheet print service places the entries starting at the dialog's start column and
    /// row, so a partly used sheet can be reused. Counters are not advanced on this path.
    /// </summary>
    private async Task PrintSheetAsync(PrintDialog dialog)
    {
        var layout = CurrentDocument.SheetLayout!;
        var labelDataList = new List<IReadOnlyDictionary<string, string>?>();

        if (dialog.UseDataSource && _currentDataSource is not null && _currentDataSource.Type != DataSourceType.None)
        {
            var provider = new ZaltaNor.Engine.Data.DataProviderFactory(Microsoft.Data.SqlClient.SqlClientFactory.Instance).CreateProvider(_currentDataSource.Type);
            var dataTable = await provider.GetDataAsync(_currentDataSource).ConfigureAwait(true);

            var allRows = new List<IReadOnlyDictionary<string, string>>(dataTable.Rows.Count);
            foreach (System.Data.DataRow row in dataTable.Rows)
            {
                var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (System.Data.DataColumn col in dataTable.Columns)
                    data[col.ColumnName.Trim()] = row[col]?.ToString() ?? string.Empty;
                allRows.Add(data);
            }

            // Apply row selection from dialog.
            var selected = dialog.SelectedRowIndices;
            var rowsToPrint = selected.Count > 0
                ? selected.Where(i => i >= 0 && i < allRows.Count).Select(i => allRows[i]).ToList()
                : allRows;

            // Copies labels per row, row by row, so copies of one row are not interleaved with the next rows.
            var copies = Math.Max(1, dialog.Copies);
            // Copies of a row stay together: rows A and B with 2 copies give A, A, B, B.
            foreach (var row in rowsToPrint)
            {
                for (var i = 0; i < copies; i++)
                    labelDataList.Add(WithPromptValues(row));
            }
        }
        else
        {
            // No datasource — the same label on all positions (Copies = how many positions).
            var copies = Math.Max(1, dialog.Copies);
            // Without data the copy count is the number of positions filled with the same label.
            for (var i = 0; i < copies; i++)
                labelDataList.Add(WithPromptValues(null));
        }

        await _printService.PrintSheetAsync(CurrentDocument, layout, labelDataList, dialog.SelectedPrinter, _trialService.IsExpired, dialog.StartColumn, dialog.StartRow).ConfigureAwait(true);

        // Re-render previews of text elements
        RefreshElementPreviews();
        MarkModified();
    }

    private IReadOnlyDictionary<string, string>? WithPromptValues(IReadOnlyDictionary<string, string>? row)
    {
        if (_printPromptValues is null) return row;
        var merged = row is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(row, StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in _printPromptValues) merged[kvp.Key] = kvp.Value;
        return merged;
    }

    /// <summary>
    /// Only text element previews are re-rendered, since counter values show up in text content.
    /// </summary>
    private void RefreshElementPreviews()
    {
        foreach (var el in Elements)
        {
            if (el is TextElementViewModel tvm)
                tvm.RefreshPreview();
        }
    }

    /// <summary>
    /// Adds each enabled text counter's step to its current value on the model: 100 with step 5
    /// becomes 105. Elements of other types and disabled counters are left alone.
    /// </summary>
    private static void AdvanceElementCounters(LabelDocument document)
    {
        foreach (var el in document.Elements)
        {
            if (el is TextElement te && te.CounterEnabled)
            {
                te.CounterCurrentValue += te.CounterStep;
            }
        }
    }

    /// <summary>
    /// The chosen definition is stored both in the field and in the document, so it is saved with
    /// the file. The placeholder columns are then reloaded from it.
    /// </summary>
    [RelayCommand]
    private async Task ConfigureDataSource()
    {
        var dialog = new DataSourceDialog(_currentDataSource) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true || dialog.Result is null)
            return;

        _currentDataSource = dialog.Result;
        CurrentDocument.DataSource = dialog.Result;
        MarkModified();
        StatusText = Strings.Status_DataSourceConfigured;

        await RefreshDataSourceColumnsAsync(_currentDataSource).ConfigureAwait(true);
    }

    /// <summary>
    /// Works only on a selected text element. The dialog result overwrites the counter settings,
    /// resets the current value to the start value and enables the counter.
    /// </summary>
    [RelayCommand]
    private void ConfigureCounter()
    {
        var vm = SelectedElement as TextElementViewModel;
        if (vm is null)
        {
            ThemedMessageBox.Show("Nejprve vyberte textový prvek, který má být čítačem.",
                "Nastavení čítače", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var te = (TextElement)vm.Model;
        var dialog = new CounterDialog(te) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        var (startValue, increment, prefix, suffix, padding) = dialog.Result;
        te.CounterCurrentValue = startValue;
        te.CounterStep = increment;
        te.CounterPrefix = prefix;
        te.CounterSuffix = suffix;
        te.CounterPadding = padding;
        te.CounterEnabled = true;

        // Append the counter token to the text unless it is already present.
        if (!te.Content.Contains("{_Counter}", StringComparison.OrdinalIgnoreCase)
            && !te.Content.Contains("{_Čítač}", StringComparison.OrdinalIgnoreCase))
        {
            // The token is set through the view model so the text and preview update. It is
            // appended only when neither the English nor the localized counter token is already
            // present, compared case-insensitively.
            vm.Content = string.IsNullOrEmpty(te.Content) ? "{_Counter}" : te.Content + "{_Counter}";
        }

        vm.RefreshPreview();
        MarkModified();
        StatusText = "Nastavení čítače uloženo.";
    }

    /// <summary>
    /// CanExecute mirrors the stack, but the method checks again because it can also be called
    /// directly. The description is read before undoing, since afterwards it names the next step.
    /// The document is marked modified even if the undo returns it to its saved state.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndoAction))]
    private void Undo()
    {
        if (!_undoRedo.CanUndo)
        {
            StatusText = Strings.Status_UndoNotAvailable;
            return;
        }

        var description = _undoRedo.NextUndoDescription;
        _undoRedo.Undo();
        MarkModified();
        StatusText = description is not null
            ? string.Format(Strings.Status_Undo, description)
            : Strings.Status_UndoNotAvailable;
    }

    /// <summary>
    /// Same pattern as Undo: the description is taken before the redo moves the stack.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRedoAction))]
    private void Redo()
    {
        if (!_undoRedo.CanRedo)
        {
            StatusText = Strings.Status_RedoNotAvailable;
            return;
        }

        var description = _undoRedo.NextRedoDescription;
        _undoRedo.Redo();
        MarkModified();
        StatusText = description is not null
            ? string.Format(Strings.Status_Redo, description)
            : Strings.Status_RedoNotAvailable;
    }

    /// <summary>
    /// Acts on the whole multi-selection when it has more than one item, otherwise on the primary
    /// element. Models are matched by Id, and any without a model are skipped. Several removals
    /// become one composite so a single undo restores them all; the selection is cleared before the
    /// removal runs.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void Delete()
    {
        if (SelectedElement is null) return;

        var targets = SelectedElements.Count > 1
            ? SelectedElements.ToList()
            : new List<ElementViewModelBase> { SelectedElement };

        // Build individual remove commands for each target
        var removeCommands = new List<IUndoableCommand>();
        foreach (var vm in targets)
        {
            var model = CurrentDocument.Elements.FirstOrDefault(e => e.Id == vm.Id);
            if (model is null) continue;
            removeCommands.Add(new RemoveElementCommand(CurrentDocument, Elements, model, vm));
        }

        if (removeCommands.Count == 0) return;

        // Clear multi-selection state
        SelectedElements.Clear();
        SelectedElement = null;

        // Execute as a single composite for undo/redo (multi-select remove = one undo)
        IUndoableCommand command = removeCommands.Count == 1
            ? removeCommands[0]
            : new CompositeCommand($"Delete {removeCommands.Count} elements", removeCommands);
        _undoRedo.Execute(command);
        MarkModified();
        StatusText = Strings.Status_Deleted;
    }

    /// <summary>
    /// Same target rule as Delete; only the clipboard is filled, and the document is unchanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void Copy()
    {
        if (SelectedElement is null) return;
        var targets = SelectedElements.Count > 1
            ? SelectedElements.ToList()
            : new List<ElementViewModelBase> { SelectedElement };
        _clipboard.Copy(targets);
        StatusText = Strings.Status_Copied;
    }

    /// <summary>
    /// The targets are handed to the clipboard before they are removed. The removal then follows
    /// Delete's rules and is one undo step.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void Cut()
    {
        if (SelectedElement is null) return;
        var targets = SelectedElements.Count > 1
            ? SelectedElements.ToList()
            : new List<ElementViewModelBase> { SelectedElement };
        _clipboard.Cut(targets);

        var removeCommands = new List<IUndoableCommand>();
        foreach (var vm in targets)
        {
            var model = CurrentDocument.Elements.FirstOrDefault(e => e.Id == vm.Id);
            if (model is null) continue;
            removeCommands.Add(new RemoveElementCommand(CurrentDocument, Elements, model, vm));
        }

        if (removeCommands.Count == 0) return;

        SelectedElements.Clear();
        SelectedElement = null;

        IUndoableCommand command = removeCommands.Count == 1
            ? removeCommands[0]
            : new CompositeCommand($"Cut {removeCommands.Count} elements", removeCommands);
        _undoRedo.Execute(command);
        MarkModified();
        StatusText = Strings.Status_Cut;
    }

    /// <summary>
    /// Each pasted model gets a view model, and models whose type has none are skipped. All adds
    /// run as one undo step, and the pasted elements become the new multi-selection with the last
    /// one primary.
    /// </summary>
    [RelayCommand]
    private void Paste()
    {
        var cloned = _clipboard.Paste();
        if (cloned is null || cloned.Count == 0)
        {
            StatusText = Strings.Status_NothingToPaste;
            return;
        }

        var addCommands = new List<IUndoableCommand>();
        var addedVms = new List<ElementViewModelBase>();
        foreach (var model in cloned)
        {
            var vm = CreateElementViewModel(model);
            if (vm is null) continue;
            addCommands.Add(new AddElementCommand(CurrentDocument, Elements, model, vm));
            addedVms.Add(vm);
        }

        if (addCommands.Count == 0) return;

        IUndoableCommand command = addCommands.Count == 1
            ? addCommands[0]
            : new CompositeCommand($"Paste {addCommands.Count} elements", addCommands);
        _undoRedo.Execute(command);

        // Select all newly pasted elements (multi-select)
        SelectedElements.Clear();
        foreach (var vm in addedVms)
            SelectedElements.Add(vm);
        if (addedVms.Count > 0)
            SelectedElement = addedVms[^1];
        MarkModified();
        StatusText = string.Format(Strings.Status_Pasted, cloned.Count);
    }

    #endregion

    #region Alignment

    /// <summary>
    /// Each align command hands AlignmentService's function to ExecuteAlignCommand, which runs the
    /// returned command through the undo service.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void AlignLeft()
    {
        ExecuteAlignCommand((elems, cw, ch) => AlignmentService.AlignLeft(elems, cw, ch));
    }

    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void AlignCenter()
    {
        ExecuteAlignCommand((elems, cw, ch) => AlignmentService.AlignCenter(elems, cw, ch));
    }

    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void AlignRight()
    {
        ExecuteAlignCommand((elems, cw, ch) => AlignmentService.AlignRight(elems, cw, ch));
    }

    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void AlignTop()
    {
        ExecuteAlignCommand((elems, cw, ch) => AlignmentService.AlignTop(elems, cw, ch));
    }

    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void AlignMiddle()
    {
        ExecuteAlignCommand((elems, cw, ch) => AlignmentService.AlignMiddle(elems, cw, ch));
    }

    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void AlignBottom()
    {
        ExecuteAlignCommand((elems, cw, ch) => AlignmentService.AlignBottom(elems, cw, ch));
    }

    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void DistributeHorizontally()
    {
        // Distribution needs only the elements, so the label dimensions are ignored.
        ExecuteAlignCommand((elems, _, _) => AlignmentService.DistributeHorizontally(elems));
    }

    [RelayCommand(CanExecute = nameof(HasSelectedElement))]
    private void DistributeVertically()
    {
        ExecuteAlignCommand((elems, _, _) => AlignmentService.DistributeVertically(elems));
    }

    /// <summary>
    /// Targets follow the same rule as Delete. The label size is passed in mm, the same unit as
    /// element positions, and the command's own description goes into the status line.
    /// </summary>
    private void ExecuteAlignCommand(Func<IList<ElementViewModelBase>, double, double, IUndoableCommand> alignFn)
    {
        if (SelectedElement is null) return;
        var targets = SelectedElements.Count > 1
            ? SelectedElements.ToList()
            : new List<ElementViewModelBase> { SelectedElement };

        var canvasWidth = CurrentDocument.Metadata.Width;
        var canvasHeight = CurrentDocument.Metadata.Height;

        var command = alignFn(targets, canvasWidth, canvasHeight);
        _undoRedo.Execute(command);
        MarkModified();
        StatusText = string.Format(Strings.Status_Aligned, command.Description);
    }

    #endregion

    #region Zoom

    /// <summary>
    /// The sum is rounded to 2 decimals to remove floating-point drift, so 0.1 plus 0.2 stays 0.3
    /// rather than 0.30000000000000004; the result is capped at 8.0.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanZoomIn))]
    private void ZoomIn()
    {
        // Krok 10 % .. 800 % (multiplikátor 0.1 .. 8.0).
        ZoomLevel = Math.Min(ZoomMax, Math.Round(ZoomLevel + ZoomStep, 2));
        NotifyZoomCommandsChanged();
    }

    [RelayCommand(CanExecute = nameof(CanZoomOut))]
    private void ZoomOut()
    {
        ZoomLevel = Math.Max(ZoomMin, Math.Round(ZoomLevel - ZoomStep, 2));
        NotifyZoomCommandsChanged();
    }

    /// <summary>
    /// Subtracts an 80 px margin from the available area, takes the smaller of the two ratios so
    /// the whole label fits, and uses 95 % of it. With 1000 × 600 px available and a 100 × 50 mm
    /// label (about 378 × 189 px), the ratios are 2.43 and 2.75, giving 2.31.
    /// </summary>
    [RelayCommand]
    private void ZoomFit()
    {
        // Scale the label to 95 % of the available area (minus a margin), clamped to the zoom limits.
        // Without known area dimensions fall back to 100 %.
        var canvasW = CanvasWidth;
        var canvasH = CanvasHeight;

        if (AvailableCanvasWidth > 0 && AvailableCanvasHeight > 0 && canvasW > 0 && canvasH > 0)
        {
            var usableW = Math.Max(1, AvailableCanvasWidth - 80);
            var usableH = Math.Max(1, AvailableCanvasHeight - 80);
            var fit = Math.Min(usableW / canvasW, usableH / canvasH) * 0.95;
            ZoomLevel = Math.Clamp(Math.Round(fit, 2), ZoomMin, ZoomMax);
        }
        else
        {
            ZoomLevel = ZoomFitDefault;
        }
        NotifyZoomCommandsChanged();
    }
    /// <summary>
    /// CanExecute predicates for the generated commands; they are re-evaluated through
    /// NotifySelectionCommands, NotifyZoomCommandsChanged and OnUndoRedoStateChanged.
    /// </summary>
    private bool HasSelectedElement() => SelectedElement is not null;

    private bool CanZoomIn() => ZoomLevel < ZoomMax;
    private bool CanZoomOut() => ZoomLevel > ZoomMin;
    private bool CanUndoAction() => _undoRedo.CanUndo;
    private bool CanRedoAction() => _undoRedo.CanRedo;

    #endregion

    #region Selection

    /// <summary>
    /// Toggle element in/out of multi-selection (Ctrl+click).
    /// Syncs IsSelected on ViewModels.
    /// </summary>
    public void ToggleElementSelection(ElementViewModelBase element)
    {
        // Writes the backing field and raises the notification by hand, so
        // OnSelectedElementChanged is skipped and IsSelected changes only on the toggled element.
        // Removing an element makes the last remaining one primary, or none.
        if (SelectedElements.Contains(element))
        {
            SelectedElements.Remove(element);
            element.IsSelected = false;
            _selectedElement = SelectedElements.Count > 0 ? SelectedElements[^1] : null;
            OnPropertyChanged(nameof(SelectedElement));
        }
        else
        {
            SelectedElements.Add(element);
            element.IsSelected = true;
            _selectedElement = element;
            OnPropertyChanged(nameof(SelectedElement));
        }
        // Needed because the skipped change handler would otherwise have refreshed the commands.
        NotifySelectionCommands();
    }

    /// <summary>Select single element, replacing everything else.</summary>
    public void SelectSingle(ElementViewModelBase? element)
    {
        // A null argument clears the selection entirely.
        SelectedElements.Clear();
        if (element is not null)
            SelectedElements.Add(element);
        SelectedElement = element;
    }

    private void NotifySelectionCommands()
    {
        DeleteCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
        CutCommand.NotifyCanExecuteChanged();
        AlignLeftCommand.NotifyCanExecuteChanged();
        AlignCenterCommand.NotifyCanExecuteChanged();
        AlignRightCommand.NotifyCanExecuteChanged();
        AlignTopCommand.NotifyCanExecuteChanged();
        AlignMiddleCommand.NotifyCanExecuteChanged();
        AlignBottomCommand.NotifyCanExecuteChanged();
        DistributeHorizontallyCommand.NotifyCanExecuteChanged();
        DistributeVerticallyCommand.NotifyCanExecuteChanged();
        Rotate90Command.NotifyCanExecuteChanged();
        Rotate180Command.NotifyCanExecuteChanged();
        Rotate270Command.NotifyCanExecuteChanged();
    }

    #endregion

    #region Property change handlers

    /// <summary>
    /// Every label and sheet property reads through CurrentDocument, so all of them are re-raised.
    /// Outside a tab switch the new document is also stored into the active tab, keeping the two in
    /// step.
    /// </summary>
    partial void OnCurrentDocumentChanged(LabelDocument value)
    {
        OnPropertyChanged(nameof(CanvasWidth));
        OnPropertyChanged(nameof(CanvasHeight));
        OnPropertyChanged(nameof(LabelName));
        OnPropertyChanged(nameof(LabelWidthMm));
        OnPropertyChanged(nameof(LabelHeightMm));
        OnPropertyChanged(nameof(LabelDpi));
        OnPropertyChanged(nameof(LabelMarginLeft));
        OnPropertyChanged(nameof(LabelMarginTop));
        OnPropertyChanged(nameof(LabelMarginRight));
        OnPropertyChanged(nameof(LabelMarginBottom));
        OnPropertyChanged(nameof(LabelPrinterName));
        OnPropertyChanged(nameof(UseSheetLayout));
        OnPropertyChanged(nameof(SheetColumns));
        OnPropertyChanged(nameof(SheetRows));
        OnPropertyChanged(nameof(SheetWidthMm));
        OnPropertyChanged(nameof(SheetHeightMm));
        OnPropertyChanged(nameof(SheetGapH));
        OnPropertyChanged(nameof(SheetGapV));
        OnPropertyChanged(nameof(SheetMarginL));
        OnPropertyChanged(nameof(SheetMarginT));
        OnPropertyChanged(nameof(LabelsPerSheet));
        if (!_isSwitchingTab && _activeTab is not null)
            _activeTab.Document = value;
    }

    /// <summary>
    /// During a tab switch the tab itself is the source of the value, so writing it back is
    /// skipped.
    /// </summary>
    partial void OnIsModifiedChanged(bool value)
    {
        if (_isSwitchingTab) return;
        if (_activeTab is not null)
            _activeTab.IsModified = value;
    }

    /// <summary>
    /// ZoomScale and ZoomPercent are both derived from ZoomLevel, and the zoom buttons' limits
    /// depend on it.
    /// </summary>
    partial void OnZoomLevelChanged(double value)
    {
        NotifyZoomCommandsChanged();
        OnPropertyChanged(nameof(ZoomScale));
        OnPropertyChanged(nameof(ZoomPercent));
    }

    partial void OnCurrentToolChanged(string value)
    {
        OnPropertyChanged(nameof(IsSelectToolActive));
        OnPropertyChanged(nameof(IsTextToolActive));
        OnPropertyChanged(nameof(IsRichTextToolActive));
        OnPropertyChanged(nameof(IsBarcodeToolActive));
        OnPropertyChanged(nameof(IsShapeToolActive));
        OnPropertyChanged(nameof(IsImageToolActive));
        OnPropertyChanged(nameof(IsLineToolActive));
    }

    /// <summary>
    /// A view model counts as selected when it is in the multi-selection or is the new primary
    /// element; the commands that need a selection are then re-evaluated.
    /// </summary>
    partial void OnSelectedElementChanged(ElementViewModelBase? value)
    {
        foreach (var el in Elements)
            el.IsSelected = SelectedElements.Contains(el) || el == value;
        NotifySelectionCommands();
    }

    /// <summary>
    /// Saves the live state into the old tab, moves the undo subscription to the new tab's stack,
    /// rebuilds the placeholder columns, loads the new document and its view models, then reloads
    /// data-source columns. The guard blocks write-back and nested switches, and the finally clears
    /// it on every path, including the early return.
    /// </summary>
    partial void OnActiveTabChanged(DocumentTab? oldValue, DocumentTab? newValue)
    {
        if (_isSwitchingTab) return;
        _isSwitchingTab = true;
        try
        {
            if (oldValue is not null)
            {
                oldValue.Document = CurrentDocument;
                oldValue.FilePath = _currentFilePath;
                oldValue.IsModified = IsModified;
                oldValue.ZoomLevel = ZoomLevel;
                oldValue.DataSource = _currentDataSource;
            }
            // A null new tab only saves the old tab's state; the finally still resets the guard.
            if (newValue is null) return;

            // The old stack is unsubscribed before the reference changes, so background tabs
            // cannot toggle the Undo and Redo buttons.
            _undoRedo.StateChanged -= OnUndoRedoStateChanged;
            _undoRedo = newValue.UndoRedo;
            WireUndoRedo();

            _currentFilePath = newValue.FilePath;
            _currentDataSource = newValue.DataSource;
            // The columns are rebuilt from scratch. Element names come back through the Elements
            // change handler during SyncElementsFromDocument, and prompt names through
            // RefreshPromptFieldColumns.
            DataSourceColumns.Clear();
            AddSystemVariablesToColumns();
            CurrentDocument = newValue.Document;
            IsModified = newValue.IsModified;
            ZoomLevel = newValue.ZoomLevel;
            // Cleared before the sync, so no view model from the previous document stays selected.
            SelectedElements.Clear();
            SelectedElement = null;
            SyncElementsFromDocument();
            UndoCommand.NotifyCanExecuteChanged();
            RedoCommand.NotifyCanExecuteChanged();
            newValue.RefreshDisplayName();

            var dataSource = _currentDataSource;
            if (dataSource is not null && dataSource.Type != DataSourceType.None)
            {
                // Fire-and-forget. The refresh finishes with its own placeholder update, so the
                // early return skips the one below.
                _ = RefreshDataSourceColumnsAsync(_currentDataSource!);
                return;
            }
            // No data source: drop any first-row values left from the previous tab before
            // rebuilding the placeholders.
            _dataSourceFirstRow.Clear();
            _dataSourceColumnNames.Clear();
            RefreshElementPlaceholderColumns();
        }
        finally
        {
            _isSwitchingTab = false;
        }
    }

    #endregion

    #region Helpers
    /// <summary>
    /// Only the name and size are set, to the defaults; everything else keeps the LabelDocument
    /// defaults.
    /// </summary>
    private static LabelDocument CreateDefaultDocument() => new()
    {
        Metadata =
        {
            Name = Strings.Document_DefaultName,
            Width = DefaultLabelWidthMm,
            Height = DefaultLabelHeightMm
        }
    };

    /// <summary>
    /// Every Add raises the Elements change handler, so placeholder columns are refreshed per
    /// element. Elements whose type has no view model are not shown, but stay in the document.
    /// </summary>
    private void SyncElementsFromDocument()
    {
        Elements.Clear();
        SelectedElement = null;
        foreach (var element in CurrentDocument.Elements)
        {
            var vm = CreateElementViewModel(element);
            if (vm is not null)
                Elements.Add(vm);
        }

        // Synchronize prompt field view models with the document; their names feed
        // the "Insert placeholder" picker.
        PromptFields.Clear();
        foreach (var field in CurrentDocument.PromptFields)
            PromptFields.Add(new PromptFieldViewModel(field));
        RefreshPromptFieldColumns();

        OnPropertyChanged(nameof(HasNoElements));
    }

    /// <summary>
    /// Ensures DataSourceColumns contains every prompt defined on the current document
    /// (only missing entries are appended).
    /// </summary>
    private void RefreshPromptFieldColumns()
    {
        // Appends prompt names that are missing, using an ordinal comparison; blank names are
        // skipped.
        foreach (var pf in PromptFields)
        {
            if (!string.IsNullOrWhiteSpace(pf.Name) && !DataSourceColumns.Contains(pf.Name))
                DataSourceColumns.Add(pf.Name);
        }
    }

    /// <summary>Vytvari ViewModel odpovidajici typu prvku.</summary>
    private ElementViewModelBase? CreateElementViewModel(ElementBase element) => element switch
    {
        Gs1BarcodeElement gs1Barcode => CreateBarcodeViewModel(gs1Barcode),
        BarcodeElement barcode => CreateBarcodeViewModel(barcode),
        TextElement text => new TextElementViewModel(text),
        RichTextElement rich => new RichTextElementViewModel(rich),
        ShapeElement shape => new ShapeElementViewModel(shape),
        ImageElement image => new ImageElementViewModel(image, _imageAssetProvider),
        RfidElement rfid => new RfidElementViewModel(rfid),
        _ => null
    };

    /// <summary>
    /// The barcode view model can replace its model. The handler writes the new model into the
    /// document at the old model's index, so saving and printing use it.
    /// </summary>
    private BarcodeElementViewModel CreateBarcodeViewModel(BarcodeElement model)
    {
        var vm = new BarcodeElementViewModel(model);
        vm.ModelReplaced += OnBarcodeModelReplaced;
        return vm;
    }

    private void OnBarcodeModelReplaced(object? sender, ElementBase oldModel)
    {
        if (sender is not BarcodeElementViewModel vm) return;
        var idx = CurrentDocument.Elements.IndexOf(oldModel);
        // If the old model is no longer in the document, only the modified flag is set.
        if (idx >= 0)
            CurrentDocument.Elements[idx] = vm.Model;
        MarkModified();
    }

    /// <summary>
    /// The path, modified flag and tab header are updated only after a successful write. A failure
    /// leaves them as they were and shows the error.
    /// </summary>
    private async Task SaveToPathAsync(string filePath)
    {
        try
        {
            StatusText = Strings.Status_Saving;
            // The images the document shows (built-in pictograms aside) go into the archive with it.
            await _lpxFileService.SaveAsync(CurrentDocument, filePath, CurrentDocument.Elements.OfType<ImageElement>()
                .Select(e => e.AssetFileName).Where(n => !BuiltinPictogramService.IsBuiltin(n)).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(n => (Name: n, Data: _imageAssetProvider.GetImageData(n))).Where(a => a.Data is not null)
                .ToDictionary(a => a.Name, a => a.Data!, StringComparer.OrdinalIgnoreCase));
            // The label's origin stamp, bound to the content just written.
            var origin = LicenseMode.SaveOrigin(_licenseService, _trialService);
            if (origin != LabelOrigin.None)
                await ZaltaNor.Core.FileFormat.LpxIntegrityFile.WriteStampAsync(filePath,
                    LabelStamp.Create(origin, await ZaltaNor.Core.FileFormat.LpxIntegrityFile.ComputeContentHashAsync(filePath)));
            _currentFilePath = filePath;
            IsModified = false;
            if (ActiveTab is not null)
            {
                ActiveTab.FilePath = filePath;
                ActiveTab.RefreshDisplayName();
            }
            StatusText = string.Format(Strings.Status_Saved, filePath);
        }
        catch (Exception ex)
        {
            ShowError(Strings.Error_SaveFailed, ex);
        }
    }

    /// <summary>
    /// Asks whether user wants to save changes. Returns true if OK to discard / saved, false if cancelled.
    /// </summary>
    private bool ConfirmDiscardChanges()
    {
        // No prompt when nothing changed. Cancel returns false; Save starts the save and returns
        // true, as does Discard.
        if (!IsModified) return true;
        var result = SavePromptDialog.Show(Strings.Get("SavePrompt_GenericMessage").Replace("\\n", "\n"));
        if (result == PromptResult.Cancel) return false;
        if (result == PromptResult.Save) SaveCommand.Execute(null);
        return true;
    }

    /// <summary>Před zavřením aplikace nabídne uložení každé záložky s neuloženými změnami.
    /// Vrací false, pokud uživatel zavření zruší.</summary>
    public bool ConfirmCloseAll()
    {
        // The active tab's live state is copied back first so its modified flag is current. Each
        // modified tab is asked about in turn, and a Cancel stops immediately; tabs saved before
        // the Cancel stay saved.
        if (ActiveTab is not null)
        {
            ActiveTab.Document = CurrentDocument;
            ActiveTab.IsModified = IsModified;
            ActiveTab.FilePath = _currentFilePath;
        }

        foreach (var tab in Tabs)
        {
            if (!tab.IsModified) continue;
            var name = string.IsNullOrWhiteSpace(tab.Document?.Metadata?.Name) ? "Bez názvu" : tab.Document!.Metadata!.Name;
            var result = SavePromptDialog.Show(string.Format(Strings.Get("SavePrompt_DocMessage"), name).Replace("\\n", "\n"));
            if (result == PromptResult.Cancel)
            {
                return false;
            }
            if (result == PromptResult.Save)
            {
                // Saving works on the active tab, so activate this one first, and the write is
                // waited for before the next tab is activated. A save that did not happen (Save As
                // cancelled, or the write failed) stops the close like a Cancel.
                ActiveTab = tab;
                var saved = new System.Windows.Threading.DispatcherFrame();
                SaveCommand.ExecuteAsync(null).ContinueWith(_ => saved.Continue = false, TaskScheduler.FromCurrentSynchronizationContext());
                System.Windows.Threading.Dispatcher.PushFrame(saved);
                if (IsModified) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The single funnel for edits; through OnIsModifiedChanged it also updates the active tab and
    /// the title star.
    /// </summary>
    private void MarkModified()
    {
        IsModified = true;
    }

    /// <summary>
    /// Records an edit made outside the commands (a text box committed on focus loss) as one undo
    /// step; running it again sets the value it already holds.
    /// </summary>
    public void PushUndoableCommand(IUndoableCommand command)
    {
        _undoRedo.Execute(command);
        MarkModified();
    }

    private static void ShowError(string message, Exception ex)
    {
        ThemedMessageBox.ShowError(message, ex);
    }

    /// <summary>Informs the user that the license does not allow the requested print/export action.</summary>
    private static void ShowLicenseRefused(LicenseException ex)
    {
        ThemedMessageBox.Show(
            $"{ex.Message}\n\nPro odemčení této funkce kontaktujte dodavatele licence.",
            "ZaltaNor — funkce není ve vaší licenci",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void NotifyZoomCommandsChanged()
    {
        ZoomInCommand.NotifyCanExecuteChanged();
        ZoomOutCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Asset names are de-duplicated case-insensitively and null data is skipped. A failure on one
    /// asset is ignored, so a missing image does not stop the file from opening.
    /// </summary>
    private async Task PopulateImageAssetsFromFileAsync(string filePath, ZaltaNor.Core.Models.LabelDocument document)
    {
        var names = document.Elements.OfType<ImageElement>()
            .Select(e => e.AssetFileName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            try
            {
                var data = await _lpxFileService.GetAssetAsync(filePath, name).ConfigureAwait(true);
                if (data is not null) _imageAssetProvider.StoreAsset(name!, data);
            }
            catch { /* missing asset - ignore */ }
        }
    }
    #endregion

    /// <summary>Loads datasource columns and fills _dataSourceFirstRow with the first record for design-time placeholders.</summary>
    private async Task RefreshDataSourceColumnsAsync(DataSourceDefinition definition)
    {
        // Remove previously added datasource columns (keep system variables)
        var sysVars = GetSystemVariableNames();
        // Drops every entry except system variables, element names included; those return through
        // RefreshElementPlaceholderColumns at the end. System variables missing from the head of
        // the list are then re-inserted.
        foreach (var c in DataSourceColumns.Where(c => !sysVars.Contains(c)).ToList())
            DataSourceColumns.Remove(c);
        AddSystemVariablesToColumns();

        _dataSourceFirstRow.Clear();
        _dataSourceColumnNames.Clear();
        // The first-row values are cleared first, so a definition of Type None leaves no stale
        // design-time data.
        if (definition.Type == DataSourceType.None)
        {
            RefreshElementPlaceholderColumns();
            return;
        }

        try
        {
            var factory = new ZaltaNor.Engine.Data.DataProviderFactory(Microsoft.Data.SqlClient.SqlClientFactory.Instance);
            var provider = factory.CreateProvider(definition.Type);

            // Column names from the provider are appended after the system variables.
            var columnNames = await provider.GetColumnNamesAsync(definition).ConfigureAwait(true);
            if (!ReferenceEquals(definition, _currentDataSource)) return;
            foreach (var n in columnNames)
            {
                DataSourceColumns.Add(n);
                _dataSourceColumnNames.Add(n);
            }

            // Preview: load first record values for placeholder substitution.
            var dt = await provider.GetDataAsync(definition).ConfigureAwait(true);
            if (!ReferenceEquals(definition, _currentDataSource)) return;
            // Only the first record is read for design-time placeholders; DBNull and null become
            // empty strings, and an empty table leaves the dictionary empty.
            if (dt.Rows.Count > 0)
            {
                var firstRow = dt.Rows[0];
                foreach (System.Data.DataColumn col in dt.Columns)
                {
                    var raw = firstRow[col];
                    _dataSourceFirstRow[col.ColumnName] = raw is null || raw == DBNull.Value ? string.Empty : raw.ToString() ?? string.Empty;
                }
            }
        }
        catch
        {
            // Unreadable datasource (missing, corrupted or empty table).
        }
        // Runs after success and after a swallowed failure alike, so the design-time placeholders
        // always match the columns that were loaded.
        RefreshElementPlaceholderColumns();
    }
}
