/*
 * Backs a print dialog by loading printer names from the print service and choosing one, and by
 * optionally loading data-source rows so the user can tick which records to print. The caller
 * supplies the data source definition and sheet layout through the two setters before the dialog
 * uses them. Turning UseDataSource on starts a background row load when no rows exist yet and none
 * is running. Row loading builds a short text preview per row and reports failures through
 * RowLoadError instead of throwing. SelectedRowIndices then gives the ticked rows' indices.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;

namespace ZaltaNor.Designer.ViewModels;

public sealed partial class PrintDialogViewModel : ObservableObject
{
    private readonly IPrintService _printService;

    [ObservableProperty]
    private string? _selectedPrinter;

    [ObservableProperty]
    private int _copies = 1;

    [ObservableProperty]
    private bool _useDataSource;

    [ObservableProperty]
    private int _startColumn = 1;

    [ObservableProperty]
    private int _startRow = 1;

    [ObservableProperty]
    private bool _hasSheetLayout;

    [ObservableProperty]
    private string _sheetInfoText = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isLoadingRows;

    [ObservableProperty]
    private string? _rowLoadError;

    private DataSourceDefinition? _dataSourceDefinition;

    public ObservableCollection<string> AvailablePrinters { get; } = new();
    public ObservableCollection<DataRowViewModel> DataRows { get; } = new();

    public PrintDialogViewModel(IPrintService printService)
    {
        ArgumentNullException.ThrowIfNull(printService);
        _printService = printService;
    }

    public void SetDataSource(DataSourceDefinition? definition) => _dataSourceDefinition = definition;

    public void SetSheetLayout(SheetLayout? layout)
    {
        // When layout is null only HasSheetLayout changes, and SheetInfoText keeps whatever it
        // held before.
        HasSheetLayout = layout is not null;
        if (layout is not null)
            SheetInfoText = $"Archový tisk: {layout.Columns}x{layout.Rows} " +
                            $"({layout.SheetWidthMm:0}x{layout.SheetHeightMm:0} mm, {layout.LabelsPerSheet} etiket/arch)";
    }

    partial void OnUseDataSourceChanged(bool value)
    {
        // The task is discarded, so these guards stop a second load while one is running or once
        // rows exist.
        if (value && !IsLoadingRows && DataRows.Count == 0 && _dataSourceDefinition is not null)
            _ = LoadRowsAsync(_dataSourceDefinition);
    }

    /// <summary>
    /// A new list is built on each read, ordered as DataRows, which is ascending row index.
    /// </summary>
    public IReadOnlyList<int> SelectedRowIndices =>
        DataRows.Where(r => r.IsSelected).Select(r => r.RowIndex).ToList().AsReadOnly();

    [RelayCommand]
    private void SelectAll() { foreach (var row in DataRows) row.IsSelected = true; }

    [RelayCommand]
    private void DeselectAll() { foreach (var row in DataRows) row.IsSelected = false; }

    public async Task LoadPrintersAsync(string? preferredPrinter = null)
    {
        IsLoading = true;
        try
        {
            var printers = await _printService.GetAvailablePrintersAsync();
            AvailablePrinters.Clear();
            foreach (var p in printers)
                AvailablePrinters.Add(p);

            // A preferred name missing from the list falls back to the first printer, and an empty
            // list leaves null.
            if (!string.IsNullOrWhiteSpace(preferredPrinter) && AvailablePrinters.Contains(preferredPrinter))
                SelectedPrinter = preferredPrinter;
            else
                SelectedPrinter = AvailablePrinters.Count > 0 ? AvailablePrinters[0] : null;
        }
        finally
        {
            // The flag is reset even when the service throws, and that exception still reaches the
            // caller.
            IsLoading = false;
        }
    }

    public async Task LoadRowsAsync(DataSourceDefinition? definition = null)
    {
        // An explicit argument takes precedence over the stored definition, which is not
        // overwritten.
        var def = definition ?? _dataSourceDefinition;
        // Clearing happens before the early return, so a null or None source ends with no rows and
        // no error.
        DataRows.Clear();
        RowLoadError = null;

        if (def is null || def.Type == DataSourceType.None) return;

        IsLoadingRows = true;
        try
        {
            var provider = new DataProviderFactory(Microsoft.Data.SqlClient.SqlClientFactory.Instance).CreateProvider(def.Type);
            DataTable table = await provider.GetDataAsync(def).ConfigureAwait(true);

            // Only the first three columns feed the preview text.
            var previewCols = table.Columns.Cast<DataColumn>().Take(3).ToList();

            for (int i = 0; i < table.Rows.Count; i++)
            {
                var row = table.Rows[i];
                // Empty values, including DBNull, are dropped, so cells "A", null and " B " give
                // "A | B".
                var parts = previewCols
                    .Select(c => row[c]?.ToString()?.Trim() ?? string.Empty)
                    .Where(v => !string.IsNullOrEmpty(v));
                string preview = string.Join(" | ", parts);
                // The fallback label counts from 1, while RowIndex stays the zero-based table
                // position.
                if (string.IsNullOrWhiteSpace(preview)) preview = $"Řádek {i + 1}";
                DataRows.Add(new DataRowViewModel(i, preview));
            }

            // An empty result is shown as an error message rather than a silent empty list.
            if (DataRows.Count == 0)
                RowLoadError = "Datový zdroj neobsahuje žádné záznamy.";
        }
        catch (Exception ex)
        {
            // Any failure is turned into a message and not rethrown, which the fire-and-forget
            // call relies on.
            RowLoadError = "Chyba načítání dat: " + ex.Message;
        }
        finally
        {
            IsLoadingRows = false;
        }
    }
}
