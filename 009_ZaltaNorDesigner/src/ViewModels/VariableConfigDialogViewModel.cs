using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Views;
using ZaltaNor.Engine.Data;
using ZaltaNor.Printing.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Printing;
using System.Runtime;
using System.Text;
using System.Windows;
namespace ZaltaNor.Designer.ViewModels;

/// <summary>Wraps a column name together with its filter text.</summary>
public sealed partial class ColumnFilterViewModel : ObservableObject
{
    public string ColumnName { get; }
    /// <summary>
    /// Lets the owner recompute filtering when any column's text changes, without each filter
    /// knowing the others.
    /// </summary>
    public Action? OnFilterChanged { get; set; }

    [ObservableProperty] private string _filterText = string.Empty;

    public ColumnFilterViewModel(string columnName) => ColumnName = columnName;

    partial void OnFilterTextChanged(string value) => OnFilterChanged?.Invoke();
}

public sealed record ChoiceOption<T>(T Value, string Label)
{
    /// <summary>
    /// Combo boxes without a template show ToString, so the label is displayed instead of the
    /// record's default text.
    /// </summary>
    public override string ToString() => Label;
}

// ── Encoding display model ────────────────────────────────────────────────────

public sealed record CsvEncodingOption(string Label, string Value);
