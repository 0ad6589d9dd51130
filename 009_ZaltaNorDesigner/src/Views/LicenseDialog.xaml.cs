/*
 * Code-behind for a licensing window that checks input, asks the user for file paths or
 * confirmation, and then hands the real work to a LicenseDialogViewModel, which is also the
 * DataContext. Offline activation builds a request and saves it to a .req file, and a token file
 * is later imported back. Online activation and deactivation await async view-model calls. An
 * offline deactivation request is built first and then saved through
 * SaveDeactivationRequestAndUnlicense. Exceptions from those view-model calls are shown in themed
 * error boxes rather than passed on, and closing reports the view model's IsActivated value as the
 * dialog result.
 */
using System.ComponentModel;
using System.Windows;
using ZaltaNor.Designer.Resources;
using ZaltaNor.Designer.ViewModels;
using ZaltaNor.Licensing;
using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Designer.Views;

public partial class LicenseDialog : Window
{
    /// <summary>
    /// One view model for the window's whole lifetime; because it is the DataContext, the
    /// LicenseKey and Email values checked below are the ones bound to the form.
    /// </summary>
    private readonly LicenseDialogViewModel _vm;

    public LicenseDialog(ILicenseService licenseService)
        : this(licenseService, onlineActivation: null) { }

    public LicenseDialog(ILicenseService licenseService, OnlineActivationService? onlineActivation)
    {
        // Only licenseService is checked, because null is an accepted value for onlineActivation.
        ArgumentNullException.ThrowIfNull(licenseService);
        InitializeComponent();
        _vm = new LicenseDialogViewModel(licenseService, onlineActivation);
        DataContext = _vm;
    }

    private void CreateRequestButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_vm.LicenseKey))
        {
            ThemedMessageBox.Show(Strings.Get("License_KeyRequired"), Strings.Get("License_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The request is built before the save dialog opens, so a build failure is reported
            // without asking for a path. Cancelling the dialog just discards the built request.
            var request = _vm.BuildActivationRequest();
            // The suggested name comes from the machine name, so machine WS01 suggests WS01.req.
            // AddExtension adds .req when the typed name has no extension.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = Strings.Get("License_CreateRequest"),
                Filter = Strings.Get("License_Filter_Req"),
                FileName = Environment.MachineName + ".req",
                DefaultExt = ".req",
                AddExtension = true
            };
            // ShowDialog returns bool?, so comparing with true treats both false and null as a
            // cancel.
            if (dialog.ShowDialog(this) != true) return;
            _vm.SaveActivationRequest(request, dialog.FileName);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(ex.Message, Strings.Get("Dialog_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ImportTokenButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Strings.Get("License_ImportToken"),
            Filter = Strings.Get("License_Filter_Lic"),
            DefaultExt = ".lic"
        };
        if (dialog.ShowDialog(this) != true) return;
        // ImportTokenFile runs outside any try block, so this handler does not catch exceptions it
        // raises.
        if (!File.Exists(dialog.FileName)) return;
        _vm.ImportTokenFile(dialog.FileName);
    }

    /// <summary>
    /// This is async void because it is an event handler, so the try/catch inside is what keeps
    /// exceptions from the awaited call inside this method.
    /// </summary>
    private async void ActivateOnlineButton_Click(object sender, RoutedEventArgs e)
    {
        // Online activation needs both the key and the email, while online deactivation below
        // needs only the email.
        if (string.IsNullOrWhiteSpace(_vm.LicenseKey) || string.IsNullOrWhiteSpace(_vm.Email))
        {
            ThemedMessageBox.Show(Strings.Get("License_KeyAndEmailRequired"), Strings.Get("License_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // CancellationToken.None means the call cannot be cancelled from this window.
            await _vm.ActivateOnlineAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(ex.Message, Strings.Get("Dialog_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void DeactivateOnlineButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_vm.Email))
        {
            ThemedMessageBox.Show(Strings.Get("License_EmailRequired"), Strings.Get("License_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Any answer other than Yes, including closing the box, aborts without contacting the
        // service.
        if (ThemedMessageBox.Show(Strings.Get("License_DeactivateConfirm"), Strings.Get("License_Title"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            await _vm.DeactivateOnlineAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(ex.Message, Strings.Get("Dialog_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CreateDeactivationRequestButton_Click(object sender, RoutedEventArgs e)
    {
        if (ThemedMessageBox.Show(Strings.Get("License_CreateDeactivationRequestConfirm"),
                Strings.Get("License_Title"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // This is declared outside the try so that the built request is still available for the
        // later save step. Because building happens first, a build failure stops before any file
        // dialog is shown.
        DeactivationRequest request;
        try
        {
            request = _vm.BuildDeactivationRequest();
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(ex.Message, Strings.Get("Dialog_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Strings.Get("License_CreateDeactivationRequest"),
            Filter = Strings.Get("License_Filter_Derq"),
            FileName = Environment.MachineName + ".derq",
            DefaultExt = ".derq",
            AddExtension = true
        };
        // Cancelling here happens after the request was built, but before
        // SaveDeactivationRequestAndUnlicense is called.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            _vm.SaveDeactivationRequestAndUnlicense(request, dialog.FileName);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(ex.Message, Strings.Get("Dialog_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // The result follows the activation state, not the button that was pressed, so a caller
        // using ShowDialog gets true only when IsActivated is true.
        DialogResult = _vm.IsActivated;
        Close();
    }
}
