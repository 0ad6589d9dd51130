using System;
using ZaltaNor.Designer.Resources;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ZaltaNor.Designer.Services;

namespace ZaltaNor.Designer.Views;

public partial class PrinterDiagnosticsDialog : Window
{
    private readonly PrinterDiagnosticsService _service = new();

    public PrinterDiagnosticsDialog()
    {
        InitializeComponent();
        // The printer list is loaded after Loaded, so any enumeration error can be reported in
        // StatusText.
        Loaded += (_, _) => PopulatePrinters();
    }

    private void PopulatePrinters()
    {
        try
        {
            PrinterCombo.ItemsSource = _service.ListPrinters();
            if (PrinterCombo.Items.Count > 0) PrinterCombo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(ZaltaNor.Designer.Resources.Strings.Get("Diagnostics_EnumerateFailed"), ex.Message);
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Only string items are accepted; this also covers the case of an empty printer list.
        if (PrinterCombo.SelectedItem is not string printerName || string.IsNullOrWhiteSpace(printerName))
        {
            StatusText.Text = ZaltaNor.Designer.Resources.Strings.Get("Diagnostics_NoPrinterSelected");
            return;
        }

        // Removes characters that are invalid in file names, so the printer name can go into the
        // default file name.
        var safeName = string.Concat(printerName.Split(Path.GetInvalidFileNameChars()));
        var defaultFileName = $"printer-diagnostics-{safeName}-{DateTime.Now:yyyyMMdd-HHmmss}.txt";

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = ZaltaNor.Designer.Resources.Strings.Get("Diagnostics_SaveDialogTitle"),
            Filter = ZaltaNor.Designer.Resources.Strings.Get("Diagnostics_Filter"),
            FileName = defaultFileName,
            DefaultExt = ".txt",
            AddExtension = true,
        };
        if (dlg.ShowDialog(this) != true) return;

        // The button stays disabled during the dump to prevent overlapping exports; finally
        // re-enables it even on failure.
        SaveButton.IsEnabled = false;
        StatusText.Text = ZaltaNor.Designer.Resources.Strings.Get("Diagnostics_Working");
        try
        {
            // DumpAsync returns the path actually written, and that path is the one displayed and
            // selected in Explorer.
            var output = await _service.DumpAsync(printerName, dlg.FileName);
            StatusText.Text = string.Format(ZaltaNor.Designer.Resources.Strings.Get("Diagnostics_Saved"), output);

            // Pop the report open in Explorer so the user can confirm + share.
            try { Process.Start("explorer.exe", $"/select,\"{output}\""); }
            catch { /* non-fatal */ }
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(ZaltaNor.Designer.Resources.Strings.Get("Diagnostics_Failed"), ex.Message);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }
}
