/*
 * Drives the scan station view model against a CSV of products: a scanned code looks up its row,
 * the row picks template, copies and printer, and submitting an empty scan prints the found
 * record. Errors for unknown, duplicate and incomplete records, a missing code column, bad typed
 * copies and a printer that isn't installed are checked, each leaving the recording printer
 * untouched.
 */
using ZaltaNor.Core.Models;
using ZaltaNor.PrintStation.Models;
using ZaltaNor.PrintStation.Resources;
using ZaltaNor.PrintStation.Services;
using ZaltaNor.PrintStation.ViewModels;

namespace ZaltaNor.Tests.PrintStation;

public class ScanStationTests
{
    private readonly StationFixture _station = new();

    /// <summary>
    /// Every call rewrites box.lpx and data.csv in the shared fixture folder; the rows hold one
    /// good code (1001), one with an empty required Batch (1002), a duplicated code (1003) and one
    /// naming printer P9, which the fixture doesn't list. edit adjusts the scan settings before the
    /// view model opens them.
    /// </summary>
    private async Task<(ScanViewModel Vm, AppSettings Settings)> OpenAsync(Action<ScanSettings>? edit = null)
    {
        await _station.SaveLabelAsync("box.lpx", d =>
            d.PromptFields.Add(new PromptField { Name = "Batch", IsRequired = true }));
        var settings = new AppSettings
        {
            TemplateFolderPath = _station.Folder,
            DataSource = new DataSourceDefinition
            {
                Type = DataSourceType.Csv, CsvDelimiter = ",",
                FilePath = _station.WriteCsv("Code,Name,Template,Qty,Printer,Batch",
                    "1001,Bolt,box,3,P2,B7", "1002,Nut,box,2,P1,", "1003,Pin,box,1,P1,B1", "1003,Pin2,box,1,P1,B2",
                    "2001,Gone,box,1,P9,B1"),
            },
            Scan = new ScanSettings
            {
                Enabled = true, CodeColumn = "Code",
                TemplateMode = ScanTemplateMode.FromColumn, TemplateColumn = "Template",
                CopiesMode = ScanCopiesMode.FromColumn, CopiesColumn = "Qty",
                PrinterMode = ScanPrinterMode.FromColumn, PrinterColumn = "Printer",
            },
        };
        edit?.Invoke(settings.Scan);
        var vm = new ScanViewModel(_station.Lpx, _station.Renderer, _station.Printer, _station.Assets, _station.Policy);
        await vm.OpenAsync(settings);
        return (vm, settings);
    }

    /// <summary>
    /// Submitting text looks a code up; submitting empty text after a found record prints that
    /// record.
    /// </summary>
    private static async Task ScanAsync(ScanViewModel vm, string code)
    {
        vm.ScanText = code;
        await vm.SubmitCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task A_scanned_code_shows_its_record_and_prints_its_template_with_copies_and_printer_from_the_data()
    {
        var (vm, _) = await OpenAsync();
        Assert.Equal(5, vm.Rows!.Count);

        await ScanAsync(vm, "1001");

        Assert.Equal(ScanState.Found, vm.State);
        Assert.Contains(new ScanField("Name", "Bolt"), vm.Fields);
        // Copies and printer come back as the raw column text "3" and "P2"; the printed label
        // carries copies as the number 3.
        Assert.Equal(("box", "3", "P2"), (vm.TemplateName, vm.CopiesFromData, vm.PrinterFromData));
        Assert.NotNull(vm.PreviewPlaceholders);

        await ScanAsync(vm, "");

        var label = Assert.Single(_station.Printer.Labels);
        Assert.Equal(("P2", 3, "Bolt", "B7"), (label.Printer, label.Copies, label.Values["Name"], label.Values["Batch"]));
        Assert.Equal(ScanState.Printed, vm.State);
        Assert.True(Assert.Single(vm.History).Ok);
    }

    [Fact]
    public async Task Unknown_ambiguous_and_incomplete_records_are_reported_and_nothing_prints()
    {
        var (vm, settings) = await OpenAsync();

        await ScanAsync(vm, "999");
        Assert.Equal((ScanState.Error, Strings.Format("Scan_ErrorNotFound", "999")), (vm.State, vm.Message));
        // The unknown code stays in the box after the error.
        Assert.Equal("999", vm.ScanText);

        await ScanAsync(vm, "1003");
        Assert.Equal(Strings.Format("Scan_ErrorAmbiguous", "1003", 2), vm.Message);

        // The required prompt Batch has no default and the record leaves it empty.
        await ScanAsync(vm, "1002");
        Assert.Equal(Strings.Format("Scan_ErrorPromptRequired", "Batch"), vm.Message);
        Assert.False(vm.HasRecord);

        // A scanner that drops leading zeros still finds the record.
        await ScanAsync(vm, "01001");
        Assert.Equal(ScanState.Found, vm.State);

        settings.Scan.CodeColumn = "Sku";
        await vm.OpenAsync(settings);
        await ScanAsync(vm, "1001");
        // After reopening with a column the data lacks, every scan fails on the column itself, and
        // Print then has no record to send.
        Assert.Equal(Strings.Format("Scan_ErrorCodeColumn", "Sku"), vm.Message);

        await vm.PrintCommand.ExecuteAsync(null);
        Assert.Empty(_station.Printer.Labels);
    }

    [Fact]
    public async Task Typed_copies_are_checked_against_the_maximum_and_a_printer_not_installed_is_refused()
    {
        var (vm, _) = await OpenAsync(s => { s.CopiesMode = ScanCopiesMode.Manual; s.MaxCopies = 5; });
        await ScanAsync(vm, "1001");

        vm.CopiesText = "6";
        await ScanAsync(vm, "");
        Assert.Equal(Strings.Format("Scan_ErrorCopiesRange", 6, 5), vm.Message);
        vm.CopiesText = "2.5";
        await ScanAsync(vm, "");
        Assert.Equal(Strings.Format("Scan_ErrorCopiesInvalid", "2.5", 5), vm.Message);
        // A comma with a zero fraction is taken as 2 copies, while 2.5 was refused as invalid.
        vm.CopiesText = "2,0";
        await ScanAsync(vm, "");
        Assert.Equal(2, Assert.Single(_station.Printer.Labels).Copies);

        var (other, _) = await OpenAsync();
        await ScanAsync(other, "2001");
        await ScanAsync(other, "");
        Assert.Equal(Strings.Format("Scan_ErrorPrinterMissing", "P9"), other.Message);
        // Both view models share the fixture's printer, so the single label is still the one from
        // the manual-copies scan and P9 added nothing.
        Assert.Single(_station.Printer.Labels);
    }
}
