using System.Windows;

namespace ZaltaNor.Automation.App;

/// <summary>
/// Asks for the account the service should log on as and its password; the built-in accounts
/// (LocalSystem, LocalService, NetworkService) take none.
/// </summary>
public partial class ServiceAccountWindow : Window
{
    public ServiceAccountWindow(string? currentAccount)
    {
        InitializeComponent();
        AccountBox.Text = currentAccount ?? string.Empty;
    }

    /// <summary>The account entered, or null when the dialog was cancelled.</summary>
    public string? Account { get; private set; }

    public string? Password { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(AccountBox.Text))
        {
            AccountBox.Focus();
            return;
        }

        Account = AccountBox.Text.Trim();
        Password = PasswordBox.Password.Length == 0 ? null : PasswordBox.Password;
        DialogResult = true;
    }
}
