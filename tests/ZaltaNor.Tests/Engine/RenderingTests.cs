/*
 * Renders labels into Skia bitmaps through EngineTestKit and judges the pictures by the share of
 * dark pixels in boxes given in millimetres. The tests cover every element kind of a sample label,
 * the watermark, dithered images, barcode symbologies and their text lines, and sheet composition.
 * They also cover print rotation, built-in pictograms, and PDF export, both under the trial and
 * refused without a licence.
 */
using SkiaSharp;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Barcodes;
using ZaltaNor.Engine.Printing;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Licensing;
using ZaltaNor.Licensing.Models;
using ZaltaNor.Engine.Licensing;
using ZaltaNor.Engine.Pictograms;
using ZaltaNor.Tests.TestSupport;
using static ZaltaNor.Tests.Engine.EngineTestKit;

namespace ZaltaNor.Tests.Engine;

public class RenderingTests
{
    /// <summary>
    /// The sample includes each element kind. The Lot value feeds both texts and both barcodes
    /// through single- and double-brace placeholders, and the first text also uses its counter.
    /// </summary>
    private static LabelDocument SampleLabel() => new()
    {
        Metadata = { Width = 100, Height = 60 },
        Elements =
        {
            new TextElement { X = 2, Y = 2, Width = 45, Height = 8, FontSize = 14, Content = "Lot {{Lot}} #{_Counter}", CounterEnabled = true, CounterCurrentValue = 7 },
            new RichTextElement { X = 50, Y = 2, Width = 45, Height = 8, Runs = { new RichTextRun { Text = "Rich {Lot}", Bold = true, FontSize = 14 } } },
            new ShapeElement { X = 2, Y = 12, Width = 20, Height = 10, FillColor = "#000000" },
            new ShapeElement { ShapeType = ShapeType.Ellipse, X = 25, Y = 12, Width = 20, Height = 10, FillColor = "#000000" },
            new ImageElement { X = 50, Y = 12, Width = 10, Height = 10, AssetFileName = "logo.png", Stretch = "Fill" },
            new BarcodeElement { BarcodeType = BarcodeType.Code128, Content = "{{Lot}}", X = 2, Y = 25, Width = 40, Height = 15, ModuleWidth = 0.3 },
            new BarcodeElement { BarcodeType = BarcodeType.QRCode, Content = "https://example.com/{Lot}", X = 60, Y = 25, Width = 20, Height = 20, ModuleWidth = 0.5 },
        },
    };

    [Fact]
    public void A_label_draws_every_element_in_its_box_and_the_watermark_only_when_asked()
    {
        var doc = SampleLabel();
        // ExcludeFromPrint means the renderer must leave this box blank.
        var hidden = new ShapeElement { X = 85, Y = 50, Width = 10, Height = 8, FillColor = "#000000", ExcludeFromPrint = true };
        doc.Elements.Add(hidden);
        // A red pixel sums to 255, under the 600 threshold in Ink, so the red logo counts as ink.
        var renderer = Renderer(new Assets { ["logo.png"] = Png(SKColors.Red) });
        var values = new Dictionary<string, string> { ["Lot"] = "A17" };

        using var plain = Paint(100, 60, t => renderer.RenderLabel(doc, t, values));
        // Every printed element must cover more than 2% of its own box with dark pixels.
        foreach (var element in doc.Elements.Where(e => e != hidden))
            Assert.True(Ink(plain, element.X, element.Y, element.Width, element.Height) > 0.02, element.GetType().Name);
        Assert.Equal(0, Ink(plain, hidden.X, hidden.Y, hidden.Width, hidden.Height));

        // No values at all still draws; the watermark changes the picture.
        using var bare = Paint(100, 60, t => renderer.RenderLabel(doc, t, null));
        using var marked = Paint(100, 60, t => renderer.RenderLabel(doc, t, values, addWatermark: true));
        // The watermark changes the pixels and adds dark area over the whole label.
        Assert.NotEqual(plain.Bytes, marked.Bytes);
        Assert.True(Ink(marked, 0, 0, 100, 60) > Ink(plain, 0, 0, 100, 60));
    }

    [Fact]
    public void The_dither_preview_shows_an_image_as_printer_dots()
    {
        // A flat grey 150 image fills the whole 20 mm label.
        var doc = new LabelDocument { Metadata = { Width = 20, Height = 20 }, Elements = { new ImageElement { Width = 20, Height = 20, AssetFileName = "grey.png", Stretch = "Fill" } } };
        var renderer = Renderer(new Assets { ["grey.png"] = Png(new SKColor(150, 150, 150)) });

        static int Black(SKBitmap b) => Enumerable.Range(0, b.Width * b.Height).Count(i => b.GetPixel(i % b.Width, i / b.Width).Red < 60);
        using var smooth = Paint(20, 20, t => renderer.RenderLabel(doc, t, null));
        using var dots = Paint(20, 20, t => { t.DitherPreviewDpi = 203; renderer.RenderLabel(doc, t, null); });
        Assert.Equal(0, Black(smooth));
        // Smooth rendering leaves no pixel with red below 60. With DitherPreviewDpi set to 203,
        // the grey becomes black and white dots, more than a tenth of them black.
        Assert.True(Black(dots) > dots.Width * dots.Height / 10);
    }

    [Fact]
    public void Each_encodable_symbology_yields_bars_and_bad_content_is_refused()
    {
        var generator = new BarcodeGenerator();
        var samples = new Dictionary<BarcodeType, string>
        {
            [BarcodeType.Code128] = "ABC-123", [BarcodeType.EAN13] = "590123412345", [BarcodeType.EAN8] = "9638507",
            [BarcodeType.UPCA] = "03600029145", [BarcodeType.UPCE] = "0123456", [BarcodeType.ITF14] = "1234567890123",
            [BarcodeType.ISBN] = "978020137962", [BarcodeType.QRCode] = "Zaltanor ✓", [BarcodeType.DataMatrix] = "DM-1",
            [BarcodeType.PDF417] = "PDF 417", [BarcodeType.Aztec] = "AZ",
        };
        foreach (var (type, content) in samples)
        {
            // Each sample is drawn with a 0.5 mm module. Only the 1D kinds are checked for height,
            // which must be exactly the 12 passed in.
            var result = generator.Generate(content, type, 0.5, height1D: 12);
            Assert.True(result.Rectangles.Count > 5, type.ToString());
            Assert.Equal(type is BarcodeType.QRCode or BarcodeType.DataMatrix or BarcodeType.PDF417 or BarcodeType.Aztec, result.Is2D);
            if (!result.Is2D) Assert.Equal(12, result.TotalHeight, 6);
        }

        // The check digit of 590123412345 is 7.
        Assert.Throws<BarcodeGenerationException>(() => generator.Generate("5901234123458", BarcodeType.EAN13, 0.33));
        // A letter has no place in an EAN-13.
        Assert.Throws<BarcodeGenerationException>(() => generator.Generate("59012341234A", BarcodeType.EAN13, 0.33));
        // MaxiCode and MicroQR content is refused with the same exception type.
        Assert.Throws<BarcodeGenerationException>(() => generator.Generate("MAXI", BarcodeType.MaxiCode, 0.33));
        Assert.Throws<BarcodeGenerationException>(() => generator.Generate("MQR", BarcodeType.MicroQR, 0.33));
    }

    [Fact]
    public void An_ean13_prints_its_first_digit_left_of_the_bars_and_long_guard_bars()
    {
        // 31.35 mm is 95 modules × 0.33 mm, the width of an EAN-13 symbol.
        var ean = new BarcodeElement { BarcodeType = BarcodeType.EAN13, Content = "590123412345", X = 10, Y = 2, Width = 31.35, Height = 20, ModuleWidth = 0.33 };
        var doc = new LabelDocument { Metadata = { Width = 50, Height = 25 }, Elements = { ean } };

        // The first check looks for ink from the first digit in the 7 modules left of x 10,
        // between y 19.2 and 21.8.
        using var bitmap = Paint(50, 25, t => Renderer().RenderLabel(doc, t, null));
        // Bars end 3 mm of text above the bottom (y 19); the start guard reaches on into the text line.
        Assert.True(Ink(bitmap, 10 - 7 * 0.33, 19.2, 7 * 0.33, 2.6) > 0.05);
        // Just below y 19, module 0 of the start guard is still dark. The 42 modules of left-hand
        // digits, modules 3 to 44, have already ended.
        Assert.True(Ink(bitmap, 10, 19.05, 0.33, 0.3) > 0.5);
        Assert.True(Ink(bitmap, 10 + 3 * 0.33, 19.05, 42 * 0.33, 0.3) < 0.05);
    }

    [Fact]
    public void A_code128_in_a_wider_box_prints_its_text_under_its_bars()
    {
        var code = new BarcodeElement { BarcodeType = BarcodeType.Code128, Content = "A17", X = 2, Y = 2, Width = 60, Height = 15, ModuleWidth = 0.3 };
        var doc = new LabelDocument { Metadata = { Width = 64, Height = 20 }, Elements = { code } };
        // The bar width comes from the generator itself at the same module width.
        var bars = new BarcodeGenerator().Generate("A17", BarcodeType.Code128, 0.3, 12).TotalWidth;

        using var bitmap = Paint(64, 20, t => Renderer().RenderLabel(doc, t, null));
        // The text line is the bottom 3 mm of the box.
        Assert.True(Ink(bitmap, 2, 14, bars, 3) > 0.02);
        // The text line has no ink at all to the right of the bars within the 60 mm box.
        Assert.Equal(0, Ink(bitmap, 2 + bars, 14, 60 - bars, 3));
    }

    [Fact]
    public void Sheet_cells_land_at_their_origins_after_a_rotated_element_and_counters_advance_per_label()
    {
        // The counter text is rotated 90°. The squares in later cells must still land at their own
        // origins, so the rotation must not carry over into the next label.
        var counter = new TextElement { X = 10, Y = 2, Width = 16, Height = 6, Rotation = 90, Content = "{_Counter}", CounterEnabled = true, CounterCurrentValue = 1 };
        var doc = new LabelDocument
        {
            Metadata = { Width = 30, Height = 20 },
            Elements = { new ShapeElement { Width = 4, Height = 4, FillColor = "#000000" }, counter },
        };
        // With 30 mm labels, a 2 mm gap and a 3 mm margin, the cells start at x 3, 35 and 67, all
        // at y 5.
        var layout = new SheetLayout { SheetWidthMm = 100, SheetHeightMm = 30, Columns = 3, Rows = 1, GapHorizontalMm = 2, MarginLeftMm = 3, MarginTopMm = 5 };
        // There is one empty value row per cell.
        var rows = Enumerable.Range(0, 3).Select(_ => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>()).ToList();
        var index = 0;

        // index moves on past each row used. AdvanceAfterEachLabel steps the counter after every
        // cell.
        using var sheet = Paint(100, 30, t => SheetComposer.PaintPage(Renderer(), t, doc, layout, rows, ref index, 0, false, SheetCounterMode.AdvanceAfterEachLabel));

        for (var column = 0; column < 3; column++)
        {
            var (x, y) = layout.GetCellOrigin(column, 0, 30, 20);
            // The 4 mm black square at each origin, checked with a 0.3 mm inset, must be almost
            // fully dark, and the strip just left of it must be blank.
            Assert.True(Ink(sheet, x + 0.3, y + 0.3, 3.4, 3.4) > 0.95, $"cell {column}");
            Assert.Equal(0, Ink(sheet, x - 1.5, y, 1.2, 4));
        }
        // Three labels consumed three rows and moved the counter from 1 to 4.
        Assert.Equal(3, index);
        Assert.Equal(4, counter.CounterCurrentValue);
    }

    [Fact]
    public void Print_rotation_turns_the_label_onto_the_page_and_restores_the_target_once()
    {
        var doc = new LabelDocument { Metadata = { Width = 30, Height = 10, PrintRotation = 90 }, Elements = { new ShapeElement { Width = 4, Height = 4, FillColor = "#000000" } } };

        using var page = Paint(30, 40, t =>
        {
            t.SaveState();
            t.Translate(15, 0);
            // After the translation to x 15, the turned label covers x 15 to 25. Its 4 mm square
            // therefore sits at x 21 to 25, checked below with a 0.3 mm inset.
            Renderer().RenderLabel(doc, t, null, applyPrintRotation: true);
            // The renderer must undo its own rotation, so this square lands at (15, 30).
            t.DrawRectangle(0, 30, 2, 2, "#000000", null, 0);
            t.RestoreState();
        });

        // The 30 x 10 label stands 10 x 30 on the page: its top-left corner goes to the top right.
        Assert.True(Ink(page, 15 + 6.3, 0.3, 3.4, 3.4) > 0.95);
        // The caller's own translation is still in force after the label.
        Assert.True(Ink(page, 15.2, 30.2, 1.6, 1.6) > 0.95);
    }

    [Fact]
    public void Built_in_pictograms_come_from_the_embedded_manifest_and_rasterize()
    {
        var service = new BuiltinPictogramService();

        Assert.NotEmpty(service.Catalog.Categories);
        Assert.NotEmpty(service.Catalog.Pictograms);
        foreach (var entry in service.Catalog.Pictograms)
            Assert.NotNull(service.RasterizeToPng(entry.BuiltinUri, 32, 32, monochrome: true));
    }

    [Fact]
    public async Task Pdf_export_writes_a_page_per_label_inside_the_trial_and_is_refused_without_one()
    {
        OpenTrial();
        var pdf = new SkiaPdfExportService(Renderer(new Assets { ["logo.png"] = Png(SKColors.Blue) }));
        var folder = TestEnvironment.NewTempFolder("pdf");
        var single = Path.Combine(folder, "one.pdf");
        var batch = Path.Combine(folder, "three.pdf");

        await pdf.ExportAsync(SampleLabel(), single, new Dictionary<string, string> { ["Lot"] = "A1" });
        // The batch gets one value row per label, A1 to A3, and should give three pages.
        await pdf.ExportBatchAsync(SampleLabel(), batch, new[] { "A1", "A2", "A3" }.Select(l => (IReadOnlyDictionary<string, string>)new Dictionary<string, string> { ["Lot"] = l }));

        // Pages are counted as /Type /Page entries in the file read as Latin-1. The \b keeps
        // /Pages from matching.
        static int Pages(string path) => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(path, System.Text.Encoding.Latin1), @"/Type\s*/Page\b").Count;
        Assert.StartsWith("%PDF", File.ReadAllText(single));
        Assert.Equal(1, Pages(single));
        Assert.Equal(3, Pages(batch));

        // No trial bypass and no licence: the engine refuses.
        EngineLicense.Reset();
        // The licence file does not exist in this fresh folder, so after the reset there is
        // neither a licence nor a trial bypass.
        EngineLicense.Configure(new LicenseService(Path.Combine(folder, "activation.lic")));
        try
        {
            await Assert.ThrowsAsync<LicenseException>(() => pdf.ExportAsync(SampleLabel(), Path.Combine(folder, "refused.pdf")));
            // The engine's feature check refuses the same way as the export.
            Assert.Throws<LicenseException>(() => EngineLicense.Require(Feature.ZplExport));
        }
        finally
        {
            // Reopening the trial in finally lets later engine tests run with it again.
            OpenTrial();
        }
    }
}
