using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ZaltaNor.Automation.App.Resources;

namespace ZaltaNor.Automation.App.Diagnostics;

/// <summary>
/// Support package: gather logs, profiles, history and printers into one
/// file, and mail or save it.
/// </summary>
public partial class SupportPackageWindow : Window
{
    /// <summary>
    /// 20 MB: packages of this size or more are not offered for mailing.
    /// </summary>
    private const long MailLimitBytes = 20L * 1024 * 1024;

    private readonly string _dataRoot;
    private readonly string? _serviceState;
    private readonly string? _serviceAccount;

    public SupportPackageWindow(
        string dataRoot,
        string? serviceState,
        string? serviceAccount)
    {
        // An empty data root would resolve paths against the working directory, so it is refused
        // here.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);

        _dataRoot = dataRoot;
        _serviceState = serviceState;
        _serviceAccount = serviceAccount;

        InitializeComponent();
    }

    private static string DefaultFileName() =>
        string.Format(
            CultureInfo.InvariantCulture,
            "ZaltaNor-support-{0}-{1:yyyyMMdd-HHmm}.zip",
            Environment.MachineName,
            DateTime.Now);

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = DefaultFileName(),
            DefaultExt = ".zip",
            Filter = Strings.Get("Support_ZipFilter") + "|*.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        string? result = await BuildAsync(dialog.FileName);
        if (result is null)
        {
            return;
        }

        ShowStatus(string.Format(Strings.Get("Support_SavedFormat"), result), error: false);
        Reveal(result);
    }

    /// <summary>
    /// The package is built in a staging folder under local AppData and is
    /// left there after sending.
    /// </summary>
    private async void Mail_Click(object sender, RoutedEventArgs e)
    {
        // A fixed folder; each package gets a time-stamped name, so later builds add files here
        // rather than replacing them.
        string staging = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZaltaNor",
            "Support");
        string path = Path.Combine(staging, DefaultFileName());

        string? result = await BuildAsync(path);
        if (result is null)
        {
            return;
        }

        // At or over 20 MB the file is only revealed, since mailers commonly reject attachments
        // that size.
        long size = new FileInfo(result).Length;
        if (size >= MailLimitBytes)
        {
            ShowStatus(
                string.Format(Strings.Get("Support_TooLargeFormat"), result),
                error: true);
            Reveal(result);
            return;
        }

        string subject = string.Format(
            Strings.Get("Support_MailSubjectFormat"),
            Environment.MachineName);
        string body = Strings.Get("Support_MailBody");

        SetBusy(busy: true, status: Strings.Get("Support_MailOpening"));
        MapiMailResult mail = await MapiMail.SendAsync(
            new System.Windows.Interop.WindowInteropHelper(this).Handle,
            "support@vendor.example",
            subject,
            body,
            result);
        // The busy state is cleared before the result is shown, so the buttons work again even
        // after a cancel.
        SetBusy(busy: false, status: null);

        switch (mail)
        {
            case MapiMailResult.Done:
                ShowStatus(Strings.Get("Support_MailDone"), error: false);
                break;
            case MapiMailResult.Cancelled:
                ShowStatus(
                    string.Format(Strings.Get("Support_MailCancelledFormat"), result),
                    error: false);
                break;
            // Covers Unsupported and any other value.
            default:
                // No MAPI client: mailto cannot attach, so the file is
                // revealed for them to drop in.
                ShowStatus(
                    string.Format(
                        Strings.Get("Support_MailFallbackFormat"),
                        result,
                        "support@vendor.example"),
                    error: false);
                OpenMailto(subject, body);
                Reveal(result);
                break;
        }
    }

    /// <summary>
    /// Runs off the UI thread and disables the window's controls while the
    /// package is built.
    /// </summary>
    private async Task<string?> BuildAsync(string path)
    {
        SetBusy(busy: true, status: Strings.Get("Support_Building"));

        // The checkbox is read here, on the UI thread, before the work moves to the pool.
        var options = new SupportPackageOptions(
            _dataRoot,
            path,
            IncludeRowData.IsChecked == true,
            _serviceState,
            _serviceAccount);

        try
        {
            // Only IO and access errors are caught; others, such as a SqliteException raised
            // before the ledger is reached, propagate out of the async void handlers.
            await Task.Run(() => SupportPackage.Create(options));
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStatus(
                string.Format(Strings.Get("Support_FailedFormat"), ex.Message),
                error: true);
            return null;
        }
        finally
        {
            SetBusy(busy: false, status: null);
        }
    }

    private void SetBusy(bool busy, string? status)
    {
        SaveButton.IsEnabled = !busy;
        MailButton.IsEnabled = !busy;
        CloseButton.IsEnabled = !busy;
        IncludeRowData.IsEnabled = !busy;
        Cursor = busy ? Cursors.Wait : null;

        if (status is not null)
        {
            ShowStatus(status, error: false);
        }
    }

    private void ShowStatus(string text, bool error)
    {
        StatusText.Text = text;
        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
            error
                ? System.Windows.Media.Color.FromRgb(0xB3, 0x26, 0x1E)
                : System.Windows.Media.Color.FromRgb(0x2E, 0x2A, 0x26));
        StatusText.Visibility = Visibility.Visible;
    }

    /// <summary>Selects the built file so the user can drag it into any mailer.</summary>
    private static void Reveal(string path)
    {
        try
        {
            // The path is quoted so that spaces in it do not break the /select argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
            {
                UseShellExecute = false
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Already in the status line's message; there is nothing to do here.
        }
    }

    private void OpenMailto(string subject, string body)
    {
        try
        {
            // mailto needs shell execution to reach the registered handler; the subject and body
            // are percent-escaped for the URI.
            Process.Start(new ProcessStartInfo(
                "mailto:support@vendor.example"
                    + "?subject=" + Uri.EscapeDataString(subject)
                    + "&body=" + Uri.EscapeDataString(body))
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No handler there either; the file is revealed for manual sending.
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
