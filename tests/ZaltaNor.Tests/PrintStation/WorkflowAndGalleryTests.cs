/*
 * Covers the print workflow for a template with its own CSV source, the template gallery's scan of
 * a folder, and the watermark decision under an open trial, all on the shared station fixture.
 */
using ZaltaNor.Core.Models;
using ZaltaNor.PrintStation.Models;
using ZaltaNor.PrintStation.Services;
using ZaltaNor.PrintStation.ViewModels;
using ZaltaNor.Tests.TestSupport;

namespace ZaltaNor.Tests.PrintStation;

public class WorkflowAndGalleryTests
{
    private readonly StationFixture _station = new();

    [Fact]
    public async Task A_template_with_a_csv_source_lists_rows_and_prompts_and_a_filter_narrows_the_rows_to_print()
    {
        string csv = _station.WriteCsv("Code,Name", "1,Bolt", "2,Nut", "3,Washer");
        string path = await _station.SaveLabelAsync("rows.lpx", d =>
        {
            d.PromptFields.Add(new PromptField { Name = "Lot", DefaultValue = "L1" });
            d.DataSource = new DataSourceDefinition { Type = DataSourceType.Csv, FilePath = csv, CsvDelimiter = "," };
        });
        var vm = new PrintWorkflowViewModel(_station.Lpx, _station.Renderer, _station.Printer, _station.Assets, _station.Policy);

        vm.Initialize(new TemplateInfo { FilePath = path, DisplayName = "Rows" }, new AppSettings());
        // Initialize returns before loading ends, so the test waits for loading to finish and the
        // document to appear.
        await Wait.UntilAsync(() => !vm.IsLoading && vm.Document is not null);

        Assert.Equal(3, vm.DataRows.Count);
        Assert.Equal(["Code", "Name"], vm.ColumnFilters.Select(f => f.ColumnName));
        Assert.Equal(("Lot", "L1"), (Assert.Single(vm.PromptFields).Name, vm.PromptFields[0].Value));
        // The settings name no printer, and P1 from the fixture's list is selected.
        Assert.Equal("P1", vm.SelectedPrinter);

        // Filtering the Name column by "NU" keeps only Nut, so the match ignores case; the row
        // count updates later, hence the wait.
        vm.ColumnFilters[1].FilterText = "NU";
        await Wait.UntilAsync(() => vm.DataRows.Count == 1);
        Assert.Equal(1, vm.SelectedRowCount);

        // The print command itself can't run here (its warnings open WPF windows); it merges the
        // selected rows over the prompt values exactly as these placeholders are built.
        var values = vm.BuildPlaceholders();
        // Row 2's Code and Name are joined with the Lot prompt's default in one placeholder set.
        Assert.Equal(("2", "Nut", "L1"), (values["Code"], values["Name"], values["Lot"]));
    }

    [Fact]
    public async Task The_gallery_lists_each_template_with_name_size_and_thumbnail_and_keeps_a_broken_file()
    {
        await _station.SaveLabelAsync("box.lpx");
        File.WriteAllText(Path.Combine(_station.Folder, "broken.lpx"), "not a zip");
        var catalog = new TemplateCatalogService(_station.Lpx, new ThumbnailService(_station.Renderer), _station.Assets);

        var templates = await catalog.ScanFolderAsync(_station.Folder);

        Assert.Collection(templates,
            box =>
            {
                Assert.Equal(("Box label", "box.lpx", 60.0, 40.0), (box.DisplayName, box.FileName, box.WidthMm, box.HeightMm));
                // The first four bytes are the PNG signature, so the thumbnail was rendered as
                // PNG.
                Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], box.Thumbnail![..4]);
            },
            broken => Assert.Equal(("broken", null), (broken.DisplayName, broken.Thumbnail)));
    }

    [Fact]
    public async Task An_open_trial_never_watermarks_and_an_unreadable_label_is_read_without_origin()
    {
        string label = await _station.SaveLabelAsync("box.lpx");
        string broken = Path.Combine(_station.Folder, "broken.lpx");
        File.WriteAllText(broken, "not a zip");

        Assert.False(await _station.Policy.ShouldWatermarkAsync(label));
        Assert.False(await _station.Policy.ShouldWatermarkAsync(broken));
        // While the trial is open no label is watermarked, whether it reads fine, can't be parsed
        // or doesn't exist.
        Assert.False(await _station.Policy.ShouldWatermarkAsync(Path.Combine(_station.Folder, "missing.lpx")));
    }
}
