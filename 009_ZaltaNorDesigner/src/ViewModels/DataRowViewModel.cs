/*
 * Holds one row of the row-selection dialog: a fixed row index and preview text, plus an
 * observable selection flag that starts true, so each row begins selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>Eine Zeile im Index-/Datenzeilen-Auswahldialog: Zeilenindex, lesbare Vorschau und Auswahlzustand.</summary>
public sealed partial class DataRowViewModel : ObservableObject
{
    public int RowIndex { get; }
    public string PreviewText { get; }
    [ObservableProperty] private bool _isSelected = true;

    public DataRowViewModel(int rowIndex, string previewText)
    {
        RowIndex = rowIndex;
        PreviewText = previewText;
    }
}
