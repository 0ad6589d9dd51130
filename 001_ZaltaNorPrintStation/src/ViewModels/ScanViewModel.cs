using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.PrintStation.Models;
using ZaltaNor.PrintStation.Resources;
using ZaltaNor.PrintStation.Services;
using ZaltaNor.Printing.Windows;
using Microsoft.Data.SqlClient;

namespace ZaltaNor.PrintStation.ViewModels;

/// <summary>
/// The whole operator flow lives here: scan a code, find the record, pick its template,
/// decide copies and printer, print, and report the outcome.
///
/// Every decision is in <see cref="ScanJobPlanner"/>; this class reacts to it. That keeps
/// the rules testable without a window on screen.
/// </summary>
public sealed partial class ScanViewModel : ObservableObject
{
    /// <summary>
    /// Templates are parsed once and only re-read when the file changes on disk. Each one
    /// may be a few megabytes, and an operator prints the same label over and over.
    /// </summary>
    private readonly Dictionary<string, (DateTime Stamp, LabelDocument Document, bool Watermark)> _templates
        = new(StringComparer.OrdinalIgnoreCase);

    private readonly ILpxFileService _lpxService;
    private readonly ILabelRenderer _renderer;
    private readonly IPrintService _printService;
    private readonly InMemoryImageAssetProvider _imageAssets;
    private readonly LabelOutputPolicy _outputPolicy;
    private readonly ScanCatalog _catalog;

    /// <summary>
    /// Non-null only while a record passed every check in ShowFoundAsync.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _record;
    private string? _templatePath;
    private string? _assetsFor;
    /// <summary>
    /// True from a successful lookup until the record is printed or reset; Submit and Print act
    /// only while it is set.
    /// </summary>
    private bool _pendingPrint;
    /// <summary>
    /// Holds at most one code scanned while the busy gate was up.
    /// </summary>
    private string? _queuedScan;

    private AppSettings _settings = new();
    private string _code = "";

    // Set whenever a code is found; cleared on reset. When non-null the datagrid is filtered
    // to this code's row, and stays filtered while typing a new code to look up next.
    private string? _foundFilter;

    /// <summary>
    /// Reads the current settings each time, so it follows a settings object replaced by OpenAsync.
    /// </summary>
    private ScanSettings Scan => _settings.Scan;

    [ObservableProperty] private string _scanText = "";
    [ObservableProperty] private string _copiesText = "1";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private ScanState _state;
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _dataInfo = "";
    [ObservableProperty] private string? _dataWarning;

    // The loaded template. Its prompts are never shown here: each one is filled from the
    // record or from its default, and a required prompt with neither fails the lookup.
    [ObservableProperty] private LabelDocument? _document;
    [ObservableProperty] private string _templateName = "";
    [ObservableProperty] private string _copiesFromData = "";
    [ObservableProperty] private string _printerFromData = "";
    [ObservableProperty] private string _selectedPrinterKey = "";
    [ObservableProperty] private bool _isHistoryOpen;

    public ScanViewModel(ILpxFileService lpxService, ILabelRenderer renderer, IPrintService printService,
        InMemoryImageAssetProvider imageAssets, LabelOutputPolicy? outputPolicy = null)
    {
        // With no policy given, the Never policy is used.
        _outputPolicy = outputPolicy ?? LabelOutputPolicy.Never;
        _lpxService = lpxService;
        _renderer = renderer;
        _printService = printService;
        _imageAssets = imageAssets;
        _catalog = new ScanCatalog(LoadAllAsync, QueryByCodeAsync, null);
    }

    public ILabelRenderer Renderer => _renderer;

    public bool IsCopiesManual => Scan.CopiesMode == ScanCopiesMode.Manual;
    public bool IsCopiesFromData => !IsCopiesManual;
    public bool IsPrinterFromData => Scan.PrinterMode == ScanPrinterMode.FromColumn;
    public bool IsPrinterFromStation => !IsPrinterFromData;
    public bool CanChangePrinter => !IsPrinterFromData && !_settings.LockPrinter;
    public bool HasRecord => _record is not null;

    public event EventHandler<ScanFocus>? FocusRequested;
    public event EventHandler? PreviewRequested;
    public event EventHandler? AlertRequested;
    public event EventHandler? BackRequested;

    /// <summary>Whether the loaded template prints with a watermark.</summary>
    public bool Watermark { get; private set; }

    /// <summary>Fields of the found record, shown on the card.</summary>
    public ObservableCollection<ScanField> Fields { get; } = [];

    /// <summary>Last print attempts, newest first.</summary>
    public ObservableCollection<ScanHistoryEntry> History { get; } = [];
    public ObservableCollection<PrinterOption> Printers { get; } = [];

    /// <summary>The loaded catalogue, filtered by what is in the scan box.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRows), nameof(HasNoRows))]
    private DataView? _rows;

    public bool HasRows => Rows is not null;
    public bool HasNoRows => Rows is null;

    partial void OnScanTextChanged(string value) => ApplyRowFilter();

    /// <summary>
    /// Filters the grid by what is typed, or by the last found code when the box is empty.
    ///
    /// A term of digits only matches the start of the code column; everything else matches
    /// within any column, so a name or an article number can be typed partially. "%", "*",
    /// "[" and "]" are bracketed so they are matched literally rather than as wildcards.
    /// </summary>
    private void ApplyRowFilter()
    {
        var table = Rows?.Table;
        if (Rows is null || table is null) return;

        string term = (ScanText ?? "").Trim();

        // When a code is found the grid filters to that record, and the filter stays when
        // the operator types the next code — the customer record remains visible while the
        // next label is being selected, which is the whole point of the grid next to the box.
        if (term.Length == 0) term = _foundFilter ?? "";
        // No typed term and no found code means the grid shows every row.
        if (term.Length == 0) { Rows.RowFilter = ""; return; }

        var escaped = new System.Text.StringBuilder();
        foreach (char c in term)
        {
            switch (c)
            {
                // A single quote ends a row-filter string literal, so it is doubled; O'Neil
                // becomes O''Neil in the expression.
                case '\'': escaped.Append("''"); break;
                // These are wildcard or bracket characters in a LIKE pattern, so each is wrapped
                // in brackets to match itself; "50%" becomes "50[%]".
                case '%': case '*': case '[': case ']':
                    escaped.Append('[').Append(c).Append(']'); break;
                default: escaped.Append(c); break;
            }
        }

        // A digits-only term matches only the start of the code column, so "054" finds "05412" but
        // not "1054". With no code column configured, or the column not in the table, it falls
        // through to the all-column search below.
        if (term.All(char.IsAsciiDigit)
            && Scan.CodeColumn is { } code && table.Columns.Contains(code))
        {
            Rows.RowFilter = $"{ColumnAsText(table.Columns[code]!)} LIKE '{escaped}%'";
            return;
        }

        // One LIKE clause per column, joined with OR, each column converted to text so numeric and
        // date columns can be matched too.
        Rows.RowFilter = string.Join(" OR ", table.Columns.Cast<DataColumn>()
            .Select(c => $"{ColumnAsText(c)} LIKE '%{escaped}%'"));
    }

    /// <summary>A column as text in a row filter, so every column can be matched with LIKE.</summary>
    internal static string ColumnAsText(DataColumn column) =>
        "CONVERT([" + column.ColumnName.Replace("]", "\\]") + "], 'System.String')";

    /// <summary>Shows the catalogue's current table in the grid, reusing the view while it is the same table.</summary>
    private void SyncRows()
    {
        var table = _catalog.Table;
        // A new view is made only when the catalogue hands back a different table instance; the
        // same table keeps its view and only the filter is reapplied.
        if (!ReferenceEquals(Rows?.Table, table))
            Rows = table is null ? null : new DataView(table);

        ApplyRowFilter();
    }

    public async Task OpenAsync(AppSettings settings)
    {
        _settings = settings;
        _catalog.Invalidate();
        _templates.Clear();
        ResetRecord();

        // A default of zero or less still shows one copy, so 0 becomes "1".
        CopiesText = Math.Max(1, Scan.DefaultCopies).ToString();
        // These properties read the settings object rather than an observable field, so replacing
        // the settings has to raise their change notifications by hand.
        OnPropertyChanged(nameof(IsCopiesManual));
        OnPropertyChanged(nameof(IsCopiesFromData));
        OnPropertyChanged(nameof(IsPrinterFromData));
        OnPropertyChanged(nameof(IsPrinterFromStation));
        OnPropertyChanged(nameof(CanChangePrinter));

        try
        {
            // If the printer list cannot be read it is left empty, and PrintAsync skips the
            // installed-printer check when the list is empty.
            _installedPrinters = await _printService.GetAvailablePrintersAsync();
        }
        catch
        {
            _installedPrinters = [];
        }

        Printers.Clear();

        // First entry: blank, meaning use the printer the template was saved against.
        Printers.Add(new PrinterOption("", Strings.Get("Settings_PrinterFromTemplate")));

        foreach (string printer in _installedPrinters)
            Printers.Add(new PrinterOption(printer, printer));

        // Keep a configured printer that is not installed right now, so the entry is
        // not silently dropped on the next save.
        string configured = settings.Printer ?? "";
        if (configured.Length > 0 && !_installedPrinters.Contains(configured))
            Printers.Add(new PrinterOption(configured, configured));

        // This is set only after the list is filled, so the selected key has a matching entry.
        SelectedPrinterKey = configured;

        State = ScanState.Ready;
        Message = Strings.Get("Scan_Ready");

        // The catalogue is read only after the settings, copies and printer list are in place.
        await RefreshDataCoreAsync();
        FocusRequested?.Invoke(this, ScanFocus.ScanBox);
    }

    /// <summary>Printers currently reported by Windows.</summary>
    private IReadOnlyList<string> _installedPrinters = [];

    [RelayCommand]
    private async Task RefreshData()
    {
        _catalog.Invalidate();
        await RefreshDataCoreAsync();
        FocusRequested?.Invoke(this, ScanFocus.ScanBox);
    }

    /// <summary>
    /// Reads the source once. In per-scan mode there is nothing to read at all — looking
    /// every code up on the server is the whole point of that mode — so the panel says so
    /// rather than implying a catalogue exists.
    /// </summary>
    private async Task RefreshDataCoreAsync()
    {
        // In per-scan mode there is no table, so Rows stays null and HasNoRows is true.
        if (ScanCatalog.QueriesPerScan(_settings.DataSource))
        {
            DataInfo = Strings.Get("Scan_DataPerScan");
            DataWarning = null;
            Rows = null;
            return;
        }

        try
        {
            string? warning = await _catalog.RefreshAsync(_settings.DataSource);
            DataWarning = warning is null
                ? null
                : Strings.Format("Scan_DataStale", warning);

            DataInfo = Strings.Format("Scan_DataInfo",
                _catalog.RecordCount,
                _catalog.LoadedAt?.ToString("HH:mm") ?? "");

            SyncRows();
        }
        catch (Exception ex)
        {
            // Printing an already-looked-up record must not fail because a later refresh
            // did; the previous read is still current enough to print from.
            DataInfo = "";
            DataWarning = null;
            Fail(Strings.Format("Scan_ErrorData", ex.Message));
        }
    }

    [RelayCommand]
    private async Task Submit()
    {
        string code = (ScanText ?? "").Trim();

        // Only one scan is held while busy; a second scan in the same busy period overwrites the
        // first one waiting.
        if (IsBusy)
        {
            // A scan that arrives while a lookup or printer query is still in
            // flight is queued rather than dropped: switching the safety
            // busy-gate cannot remove it, and the box is cleared now so the next
            // label's code can be keyed
            if (code.Length > 0)
            {
                _queuedScan = code;
                ScanText = "";
            }
            return;
        }

        // An empty submit with no found record does nothing.
        if (code.Length == 0)
        {
            // Enter in the copies box confirms the job. When the copies are fixed or
            // come from the card there is nothing to confirm, so it means print.
            if (_pendingPrint) await PrintAsync();
            return;
        }

        await LookUpAsync(code);
    }

    [RelayCommand]
    private async Task Print()
    {
        // Printing needs a found record; _pendingPrint is set only when ShowFoundAsync succeeds
        // and is cleared by a reset or a successful print.
        if (IsBusy || !_pendingPrint) return;

        // More than one selected row prints them back to back. A single row behaves exactly
        // as before, and a plain lookup (no grid selection at all) goes through the same path
        // as now, since SelectedRows is empty and the fallback below kicks in.
        if (_selectedRows.Count > 1)
        {
            // Several selected rows take the batch path; one row or none prints the record already
            // on screen.
            await PrintSelectedRowsAsync();
            return;
        }

        await PrintAsync();
    }

    /// <summary>
    /// Prints every selected row, in the order they were selected. Each one is looked up and
    /// printed the same way a typed code is: its copies and printer come from its own card,
    /// so the grid's selection order is not arbitrary — it is the order the operator asked
    /// for, which matters when a batch has to go to two printers (or one printer twice over,
    /// label 54 then label 101). Stops at the first row that cannot be printed, so an error
    /// is reported once rather than silently skipping rows the operator expected.
    /// </summary>
    private async Task PrintSelectedRowsAsync()
    {
        var rows = _selectedRows;
        int printed = 0;

        foreach (var row in rows)
        {
            // Each row is printed exactly like one the operator looked up on its own:
            // a different record has different copies and printer, and whatever the
            // previous one printed no longer describes what is on screen.
            ResetRecord();

            // A row whose template or required prompts fail stops the batch; Fail has already
            // reported it.
            if (!await ShowRowAsync(row))
                break;

            // PrintAsync never throws for printing errors; it ends in the Printed or
            // Error state, so the state is the outcome.
            await PrintAsync();

            // Any state other than Printed means this row failed, so the remaining rows are not
            // printed.
            if (State != ScanState.Printed)
                break;

            printed++;
        }

        // The summary is shown only when every row printed. Otherwise the error message from the
        // failing row stays on screen.
        if (printed == rows.Count)
            Message = Strings.Format("Scan_RowsPrinted", printed);
    }

    [RelayCommand]
    private void Clear()
    {
        _foundFilter = null;
        ResetRecord();
        ScanText = "";
        State = ScanState.Ready;
        Message = Strings.Get("Scan_Ready");
        FocusRequested?.Invoke(this, ScanFocus.ScanBox);
    }

    [RelayCommand]
    private void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Fires when a scanned code replaces the grid selection, so the host can clear it.</summary>
    public event EventHandler? RowSelectionCleared;

    // ------------------------------------------------------------------ lookup

    /// <summary>The grid rows currently selected; more than one are printed back to back.</summary>
    private IReadOnlyList<DataRowView> _selectedRows = [];

    /// <summary>Filters the grid to a found code, or lifts that filter when there is none.</summary>
    private void SetFoundFilter(string? code)
    {
        // A blank or whitespace code counts as no code and lifts the filter.
        _foundFilter = string.IsNullOrWhiteSpace(code) ? null : code;
        ApplyRowFilter();
    }

    public async Task SelectRowsAsync(IReadOnlyList<DataRowView> rows)
    {
        // The selection is stored even when it is empty or a job is running, so a later Print uses
        // what is selected now.
        _selectedRows = rows;

        // Nothing is loaded while another job holds the busy gate.
        if (rows.Count == 0 || IsBusy) return;

        IsBusy = true;
        ResetRecord();

        try
        {
            // Only the first selected row is put on screen; the message tells the operator how
            // many are selected.
            if (await ShowRowAsync(rows[0]) && rows.Count > 1)
                Message = Strings.Format("Scan_RowsSelected", rows.Count);
        }
        finally { IsBusy = false; await RunQueuedAsync(); }
    }

    /// <summary>
    /// Shows the record behind one grid row exactly as a looked-up code would: its fields,
    /// its template and its copies and printer. Also the fallback when no code field is
    /// configured, so a template can always be printed once a row is chosen.
    /// </summary>
    private Task<bool> ShowRowAsync(DataRowView row)
    {
        // Without a usable code column the code is blank, and the row's record is still shown and
        // printable.
        string code = Scan.CodeColumn is { } column && row.Row.Table.Columns.Contains(column)
            ? Convert.ToString(row.Row[column])?.Trim() ?? ""
            : "";

        var record = ScanCatalog.FromRow(row.Row.Table, row.Row, code);
        return ShowFoundAsync(record, code, fromScan: false);
    }

    private async Task LookUpAsync(string code)
    {
        IsBusy = true;
        ResetRecord();
        // A scanned code replaces any grid selection, so a later Print does not run the earlier
        // multi-row batch.
        _selectedRows = [];
        RowSelectionCleared?.Invoke(this, EventArgs.Empty);

        try
        {
            ScanLookup found;
            try
            {
                // FindAsync may reread the whole catalogue, which is why the panel and grid are
                // refreshed afterwards.
                found = await _catalog.FindAsync(_settings.DataSource, Scan.CodeColumn, code);
            }
            catch (Exception ex)
            {
                Fail(Strings.Format("Scan_ErrorData", ex.Message), code);
                return;
            }

            // A lookup may have (re)read the catalogue, so the panel and the grid follow it.
            if (!ScanCatalog.QueriesPerScan(_settings.DataSource))
            {
                DataInfo = Strings.Format("Scan_DataInfo",
                    _catalog.RecordCount,
                    _catalog.LoadedAt?.ToString("HH:mm") ?? "");

                SyncRows();
            }

            DataWarning = found.Warning is { } warning
                ? Strings.Format("Scan_DataStale", warning)
                : null;

            switch (found.Status)
            {
                case ScanLookupStatus.NotFound:
                    Fail(Strings.Format("Scan_ErrorNotFound", code), code);
                    break;

                case ScanLookupStatus.Ambiguous:
                    Fail(Strings.Format("Scan_ErrorAmbiguous", code, found.MatchCount), code);
                    break;

                case ScanLookupStatus.ColumnMissing:
                    Fail(Strings.Format("Scan_ErrorCodeColumn", found.MissingColumn ?? ""), code);
                    break;

                default:
                    if (!await ShowFoundAsync(found, code, fromScan: true)) break;

                    SetFoundFilter(code);

                    if (Scan.PrintImmediately)
                    {
                        // The busy gate is released before printing. PrintAsync sets and releases
                        // it on its own and runs any queued scan when it finishes.
                        IsBusy = false;
                        await PrintAsync();
                    }
                    else
                    {
                        FocusRequested?.Invoke(this, IsCopiesManual ? ScanFocus.Copies : ScanFocus.ScanBox);
                    }
                    break;
            }
        }
        finally
        {
            IsBusy = false;
            // A queued scan runs only after the gate is lifted, and on every exit path, including
            // a failed lookup.
            await RunQueuedAsync();
        }
    }

    /// <summary>
    /// Puts a found record on screen: loads its template, checks that every required prompt
    /// has a value, and fills in the card, copies and printer. A grid row that fails leaves
    /// the scan box alone; a scanned code that fails is put back in it.
    /// </summary>
    private async Task<bool> ShowFoundAsync(ScanLookup found, string code, bool fromScan)
    {
        // A null code tells Fail to leave the scan box as it is, so a failed grid row does not
        // overwrite what is typed there.
        string? failCode = fromScan ? code : null;
        var record = found.Record;

        var template = ScanJobPlanner.Template(Scan, record, _settings.TemplateFolderPath);
        if (!template.Success)
        {
            Fail(Text(template), failCode);
            return false;
        }

        LabelDocument document;
        bool watermark;
        try
        {
            (document, watermark) = await LoadTemplateAsync(template.Value);
        }
        catch (Exception ex)
        {
            Fail(Strings.Format("Scan_ErrorTemplateLoad", Path.GetFileName(template.Value), ex.Message), failCode);
            return false;
        }

        // A prompt blocks the lookup only when it is required, has no default, and the record has
        // no value or only whitespace for it. A required "Batch" with default "A1" never blocks.
        string? missing = document.PromptFields
            .Where(f => f.IsRequired && string.IsNullOrWhiteSpace(f.DefaultValue)
                        && (!record.TryGetValue(f.Name, out var value) || string.IsNullOrWhiteSpace(value)))
            .Select(f => f.Name)
            .FirstOrDefault();

        if (missing is not null)
        {
            Fail(Strings.Format("Scan_ErrorPromptRequired", missing), failCode);
            return false;
        }

        // Record state is assigned only after every check has passed. A failed lookup leaves the
        // record cleared by ResetRecord and nothing pending to print.
        _record = record;
        _code = code;
        _templatePath = template.Value;
        Watermark = watermark;
        Document = document;
        TemplateName = Path.GetFileNameWithoutExtension(template.Value);

        foreach (string column in found.Columns)
            Fields.Add(new ScanField(column, record.TryGetValue(column, out var text) ? text : ""));
        OnPropertyChanged(nameof(HasRecord));

        // In column mode the copies text is shown as the card holds it; ScanJobPlanner checks it
        // when printing.
        if (Scan.CopiesMode == ScanCopiesMode.FromColumn)
            CopiesFromData = record.TryGetValue(Scan.CopiesColumn ?? "", out var copies) ? copies : "";
        else
            CopiesText = Math.Max(1, Scan.DefaultCopies).ToString();

        if (Scan.PrinterMode == ScanPrinterMode.FromColumn)
            PrinterFromData = record.TryGetValue(Scan.PrinterColumn ?? "", out var printer) ? printer : "";

        // A scanned code is cleared from the box only on success; on failure Fail puts it back.
        if (fromScan) ScanText = "";

        _pendingPrint = true;
        State = ScanState.Found;
        Message = Strings.Format(IsCopiesManual ? "Scan_FoundEnterCopies" : "Scan_FoundPressEnter", code);
        PreviewRequested?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// The values the preview is rendered with: the record over the template's defaults,
    /// merged the same way as for printing.
    /// </summary>
    public IReadOnlyDictionary<string, string>? PreviewPlaceholders =>
        Document is not null && _record is not null
            ? PlaceholderHelper.MergePlaceholders(Document, Placeholders(Document, _record))
            : null;

    public static Dictionary<string, string> Placeholders(LabelDocument doc,
        IReadOnlyDictionary<string, string> record)
    {
        // Keys are compared without case, so a record column "Name" overrides a prompt named
        // "name".
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Defaults first: fields with no value and no default simply stay blank, which is
        // also what happens for a field not in the template at all.
        foreach (var field in doc.PromptFields)
            if (!string.IsNullOrEmpty(field.Name))
                values[field.Name] = field.DefaultValue ?? "";

        // The record overrides them: it is the data for this specific label.
        foreach ((string key, string value) in record)
            values[key] = value;

        return values;
    }

    // ------------------------------------------------------------------ printing

    private async Task PrintAsync()
    {
        // Nothing is printed unless ShowFoundAsync has set a record, a document and a template
        // path.
        if (_record is null || Document is null || _templatePath is null) return;

        var record = _record;
        var doc = Document;

        var copies = ScanJobPlanner.Copies(Scan, record, CopiesText);
        if (!copies.Success)
        {
            Fail(Text(copies));
            FocusRequested?.Invoke(this, IsCopiesManual ? ScanFocus.Copies : ScanFocus.ScanBox);
            return;
        }

        // The station's dropdown choice counts only while it can be changed; otherwise the
        // configured printer is passed.
        var target = ScanJobPlanner.Printer(Scan, record, CanChangePrinter ? SelectedPrinterKey : _settings.Printer);
        if (!target.Success)
        {
            Fail(Text(target));
            return;
        }

        // No printer from the station or the card: use the one the template was saved against.
        string? printer = target.Value ?? doc.Metadata.PrinterName;
        if (string.IsNullOrWhiteSpace(printer))
        {
            Fail(Strings.Get("Scan_ErrorNoPrinter"));
            return;
        }

        // The installed-printer check is skipped when the list is empty, for example when reading
        // it failed.
        if (_installedPrinters.Count > 0 && !_installedPrinters.Contains(printer, StringComparer.OrdinalIgnoreCase))
        {
            Fail(Strings.Format("Scan_ErrorPrinterMissing", printer));
            return;
        }

        IsBusy = true;
        State = ScanState.Printing;
        Message = Strings.Format("Scan_Printing", copies.Value, printer);
        // The code is captured before the await, because a queued scan may change _code before the
        // history entry is written.
        string code = _code;

        try
        {
            try
            {
                // Assets are checked again because the provider holds only one template's images
                // and may have been loaded for another template since the lookup.
                await EnsureAssetsAsync(_templatePath, doc);
                var values = PlaceholderHelper.MergePlaceholders(doc, Placeholders(doc, record));
                await _printService.PrintAsync(doc, values, printer, copies.Value, null, Watermark, copies.Value);

                _pendingPrint = false;
                State = ScanState.Printed;
                // After a successful print the grid filter on the found code is lifted.
                SetFoundFilter(null);
                Message = Strings.Format("Scan_Printed", copies.Value, TemplateName, printer);
                // Both successes and failures go into the history, each with the captured code and
                // the resolved printer.
                AddHistory(new ScanHistoryEntry(DateTime.Now, code, TemplateName, copies.Value, printer, true, ""));
            }
            catch (Exception ex)
            {
                Fail(Strings.Format("Scan_ErrorPrint", ex.Message));
                AddHistory(new ScanHistoryEntry(DateTime.Now, code, TemplateName, copies.Value, printer, false, ex.Message));
            }
        }
        finally
        {
            IsBusy = false;
            FocusRequested?.Invoke(this, ScanFocus.ScanBox);
            await RunQueuedAsync();
        }
    }

    /// <summary>
    /// A scan that arrives while a job is running waits here and is looked up the moment
    /// the job finishes, instead of being dropped. The busy gate keeps the code box from
    /// being overtyped by the next scan, and it must not be able to lose a scan in the
    /// meantime.
    /// </summary>
    private async Task RunQueuedAsync()
    {
        if (_queuedScan is null) return;

        string? code = _queuedScan;
        // The slot is cleared before the lookup starts, so a nested finally does not run the same
        // code twice.
        _queuedScan = null;
        await LookUpAsync(code);
    }

    // ------------------------------------------------------------------ results

    private void Fail(string message, string? code = null)
    {
        State = ScanState.Error;
        Message = message;

        if (code is not null)
        {
            ScanText = code;
            FocusRequested?.Invoke(this, ScanFocus.ScanBoxSelectAll);
        }

        AlertRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ResetRecord()
    {
        _record = null;
        _templatePath = null;
        _pendingPrint = false;
        Document = null;
        TemplateName = "";
        CopiesFromData = "";
        PrinterFromData = "";
        Fields.Clear();
        OnPropertyChanged(nameof(HasRecord));
        PreviewRequested?.Invoke(this, EventArgs.Empty);
    }

    private void AddHistory(ScanHistoryEntry entry)
    {
        // Newest entries go to the front; the history is capped at 20 entries, and the oldest are
        // dropped from the end.
        History.Insert(0, entry);
        while (History.Count > 20) History.RemoveAt(History.Count - 1);
    }

    // ------------------------------------------------------------------ templates

    private async Task<(LabelDocument Document, bool Watermark)> LoadTemplateAsync(string path)
    {
        // The cache key is the path, compared without case, and the stamp is the UTC write time.
        // Any change to the file on disk forces a reload and re-reads the watermark policy.
        var stamp = File.GetLastWriteTimeUtc(path);
        if (_templates.TryGetValue(path, out var cached) && cached.Stamp == stamp)
        {
            await EnsureAssetsAsync(path, cached.Document);
            return (cached.Document, cached.Watermark);
        }

        var document = await _lpxService.LoadAsync(path);
        bool watermark = await _outputPolicy.ShouldWatermarkAsync(path);
        _templates[path] = (stamp, document, watermark);

        // A reloaded template may reference different images than the one whose
        // assets are currently installed.
        if (string.Equals(_assetsFor, path, StringComparison.OrdinalIgnoreCase))
            _assetsFor = null;

        await EnsureAssetsAsync(path, document);
        return (document, watermark);
    }

    private async Task EnsureAssetsAsync(string path, LabelDocument document)
    {
        if (string.Equals(_assetsFor, path, StringComparison.OrdinalIgnoreCase)) return;

        // The provider holds one template's images at a time, so switching templates drops the
        // previous set first.
        _assetsFor = null;
        _imageAssets.Clear();
        foreach (string name in document.Elements.OfType<ImageElement>()
                     .Select(e => e.AssetFileName)
                     .Where(n => !string.IsNullOrWhiteSpace(n))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            byte[]? image = await _lpxService.GetAssetAsync(path, name);
            // An image the file does not return is skipped; the rest are still stored.
            if (image is not null) _imageAssets.StoreAsset(name, image);
        }

        // The marker is set only after every image has loaded. If a read throws, the next call
        // tries again.
        _assetsFor = path;
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>The localized message for a plan that could not be made.</summary>
    private static string Text<T>(ScanPlan<T> plan) => Strings.Format(plan.ErrorKey, plan.ErrorArgs);

    /// <summary>
    /// The whole source in one query. It is read once and scans are answered from memory,
    /// so no database round trip stands in front of every scan.
    /// </summary>
    private static Task<DataTable> LoadAllAsync(DataSourceDefinition source) =>
        Task.Run(async () => await new DataProviderFactory(SqlClientFactory.Instance)
            .CreateProvider(source.Type).GetDataAsync(source));

    /// <summary>
    /// Looks one code up at the source, for sources that are queried per scan. The code is
    /// passed as a parameter, never pasted into the query.
    /// </summary>
    private static Task<DataTable> QueryByCodeAsync(
        DataSourceDefinition source, string code) =>
        new SqlDataProvider(SqlClientFactory.Instance).GetDataAsync(source,
            new Dictionary<string, object?> { ["@code"] = code });
}
