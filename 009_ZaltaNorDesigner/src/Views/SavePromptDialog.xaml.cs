/*
 * A modal Save, Discard or Cancel prompt whose buttons record a PromptResult, which stays Cancel
 * if the window is closed any other way. Show builds the dialog, blocks until it closes and
 * returns the choice.
 */
using System.Windows;

namespace ZaltaNor.Designer.Views;

public partial class SavePromptDialog : Window
{
    public PromptResult Result { get; private set; } = PromptResult.Cancel;

    public SavePromptDialog(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        Result = PromptResult.Save;
        DialogResult = true;
    }

    private void DiscardButton_Click(object sender, RoutedEventArgs e)
    {
        Result = PromptResult.Discard;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Result = PromptResult.Cancel;
        DialogResult = false;
    }

    public static PromptResult Show(string message)
    {
        var parent = Application.Current.MainWindow;
        var dlg = new SavePromptDialog(message);
        // The main window becomes owner only once it exists and is loaded; otherwise the prompt
        // opens unowned.
        if (parent is not null && parent.IsLoaded)
            dlg.Owner = parent;
        dlg.ShowDialog();
        return dlg.Result;
    }
}
