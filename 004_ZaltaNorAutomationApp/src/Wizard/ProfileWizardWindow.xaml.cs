using ZaltaNor.Automation.App.Resources;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaNor.Automation.App.Wizard;

/// <summary>
/// Modaler Einrichtungsassistent. Beim Schliessen fragt das Fenster nach, ob der Entwurf
/// gesichert werden soll, statt ihn stillschweigend zu verwerfen. Diese Datei kuemmert sich um
/// Schliessen, Layout-Absicherung sowie die Spaltenkoepfe der Druck-Vorschau
/// (`PreviewGrid_AutoGeneratingColumn`).
/// </summary>
public partial class ProfileWizardWindow : Window
{
    /// <summary>
    /// Gesetzt, wenn der ViewModel-Abschlusspfad (Speichern / Verwerfen) das Fenster selbst
    /// schliesst - dieses Flag schaltet die Nachfrage in <see cref="OnClosing"/> ab.
    /// </summary>
    private bool _closingFromViewModel;

    /// <summary>
    /// Shrinks the window to the work area minus a 40-pixel margin, but never below
    /// MinHeight/MinWidth, so on a very small screen the window can still overflow.
    /// </summary>
    public ProfileWizardWindow()
    {
        InitializeComponent();

        // Layout-Absicherung: Das Fenster kann nicht groesser als die Arbeitsflaeche werden,
        // damit Titel- und Button-Leiste auch bei kleiner Aufloesung erreichbar bleiben.
        double workHeight = SystemParameters.WorkArea.Height - 40;
        if (Height > workHeight)
        {
            Height = Math.Max(MinHeight, workHeight);
        }

        double workWidth = SystemParameters.WorkArea.Width - 40;
        if (Width > workWidth)
        {
            Width = Math.Max(MinWidth, workWidth);
        }
    }

    /// <summary>
    /// Schliesst das Fenster aus dem ViewModel heraus, ohne die Schliessenbestaetigung aus
    /// <see cref="OnClosing"/> erneut anzustossen.
    /// </summary>
    public void CloseFromViewModel()
    {
        _closingFromViewModel = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);

        // Returns without asking when the view model closes the window itself, when an earlier
        // handler already cancelled, or when no wizard view model is bound.
        if (_closingFromViewModel || e.Cancel || DataContext is not ProfileWizardViewModel viewModel)
        {
            return;
        }

        MessageBoxResult result = MessageBox.Show(
            this,
            Strings.Get("Wizard_CloseQuestion"),
            Strings.Get("Wizard_CloseTitle"),
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question,
            MessageBoxResult.Yes);

        // Cancel keeps the window open; No lets the close proceed and drops the draft.
        if (result == MessageBoxResult.Cancel)
        {
            e.Cancel = true;
            return;
        }

        if (result == MessageBoxResult.No)
        {
            return;
        }

        // Keep the profile as a draft instead of silently discarding it.
        e.Cancel = true;
        // Yes cancels this close and starts the draft save without awaiting it, since OnClosing
        // cannot wait for async work; the window stays open unless the save path closes it.
        _ = SaveDraftThenCloseAsync(viewModel);
    }

    private async Task SaveDraftThenCloseAsync(ProfileWizardViewModel viewModel)
    {
        // Exceptions from the save land in the discarded task and are not observed by OnClosing.
        await viewModel.SaveDraftCommand.ExecuteAsync(null);
    }

    private void PreviewGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Prettifies column headers: replaces "_" with "__" to prevent AccessKey behavior ("_A" becomes "A")
        // and allows "_" to literally appear as a single "_" in the header.
        if (e?.Column.Header is string header && header.Contains('_', StringComparison.Ordinal))
        {
            // A single underscore in a header would be read as an access-key marker and disappear;
            // doubling it shows one literal underscore, so "_A" stays "_A".
            e.Column.Header = header.Replace("_", "__", StringComparison.Ordinal);
        }
    }
}
