using System.Diagnostics;
using System.Windows;
using ZaltaNor.Automation.App.Resources;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace ZaltaNor.Automation.App.Diagnostics;

/// <summary>
/// Shows an unexpected failure with something actionable: what happened, where to
/// send it, and a button that hands the whole report to the mail client.
/// </summary>
public partial class ErrorReportWindow : Window
{
    private readonly ErrorReport _report;

    /// <summary>
    /// Shows the failure. <paramref name="logPath"/> is where the report was
    /// written (or <see langword="null"/> if that failed too);
    /// <paramref name="canContinue"/> leaves room for a failure after which the
    /// process is not safe to keep running.
    /// </summary>
    public ErrorReportWindow(ErrorReport report, string? logPath, bool canContinue)
    {
        ArgumentNullException.ThrowIfNull(report);

        this._report = report;
        // Named controls exist only after InitializeComponent, so every assignment below must
        // follow it.
        this.InitializeComponent();

        SummaryText.Text = report.Summary;
        DetailBox.Text = report.Text;
        // With no log path the line stays empty rather than pointing at a file that was never
        // written.
        LogPathText.Text = logPath is null ? string.Empty : string.Format(Strings.Get("Error_LogPathFormat"), logPath);
        // The same button closes or continues; IsCancel in the XAML also maps Escape to it.
        CloseButton.Content = Strings.Get(canContinue ? "Error_Continue" : "Error_Close");
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(this._report.Text);
            // The label change is the only confirmation the copy worked; it is not reset
            // afterwards.
            CopyButton.Content = Strings.Get("Error_Copied");
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // The clipboard is held by another process; the full text is still
            // selectable in the details box below.
            CopyButton.Content = Strings.Get("Error_CopyFailed");
        }
    }

    private void Mail_Click(object sender, RoutedEventArgs e)
    {
        // Copy first so the report survives the mail client failing to open.
        try
        {
            // A clipboard failure here is ignored on purpose; opening the mail client is still
            // worth trying.
            Clipboard.SetText(this._report.Text);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
        }

        try
        {
            // Without shell execution the URI scheme has no handler and the call
            // throws — the report is already on the clipboard for the manual path.
            Process.Start(new ProcessStartInfo(this._report.MailtoUri()) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(
                this,
                string.Format(Strings.Get("Error_MailFailedFormat"), ErrorReport.SupportAddress),
                Strings.Get("Error_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
        => this.Close();
}
