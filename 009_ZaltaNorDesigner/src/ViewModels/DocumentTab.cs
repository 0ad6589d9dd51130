/*
 * Tracks one open tab: its label document, file path, optional data source, zoom, modified flag
 * and its own undo history. DisplayName is derived from the document name and the modified flag,
 * and is re-announced when either changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Services;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>Represents a single open document (tab) in the designer.</summary>
public sealed partial class DocumentTab : ObservableObject
{
    public string? FilePath { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private LabelDocument _document = new();

    /// <summary>
    /// Optional data source definition associated with this label.
    /// </summary>
    public DataSourceDefinition? DataSource { get; set; }

    /// <summary>
    /// Toggling this re-raises DisplayName, so the trailing star appears or disappears with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private bool _isModified;

    /// <summary>Per-tab zoom level (1.0 = 100 %).</summary>
    public double ZoomLevel { get; set; } = 1.0;

    /// <summary>Tab display name — document name with a trailing star when modified.</summary>
    public string DisplayName
    {
        get
        {
            // A null Document or Metadata, or a blank name, falls back to the untitled text. For
            // example, name "Štítek" with IsModified true gives "Štítek *".
            var name = string.IsNullOrWhiteSpace(Document?.Metadata?.Name) ? "Bez názvu" : Document.Metadata.Name;
            return IsModified ? name + " *" : name;
        }
    }

    /// <summary>
    /// Each tab creates its own service, so undo history is never shared between tabs.
    /// </summary>
    public UndoRedoService UndoRedo { get; } = new();

    /// <summary>Call manually after modifying Document directly.</summary>
    public void RefreshDisplayName() => OnPropertyChanged(nameof(DisplayName));
}
