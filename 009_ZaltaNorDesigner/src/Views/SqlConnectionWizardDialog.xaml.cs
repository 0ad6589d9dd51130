using System.Windows;
using System.Windows.Controls;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Views;

public partial class SqlConnectionWizardDialog : Window
{
    /// <summary>
    /// All settings and validation live here, and the window only copies results out of it after a
    /// successful finish.
    /// </summary>
    private readonly SqlConnectionWizardViewModel _vm;

    /// <summary>
    /// Stays empty unless the dialog was confirmed, so callers should read it only when ShowDialog
    /// returns true.
    /// </summary>
    public string ResultConnectionString { get; private set; } = string.Empty;
    public string ResultQuery { get; private set; } = string.Empty;

    public SqlConnectionWizardDialog(string? existingConnectionString = null, string? existingQuery = null)
    {
        InitializeComponent();
        _vm = new SqlConnectionWizardViewModel(existingConnectionString, existingQuery);
        DataContext = _vm;

        // Pre-fill PasswordBox after parsing (PasswordBox isn't bindable directly)
        Loaded += (_, _) => PasswordBoxCtrl.Password = _vm.Password;
    }

    // ── Auth radio ───────────────────────────────────────────
    private void SqlAuthRadio_Click(object sender, RoutedEventArgs e)
        => _vm.UseWindowsAuth = false;

    /// <summary>
    /// The PasswordBox has no binding, so this handler is the only path from typed text into the
    /// view model's password.
    /// </summary>
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        => _vm.Password = PasswordBoxCtrl.Password;

    // ── Dialog1 buttons ──────────────────────────────────────
    private void FinishButton_Click(object sender, RoutedEventArgs e)
    {
        // A failed finish leaves the dialog open and the results untouched.
        if (!_vm.TryFinish()) return;
        ResultConnectionString = _vm.ResultConnectionString;
        ResultQuery            = _vm.ResultQuery;
        // Setting DialogResult closes the window, so both results must be assigned before this
        // line.
        DialogResult           = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;
}
