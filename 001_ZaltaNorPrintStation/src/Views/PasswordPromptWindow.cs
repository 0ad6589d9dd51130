using System.Windows;

namespace ZaltaNor.PrintStation.Views;

/// <summary>
/// Passwortabfrage im App-Stil (siehe <c>Views/PasswordPromptWindow.xaml</c>).
/// Wie <c>ShowDialog</c> blockiert der Aufruf bis die Passworteingabe
/// bestätigt oder abgebrochen wird.
/// </summary>
public partial class PasswordPromptWindow : Window
{
    public PasswordPromptWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Zeigt den Dialog an und gibt das eingegebene Passwort zurück — oder <c>null</c>, wenn
    /// der Anwender abbricht.
    /// </summary>
    public static string? Ask()
    {
        // Application.Current may be null, and then the dialog has no owner.
        var app = Application.Current;
        var window = new PasswordPromptWindow
        {
            Owner = app?.MainWindow,
        };
        // Closing the window, or any result other than true, is treated as cancel and returns
        // null; an empty password confirmed with OK returns an empty string.
        return window.ShowDialog() == true ? window.PasswordInput.Password : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
