using ZaltaNor.Designer.Resources;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaNor.Designer.Views;

public partial class PromptDialog : Window
{
    public PromptDialog()
    {
        InitializeComponent();
        // Focus and selection happen on Loaded because the TextBox cannot take focus before the
        // window is shown.
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    /// <summary>Trimmed text entered by the user. Null until they press OK.</summary>
    public string? Result { get; private set; }

    /// <summary>
    /// Shows the dialog modally and returns the trimmed text, or null when the
    /// user pressed Cancel / closed the window. Prefer this over <see cref="System.Windows.MessageBox"/>
    /// for inline text-input forms.
    /// </summary>
    public static string? Ask(Window owner, string title, string prompt, string initial = "")
    {
        var dlg = new PromptDialog { Owner = owner, Title = title };
        dlg.PromptText.Text = prompt;
        // Guards against a null initial value passed despite the default.
        dlg.InputBox.Text = initial ?? string.Empty;
        var ok = dlg.ShowDialog();
        // When the user cancels or closes the window, Result is not returned even if it was set
        // earlier.
        return ok == true ? dlg.Result : null;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input becomes an empty string rather than null, so callers must check
        // for empty.
        Result = InputBox.Text?.Trim() ?? string.Empty;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;
}
