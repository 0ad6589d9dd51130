using CommunityToolkit.Mvvm.ComponentModel;

namespace ZaltaNor.Automation.App.Wizard;

/// <summary>One row of the listed data columns: which source column fills which template placeholder.</summary>
public sealed partial class DataColumnMappingRow : ObservableObject
{
    [ObservableProperty]
    private string? _placeholder;

    [ObservableProperty]
    private string? _sourceColumn;
}
