using CommunityToolkit.Mvvm.ComponentModel;

namespace ZaltaNor.PrintStation.ViewModels;

/// <summary>One grid column's filter text.</summary>
public sealed partial class PrintStationColumnFilterVm : ObservableObject
{
    public PrintStationColumnFilterVm(string columnName)
    {
        ColumnName = columnName;
    }

    public string ColumnName { get; }

    [ObservableProperty]
    private string _filterText = string.Empty;

    /// <summary>
    /// Fires on every edit, even to empty text, and does nothing while no parent has set
    /// OnFilterChanged.
    /// </summary>
    partial void OnFilterTextChanged(string value) => OnFilterChanged?.Invoke();

    /// <summary>Hook parent view model to reapply filter/sort after a column filter edit.</summary>
    public System.Action? OnFilterChanged { get; set; }
}
