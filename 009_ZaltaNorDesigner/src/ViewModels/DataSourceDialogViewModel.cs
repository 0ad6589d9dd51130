/*
 * Holds the form state for one data source while the dialog is open. The selected type decides
 * which group of inputs is shown. The constructor copies in an existing definition, BrowseFile
 * fills FilePath from a file picker, and BuildDefinition turns the form back into a definition
 * with blank text fields stored as null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZaltaNor.Core.Models;
using Microsoft.Win32;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>
/// ViewModel for the data source configuration dialog.
/// </summary>
public sealed partial class DataSourceDialogViewModel : ObservableObject
{
    /// <summary>
    /// Changing the type raises change notices for all three visibility flags, so only the input
    /// group that matches the new type is shown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCsvVisible), nameof(IsExcelVisible), nameof(IsSqlVisible))]
    private DataSourceType _selectedType;

    public bool IsCsvVisible => SelectedType is DataSourceType.Csv;
    public bool IsExcelVisible => SelectedType is DataSourceType.Excel;
    public bool IsSqlVisible => SelectedType is DataSourceType.Sql;

    [ObservableProperty]
    private string _filePath = string.Empty;

    [ObservableProperty]
    private string _sheetName = string.Empty;

    [ObservableProperty]
    private string _connectionString = string.Empty;

    [ObservableProperty]
    private string _query = string.Empty;

    /// <summary>
    /// A new data source starts with a header row. The constructor overwrites this value when an
    /// existing definition is given.
    /// </summary>
    [ObservableProperty]
    private bool _hasHeaderRow = true;

    /// <summary>
    /// Backing fields are set directly, so no change events fire during construction. Null strings
    /// become empty so text boxes bind cleanly. With no existing definition, the default type and
    /// the header-row default stay as they are.
    /// </summary>
    public DataSourceDialogViewModel(DataSourceDefinition? existing = null)
    {
        if (existing is null)
            return;

        _selectedType = existing.Type;
        _filePath = existing.FilePath ?? string.Empty;
        _sheetName = existing.SheetName ?? string.Empty;
        _connectionString = existing.ConnectionString ?? string.Empty;
        _query = existing.Query ?? string.Empty;
        _hasHeaderRow = existing.HasHeaderRow;
    }

    [RelayCommand]
    private void BrowseFile()
    {
        // Excel gets the .xlsx/.xls filter. Any other type, SqlQuery included, gets the CSV and
        // text filter.
        var filter = SelectedType == DataSourceType.Excel
            ? "Soubory Excel (*.xlsx;*.xls)|*.xlsx;*.xls|Všechny soubory (*.*)|*.*"
            : "Soubory CSV (*.csv;*.txt)|*.csv;*.txt|Všechny soubory (*.*)|*.*";

        var dlg = new OpenFileDialog
        {
            Title  = "Vybrat datový soubor",
            Filter = filter,
        };

        // ShowDialog returns bool?. Only an explicit true updates FilePath, so cancelling keeps
        // the previous path.
        if (dlg.ShowDialog() == true)
            FilePath = dlg.FileName;
    }

    /// <summary>Builds the <see cref="DataSourceDefinition"/> from the current form state.</summary>
    public DataSourceDefinition BuildDefinition() => new()
    {
        Type           = SelectedType,
        FilePath       = string.IsNullOrWhiteSpace(FilePath)       ? null : FilePath,
        SheetName      = string.IsNullOrWhiteSpace(SheetName)      ? null : SheetName,
        ConnectionString = string.IsNullOrWhiteSpace(ConnectionString) ? null : ConnectionString,
        Query          = string.IsNullOrWhiteSpace(Query)          ? null : Query,
        HasHeaderRow   = HasHeaderRow,
    };
}
