using System.Collections.Generic;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZaltaNor.PrintStation.ViewModels;

/// <summary>
/// One selectable data row: the underlying DataRow, its column values and preview
/// text, plus a selection flag.
/// </summary>
public partial class DataRowSelection : ObservableObject
{
    /// <summary>
    /// Null-forgiving default; callers must assign Row before reading it.
    /// </summary>
    public DataRow Row              { get; set; } = default!;
    public int     RowIndex         { get; set; }
    public Dictionary<string, string> Values { get; set; } = new();
    public string  PreviewText      { get; set; } = string.Empty;

    /// <summary>
    /// Rows start ticked, so every row prints unless the operator unticks it.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;
}
