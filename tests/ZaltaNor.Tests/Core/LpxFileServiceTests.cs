/*
 * Saves a sample LabelDocument into an .lpx zip archive through LpxFileService and checks that it
 * loads back intact: element subtypes, prompts, data source and assets. It also checks that
 * LpxIntegrityFile's content hash follows the label but ignores a stamp, that files which are not
 * label archives fail with InvalidDataException, and that CloneDocument returns an independent
 * copy.
 */
using System.IO.Compression;
using ZaltaNor.Core.FileFormat;
using ZaltaNor.Core.Models;
using ZaltaNor.Tests.TestSupport;

namespace ZaltaNor.Tests.Core;

public class LpxFileServiceTests
{
    /// <summary>
    /// Arbitrary bytes stored as an asset; only their exact return is checked.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

    /// <summary>
    /// One element of each kind, a counter on the text, a rotation and a CSV data source, so a
    /// single save covers the mixed element list.
    /// </summary>
    private static LabelDocument Sample() => new()
    {
        Metadata = { Name = "Box", Width = 60, Height = 40, PrintRotation = 90 },
        Elements =
        {
            new TextElement { Name = "T", Content = "Hello {{Name}}", CounterEnabled = true, CounterCurrentValue = 7 },
            new BarcodeElement { Name = "B", BarcodeType = BarcodeType.QRCode, Content = "123" },
            new Gs1BarcodeElement { Name = "G", Fields = { new() { AI = "10", Value = "L1" } } },
            new ImageElement { Name = "I", AssetFileName = "logo.png" },
        },
        PromptFields = { new PromptField { Name = "Name", IsRequired = true, FieldType = PromptFieldType.Date } },
        DataSource = { Type = DataSourceType.Csv, FilePath = "rows.csv" },
    };

    [Fact]
    public async Task A_saved_label_loads_back_with_its_element_types_prompts_and_assets()
    {
        var service = new LpxFileService();
        string path = Path.Combine(TestEnvironment.NewTempFolder(), "label.lpx");

        await service.SaveAsync(Sample(), path, new Dictionary<string, byte[]> { ["logo.png"] = Png });
        var loaded = await service.LoadAsync(path);

        // Collection checks order as well as type. The GS1 element's Content "10L1" is built from
        // its one field, AI 10 with value L1.
        Assert.Collection(loaded.Elements,
            e => Assert.Equal(7, Assert.IsType<TextElement>(e).CounterCurrentValue),
            e => Assert.Equal(BarcodeType.QRCode, Assert.IsType<BarcodeElement>(e).BarcodeType),
            e => Assert.Equal("10L1", Assert.IsType<Gs1BarcodeElement>(e).Content),
            e => Assert.Equal("logo.png", Assert.IsType<ImageElement>(e).AssetFileName));
        Assert.Equal(PromptFieldType.Date, Assert.Single(loaded.PromptFields).FieldType);
        // With PrintRotation 90, the 60 x 40 label prints 40 wide and 60 high.
        Assert.Equal((40.0, 60.0), (loaded.Metadata.PrintWidth, loaded.Metadata.PrintHeight));
        Assert.Equal(DataSourceType.Csv, loaded.DataSource.Type);
        // Asset names are matched without regard to case.
        Assert.Equal(Png, await service.GetAssetAsync(path, "LOGO.png"));
        Assert.Null(await service.GetAssetAsync(path, "missing.png"));
    }

    [Fact]
    public async Task The_integrity_reader_sees_the_label_and_a_hash_that_follows_its_content()
    {
        var service = new LpxFileService();
        string path = Path.Combine(TestEnvironment.NewTempFolder(), "label.lpx");
        var document = Sample();
        await service.SaveAsync(document, path);
        var first = await LpxIntegrityFile.ReadAsync(path);

        // Writing a stamp leaves the hash unchanged, so the hash covers the label and not the
        // stamp.
        await LpxIntegrityFile.WriteStampAsync(path, "{\"v\":2}");
        var stamped = await LpxIntegrityFile.ReadAsync(path);
        document.Metadata.Name = "Other";
        // Saving through the service again drops the stamp and, with the changed name, changes the
        // hash.
        await service.SaveAsync(document, path);
        var changed = await LpxIntegrityFile.ReadAsync(path);

        Assert.Contains("\"Box\"", System.Text.Encoding.UTF8.GetString(first.LabelJson));
        Assert.Equal(first.ContentHash, stamped.ContentHash);
        Assert.Equal("{\"v\":2}", stamped.Stamp);
        Assert.NotEqual(first.ContentHash, changed.ContentHash);
        Assert.Null(changed.Stamp);
    }

    [Fact]
    public async Task Loading_a_file_that_is_not_a_label_archive_fails_clearly()
    {
        string folder = TestEnvironment.NewTempFolder();
        string text = Path.Combine(folder, "text.lpx");
        await File.WriteAllTextAsync(text, "not a zip");
        string empty = Path.Combine(folder, "empty.lpx");
        // An archive with no entries: a valid zip that has no label.json.
        using (ZipFile.Open(empty, ZipArchiveMode.Create)) { }

        var service = new LpxFileService();
        var notZip = await Assert.ThrowsAsync<InvalidDataException>(() => service.LoadAsync(text));
        var noLabel = await Assert.ThrowsAsync<InvalidDataException>(() => service.LoadAsync(empty));
        // The messages name the file or the missing entry that caused the failure.
        Assert.Contains("text.lpx", notZip.Message);
        Assert.Contains("label.json", noLabel.Message);
    }

    [Fact]
    public void A_cloned_document_is_independent_of_its_source()
    {
        var source = Sample();
        var clone = LpxFileService.CloneDocument(source);
        ((TextElement)clone.Elements[0]).Content = "changed";

        Assert.Equal("Hello {{Name}}", ((TextElement)source.Elements[0]).Content);
        // The clone keeps each element's concrete type, not just its values.
        Assert.IsType<Gs1BarcodeElement>(clone.Elements[2]);
    }
}
