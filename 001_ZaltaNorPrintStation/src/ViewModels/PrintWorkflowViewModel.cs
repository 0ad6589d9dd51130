using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Printing.Windows;
using ZaltaNor.PrintStation.Models;
using ZaltaNor.PrintStation.Resources;
using ZaltaNor.PrintStation.Services;
using ZaltaNor.PrintStation.Views;

namespace ZaltaNor.PrintStation.ViewModels;

/// <summary>
/// Main label printing workflow: choosing template, entering values, printing.
/// </summary>
public sealed partial class PrintWorkflowViewModel : ObservableObject
{
    private readonly ILpxFileService _lpxService;
    private readonly ILabelRenderer _renderer;
    private readonly IPrintService _printService;
    private readonly InMemoryImageAssetProvider _imageAssets;
    private LabelDocument? _document;
    private DataTable? _dataTable;
    private DataSourceDefinition? _effectiveDataSource;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _statusText;

    [ObservableProperty]
    private string _templateName = "";

    [ObservableProperty]
    private string? _selectedPrinter;

    /// <summary>Whether the printer was locked in Settings (the dropdown can't be changed then).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangePrinter))]
    private bool _isPrinterLocked;

    public bool CanChangePrinter => !IsPrinterLocked;

    /// <summary>The printer active when locking, used to restore it after unlocking.</summary>
    private string? _lockedPrinter;

    /// <summary>Whether the printer list has been loaded; printer settings are applied only after that.</summary>
    private bool _printersLoaded;

    [ObservableProperty]
    private int _copies = 1;

    [ObservableProperty]
    private bool _hasDataSource;

    [ObservableProperty]
    private bool _hasPromptFields;

    public ObservableCollection<string> Printers { get; } = [];
    public ObservableCollection<PromptFieldEntry> PromptFields { get; } = [];
    public BulkObservableCollection<DataRowSelection> DataRows { get; } = [];

    /// <summary>Unfiltered data source rows; the grid shows the filtered view.</summary>
    private readonly List<DataRowSelection> _allRows = [];

    /// <summary>Slim per-column substring filters above the row grid.</summary>
    public ObservableCollection<PrintStationColumnFilterVm> ColumnFilters { get; } = [];

    /// <summary>Selected rows shown in the preview (0-based index).</summary>
    [ObservableProperty]
    private int _previewRowIndex;

    /// <summary>Number of currently selected rows in the grid.</summary>
    [ObservableProperty]
    private int _selectedRowCount;

    partial void OnPreviewRowIndexChanged(int value) {
        OnPropertyChanged(nameof(PreviewRowLabel));
        PreviewRequested?.Invoke(this, EventArgs.Empty);
    }

    partial void OnSelectedRowCountChanged(int value) {
        OnPropertyChanged(nameof(PreviewRowLabel));
        OnPropertyChanged(nameof(HasBrowseableRows));
    }

    /// <summary>"n / total" label for the preview's row navigation.</summary>
    public string PreviewRowLabel {
        get {
            if (SelectedRowCount == 0)
                return string.Empty;
            // Shown 1-based: index 0 of 4 reads "1 / 4".
            return $"{PreviewRowIndex + 1} / {SelectedRowCount}";
        }
    }

    /// <summary>Whether the preview has selected rows to flip between.</summary>
    public bool HasBrowseableRows {
        get {
            return SelectedRowCount > 0;
        }
    }

    public bool HasActiveFilters {
        get {
            return ColumnFilters.Any(f => !string.IsNullOrEmpty(f.FilterText));
        }
    }

    private CancellationTokenSource? _filterDelay;
    private bool _clearingFilters;

    private void OnAnyColumnFilterChanged() {
        // ClearFilters resets every filter text; without this guard each reset would schedule its
        // own delayed filter run.
        if (_clearingFilters)
            return;

        OnPropertyChanged(nameof(HasActiveFilters));
        // Each keystroke cancels the pending filter run, so filtering runs once after 150 ms
        // without further changes.
        _filterDelay?.Cancel();
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        _filterDelay = cancellationTokenSource;
        // Not awaited on purpose: cancellation is caught inside, and ApplyRowFilter runs
        // afterwards on the captured UI context.
        FilterAfterPauseAsync(cancellationTokenSource.Token);
    }

    private async Task FilterAfterPauseAsync(CancellationToken token) {
        try {
            await Task.Delay(150, token);
        } catch (OperationCanceledException) {
            return;
        }

        ApplyRowFilter();
    }

    private void ApplyRowFilter() {
        List<DataRowSelection> visibleRows = new List<DataRowSelection>(_allRows.Count);
        List<(string ColumnName, string FilterText)> filters = ColumnFilters
            .Where(f => !string.IsNullOrEmpty(f.FilterText))
            .Select(f => (f.ColumnName, f.FilterText))
            .ToList();

        foreach (DataRowSelection row in _allRows) {
            bool matchesAll = true;
            foreach ((string columnName, string filterText) in filters) {
                // A row missing the filtered column, or holding null there, is excluded; all
                // active filters must match (AND), each as a case-insensitive substring.
                if (!row.Values.TryGetValue(columnName, out string? text) || text == null || !text.Contains(filterText, StringComparison.OrdinalIgnoreCase)) {
                    matchesAll = false;
                    break;
                }
            }
            if (matchesAll)
                visibleRows.Add(row);
        }

        DataRows.ReplaceAll(visibleRows);
        RefreshSelectedRowCount();
    }

    [RelayCommand]
    private void ClearFilters() {
        // Cancels any pending delayed run so that it cannot reapply old filter text after the
        // clear.
        _filterDelay?.Cancel();

        _clearingFilters = true;
        try {
            foreach (PrintStationColumnFilterVm columnFilter in ColumnFilters)
                columnFilter.FilterText = string.Empty;
        } finally {
            _clearingFilters = false;
        }

        ApplyRowFilter();
        OnPropertyChanged(nameof(HasActiveFilters));
    }

    [RelayCommand]
    private void SelectAllRows() {
        SetAllRows(selected: true);
    }

    [RelayCommand]
    private void DeselectAllRows() {
        SetAllRows(selected: false);
    }

    /// <summary>Sets all rows at once: one selection recount instead of one per row.</summary>
    private bool _bulkSelecting;

    private void SetAllRows(bool selected) {
        // Suppresses the per-row recount in OnRowSelectionChanged, so a list of N rows is
        // recounted once instead of N times.
        _bulkSelecting = true;
        try {
            // Only the filtered, visible rows change; rows hidden by a filter keep their
            // selection.
            foreach (DataRowSelection dataRow in DataRows)
                dataRow.IsSelected = selected;
        } finally {
            _bulkSelecting = false;
        }

        RefreshSelectedRowCount();
    }

    [RelayCommand]
    private void GoToPreviousPreviewRow() {
        if (SelectedRowCount == 0)
            return;
        // Wraps backward: with 3 selected rows and index 0, (0 - 1 + 3) % 3 = 2.
        PreviewRowIndex = (PreviewRowIndex - 1 + SelectedRowCount) % SelectedRowCount;
    }

    [RelayCommand]
    private void GoToNextPreviewRow() {
        if (SelectedRowCount == 0)
            return;
        // Wraps forward: with 3 selected rows and index 2, (2 + 1) % 3 = 0.
        PreviewRowIndex = (PreviewRowIndex + 1) % SelectedRowCount;
    }

    private void RefreshSelectedRowCount() {
        // Counts only visible rows, so selected rows hidden by a filter are neither printed nor
        // previewed.
        int selectedCount = DataRows.Count(r => r.IsSelected);
        SelectedRowCount = selectedCount;
        // Resets the preview to the first row when the selection shrinks below the current index;
        // with no selection the index becomes 0.
        if (PreviewRowIndex >= selectedCount)
            PreviewRowIndex = 0;

        PreviewRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnRowSelectionChanged(object? sender, PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(DataRowSelection.IsSelected) && !_bulkSelecting)
            RefreshSelectedRowCount();
    }

    public LabelDocument? Document => _document;
    public ILabelRenderer Renderer => _renderer;
    public event EventHandler? BackRequested;
    public event EventHandler? PreviewRequested;

    public PrintWorkflowViewModel(
        ILpxFileService lpxService,
        ILabelRenderer renderer,
        IPrintService printService,
        InMemoryImageAssetProvider imageAssets,
        LabelOutputPolicy? outputPolicy = null) {
        _lpxService = lpxService;
        _renderer = renderer;
        _printService = printService;
        _imageAssets = imageAssets;
        _outputPolicy = outputPolicy ?? LabelOutputPolicy.Never;
    }

    /// <summary>Whether this template is printed with the watermark (per the output policy).</summary>
    public bool Watermark { get; private set; }

    private readonly LabelOutputPolicy _outputPolicy;

    /// <summary>Applies the printer portion of <paramref name="settings"/> live: a non-null <see cref="AppSettings.Printer"/> is applied (and the lock updated after); otherwise a newly enabled lock freezes the printer in use now.</summary>
    public void ApplyPrinterSettings(AppSettings settings) {
        // Settings arriving before Initialize has filled Printers are dropped, since the selection
        // would be overwritten at load anyway.
        if (!_printersLoaded)
            return;

        if (settings.Printer != null)
            SelectedPrinter = settings.Printer;
        else if (settings.LockPrinter && !IsPrinterLocked)
            SelectedPrinter = SelectedPrinter ?? _document?.Metadata.PrinterName;

        // The lock is updated after the selection so that _lockedPrinter captures the printer
        // chosen just above.
        IsPrinterLocked = settings.LockPrinter;
        _lockedPrinter = IsPrinterLocked ? SelectedPrinter : null;
    }

    /// <summary>
    /// async void, so exceptions must stay inside the try; any that escaped would not reach the
    /// caller.
    /// </summary>
    public async void Initialize(TemplateInfo template, AppSettings settings) {
        IsLoading = true;
        StatusText = Strings.Get("Workflow_LoadingTemplate");
        TemplateName = template.DisplayName;

        try {
            _document = await _lpxService.LoadAsync(template.FilePath);
            Watermark = await _outputPolicy.ShouldWatermarkAsync(template.FilePath);
            await PopulateImageAssetsAsync(template.FilePath);

            _effectiveDataSource = settings.DataSource.Type == DataSourceType.None
                ? (_document.DataSource is { Type: not DataSourceType.None } ? _document.DataSource : null)
                : settings.DataSource;

            // Printers
            IReadOnlyList<string> printers = await _printService.GetAvailablePrintersAsync();
            foreach (string item in printers)
                Printers.Add(item);

            // Priority order: the settings printer, then the last used printer, then the
            // template's printer, then the first available printer; this may stay null when no
            // printers exist.
            SelectedPrinter = settings.Printer ?? settings.LastUsedPrinter ?? _document.Metadata.PrinterName ?? Printers.FirstOrDefault();
            // Set before the lock is applied so that ApplyPrinterSettings calls arriving later are
            // no longer ignored.
            _printersLoaded = true;
            IsPrinterLocked = settings.LockPrinter;
            _lockedPrinter = IsPrinterLocked ? SelectedPrinter : null;

            // Data source
            if (_effectiveDataSource != null)
            {
                await LoadDataSourceAsync(_effectiveDataSource);
                // A source with zero rows, or one that failed to load, leaves HasDataSource false.
                HasDataSource = _dataTable != null && _dataTable.Rows.Count > 0;
            }

            // Prompt fields - initialize with default values
            foreach (PromptField promptField in _document.PromptFields)
            {
                PromptFields.Add(new PromptFieldEntry
                {
                    Name = promptField.Name,
                    FieldType = promptField.FieldType,
                    DefaultValue = promptField.DefaultValue,
                    IsRequired = promptField.IsRequired,
                    Value = promptField.DefaultValue,
                });
            }
            HasPromptFields = PromptFields.Count > 0;

            // A data source that failed to load keeps its error in the status line.
            if (_effectiveDataSource == null || _dataTable != null)
                StatusText = Strings.Get(Watermark ? "Workflow_ReadyWatermark" : "Workflow_Ready");
            PreviewRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Any load failure is shown in the status line, and IsLoading is always reset in
            // finally.
            StatusText = Strings.Format("Common_Error", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void GoBack()
    {
        _imageAssets.Clear();
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? OpenPreviewWindowRequested;

    [RelayCommand]
    private void ShowPreview()
    {
        OpenPreviewWindowRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        if (_document == null)
        {
            MessageWindow.Show(Strings.Get("Workflow_TemplateNotLoaded"), Strings.Get("Workflow_PrintTitle"), MessageKind.Warning);
            StatusText = Strings.Get("Workflow_TemplateNotLoadedStatus");
            return;
        }

        // Locked-printer safeguard: the dropdown can't be changed, and the locked printer must still exist
        string? locked = IsPrinterLocked ? _lockedPrinter : SelectedPrinter;
        if (IsPrinterLocked && (string.IsNullOrWhiteSpace(locked) || !Printers.Contains(locked)))
        {
            MessageWindow.Show(Strings.Format("Workflow_LockedPrinterMissing", locked ?? ""), Strings.Get("Workflow_PrintTitle"), MessageKind.Warning);
            StatusText = Strings.Format("Workflow_LockedPrinterMissing", locked ?? "");
            return;
        }

        if (string.IsNullOrWhiteSpace(locked))
        {
            MessageWindow.Show(Strings.Get("Workflow_ChoosePrinter"), Strings.Get("Workflow_PrintTitle"), MessageKind.Warning);
            StatusText = Strings.Get("Workflow_ChoosePrinterStatus");
            return;
        }

        // Copies below 1 (zero or negative input) still prints one label.
        int copies = Math.Max(1, Copies);
        IsLoading = true;
        StatusText = Strings.Get("Workflow_Printing");

        try
        {
            Dictionary<string, string> promptValues = BuildPromptValues();

            // Get data rows to print
            List<Dictionary<string, string>> selectedRows = GetSelectedRows();

            // With no selected rows, including a data source whose rows are all deselected or
            // filtered out, a single label is printed from prompt values alone.
            if (selectedRows.Count > 0)
            {
                // Process each row, then print copies of that row
                List<IReadOnlyDictionary<string, string>> rowsToPrint = new(selectedRows.Count * copies);
                foreach (Dictionary<string, string> rowData in selectedRows)
                {
                    // The merged dictionary is built once per row and the same instance is added
                    // once per copy, so the batch holds selected rows times copies entries.
                    Dictionary<string, string> mergedPlaceholders = PlaceholderHelper.MergePlaceholders(_document, MergeRow(rowData, promptValues));
                    for (int copy = 0; copy < copies; copy++)
                        rowsToPrint.Add(mergedPlaceholders);
                }

                // Copies are already expanded into rowsToPrint, and copies is passed again as
                // well.
                await _printService.PrintBatchAsync(_document, rowsToPrint, locked, null, Watermark, copies);
                StatusText = Strings.Format("Workflow_PrintedRows", selectedRows.Count);
            }
            else
            {
                // Single print without data source
                Dictionary<string, string> placeholders = PlaceholderHelper.MergePlaceholders(_document, promptValues);
                await _printService.PrintAsync(_document, placeholders, locked, copies, null, Watermark, copies);
                StatusText = Strings.Get("Workflow_Printed");
            }
        }
        catch (Exception ex)
        {
            StatusText = Strings.Format("Workflow_PrintError", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public Dictionary<string, string> BuildPromptValues()
    {
        // Case-insensitive keys, so placeholder lookups ignore case; entries without a name are
        // skipped, and a null value becomes empty.
        Dictionary<string, string> promptValues = new(StringComparer.OrdinalIgnoreCase);
        foreach (PromptFieldEntry promptField in PromptFields)
        {
            if (!string.IsNullOrEmpty(promptField.Name))
                promptValues[promptField.Name] = promptField.Value ?? "";
        }
        return promptValues;
    }

    public Dictionary<string, string> BuildPlaceholders(int dataRowIndex = -1)
    {
        Dictionary<string, string> promptValues = BuildPromptValues();

        // Preview shows the selected data row (flipped via prev/next)
        if (dataRowIndex < 0 && _dataTable != null)
        {
            List<DataRowSelection> selected = DataRows.Where(r => r.IsSelected).ToList();
            if (selected.Count > 0)
            {
                int idx = Math.Clamp(PreviewRowIndex, 0, selected.Count - 1);
                return MergeRow(selected[idx].Values, promptValues);
            }
        }

        // When no rows are selected, the preview falls back to the first table row, whether or not
        // it is selected.
        int rowIndex = dataRowIndex >= 0 ? dataRowIndex : 0;
        if (_dataTable != null && rowIndex < _dataTable.Rows.Count)
        {
            DataRow dataRow = _dataTable.Rows[rowIndex];
            Dictionary<string, string> rowData = new(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn column in _dataTable.Columns)
                rowData[column.ColumnName.Trim()] = dataRow[column]?.ToString() ?? "";
            return MergeRow(rowData, promptValues);
        }

        return promptValues;
    }

    private List<Dictionary<string, string>> GetSelectedRows()
    {
        if (_dataTable == null)
            return [];

        List<DataRowSelection> selectedRows = DataRows.Where(r => r.IsSelected).ToList();
        if (selectedRows.Count == 0)
            return [];

        return
        [
            .. selectedRows.Select(r =>
            {
                Dictionary<string, string> dict = new(StringComparer.OrdinalIgnoreCase);
                foreach (DataColumn column in _dataTable.Columns)
                    dict[column.ColumnName.Trim()] = r.Row[column]?.ToString() ?? "";
                return dict;
            }),
        ];
    }

    private static Dictionary<string, string> MergeRow(IReadOnlyDictionary<string, string> rowData, Dictionary<string, string> promptValues)
    {
        // Row values override prompt values whose key matches without regard to case.
        Dictionary<string, string> merged = new(promptValues, StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> item in rowData)
        {
            merged[item.Key] = item.Value;
        }
        return merged;
    }

    private async Task LoadDataSourceAsync(DataSourceDefinition ds)
    {
        try
        {
            DataProviderFactory factory = new(SqlClientFactory.Instance);
            IDataProvider provider = factory.CreateProvider(ds.Type);
            _dataTable = await provider.GetDataAsync(ds);

            // Cleared before rebuilding so that loading again does not duplicate filters or rows.
            ColumnFilters.Clear();
            _allRows.Clear();
            DataRows.Clear();

            List<DataColumn> columns = _dataTable.Columns.Cast<DataColumn>().ToList();

            foreach (DataColumn column in columns)
            {
                PrintStationColumnFilterVm columnFilter = new PrintStationColumnFilterVm(column.ColumnName)
                {
                    OnFilterChanged = OnAnyColumnFilterChanged,
                };
                ColumnFilters.Add(columnFilter);
            }

            int rowIndex = 0;
            foreach (DataRow row in _dataTable.Rows)
            {
                // Build values dict (column name -> string value)
                Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
                foreach (DataColumn column in columns)
                    values[column.ColumnName] = row[column] is null or DBNull ? string.Empty : row[column].ToString()?.Trim() ?? string.Empty;

                // Preview text = non-empty columns joined, fallback to row number
                string previewText = string.Join(" | ", columns.Select(c => values[c.ColumnName]).Where(v => !string.IsNullOrEmpty(v)));
                if (string.IsNullOrWhiteSpace(previewText))
                    previewText = Strings.Format("Workflow_RowFallback", rowIndex + 1);

                DataRowSelection item = new DataRowSelection
                {
                    Row = row,
                    RowIndex = rowIndex,
                    Values = values,
                    PreviewText = previewText,
                    IsSelected = true,
                };
                // Subscribed per row so that a single checkbox toggle updates the count and the
                // preview.
                item.PropertyChanged += OnRowSelectionChanged;
                _allRows.Add(item);
                rowIndex++;
            }

            ApplyRowFilter();
        }
        catch (Exception ex)
        {
            StatusText = Strings.Format("Workflow_DataSourceError", ex.Message);
        }
    }

    private async Task PopulateImageAssetsAsync(string filePath)
    {
        if (_document == null)
            return;

        // Assets from a previously loaded template are dropped first; GoBack clears them as well.
        _imageAssets.Clear();
        IEnumerable<string> imageFileNames = _document
            .Elements.OfType<ImageElement>()
            .Select(e => e.AssetFileName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (string name in imageFileNames)
        {
            byte[]? bytes = await _lpxService.GetAssetAsync(filePath, name);
            // An asset that cannot be read is skipped, and the load continues.
            if (bytes != null)
                _imageAssets.StoreAsset(name, bytes);
        }
    }
}
