/*
 * Turns a label document into ZPL text, converting millimetre positions and sizes to printer dots
 * at the label's DPI. Generate builds each copy as its own block. It merges placeholders with that
 * copy's number and the total count, writes the visible elements in ZIndex order through a
 * dispatch on element type, then adds the trial text and the RFID write, and advances the
 * document's counters. GenerateRfidBlock is public, so InjectRfidIntoDriverZpl can add the same
 * tag write to ZPL made elsewhere. All field data passes through Escape for ^FH.
 */
using System.Globalization;
using System.Text;
using ZaltaNor.Core.GS1;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Barcodes;
using ZaltaNor.Engine.Data;
using ZaltaNor.Engine.Licensing;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Engine.Printing;

/// <summary>
/// Writes a label as native ZPL: one <c>^XA…^XZ</c> block per copy with the label home, text
/// fields, native barcode fields, boxes, ellipses and lines, the trial text when the trial has
/// expired, and the RFID write of its RFID elements. Images are left out: the exporter has no image
/// store to read them from.
/// </summary>
public sealed class ZplExporter
{
    private readonly LabelDocument _document;
    private readonly IReadOnlyDictionary<string, string>? _placeholders;
    private readonly bool _trialExpired;

    public ZplExporter(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders, bool trialExpired)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
        _placeholders = placeholders;
        _trialExpired = trialExpired;
    }

    /// <summary>The ZPL of <paramref name="copies"/> labels; the label's counters advance after each.</summary>
    public string Generate(int copies)
    {
        // The licence check runs before any output is built.
        EngineLicense.Require(Feature.ZplExport);
        var metadata = _document.Metadata;
        // A label with no DPI set is converted at 203 dots per inch.
        var dpi = metadata.DPI > 0 ? metadata.DPI : 203;
        // A copy count of zero or below still produces one label.
        var count = Math.Max(1, copies);
        var zpl = new StringBuilder();

        for (var copy = 0; copy < count; copy++)
        {
            // Values are merged again for every copy, so page values and counters advanced by the
            // previous copy show up in this one.
            var values = PlaceholderHelper.MergePlaceholders(_document, PageContext.Augment(_placeholders, copy + 1, count));
            // ^CI28: field data is UTF-8.
            zpl.Append("^XA\n^CI28\n");
            // For example, a 50 mm wide label at 203 dpi gives 50 × 203 / 25.4 = 399.6, written as
            // ^PW400.
            zpl.Append("^PW").Append(Dots(metadata.PrintWidth, dpi)).Append('\n');
            zpl.Append("^LL").Append(Dots(metadata.PrintHeight, dpi)).Append('\n');
            zpl.Append(BuildLabelHomeCommand(metadata, dpi)).Append('\n');

            // Elements are filtered and ordered the same way as in LabelRenderer.
            foreach (var element in _document.Elements.Where(e => e.IsVisible && !e.ExcludeFromPrint).OrderBy(e => e.ZIndex))
            {
                AppendElement(zpl, element, values, dpi);
            }

            if (_trialExpired)
            {
                // The text is a sixth of the shorter side tall. For a 100 × 50 mm label at 203
                // dpi, that is 8.33 mm, or 67 dots, and it is placed at y = (400 − 67) / 2 = 166.
                var height = Dots(Math.Min(metadata.PrintWidth, metadata.PrintHeight) / 6, dpi);
                zpl.Append("^FO0,").Append((Dots(metadata.PrintHeight, dpi) - height) / 2)
                    .Append("^A0N,").Append(height).Append(',').Append(height)
                    .Append("^FB").Append(Dots(metadata.PrintWidth, dpi)).Append(",1,0,C^FD").Append(LabelRenderer.WatermarkText).Append("^FS\n");
            }

            zpl.Append(GenerateRfidBlock(_document, values));
            zpl.Append("^XZ\n");
            // Counters also advance after the last copy, so the document is left changed after the
            // call.
            SheetComposer.AdvanceCounters(_document);
        }

        return zpl.ToString();
    }

    /// <summary>The label home <c>^LHx,y</c>: the label's left and top margins in printer dots.</summary>
    public static string BuildLabelHomeCommand(LabelMetadata metadata, int dpi)
    {
        // The margins are converted with the same rounding as every other coordinate.
        ArgumentNullException.ThrowIfNull(metadata);
        return "^LH" + Dots(metadata.MarginLeft, dpi) + "," + Dots(metadata.MarginTop, dpi);
    }

    public static bool HasRfidElements(LabelDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Hidden and excluded RFID elements also count here, unlike in GenerateRfidBlock.
        return document.Elements.Any(e => e is RfidElement);
    }

    /// <summary>
    /// The tag write of every RFID element with content (<c>^RS8</c>, then <c>^RFW</c> with its data
    /// format, start, byte count and memory bank); empty when there is none.
    /// </summary>
    public static string GenerateRfidBlock(LabelDocument document, IReadOnlyDictionary<string, string>? placeholders)
    {
        ArgumentNullException.ThrowIfNull(document);
        var block = new StringBuilder();
        foreach (var rfid in document.Elements.OfType<RfidElement>().Where(e => e.IsVisible && !e.ExcludeFromPrint))
        {
            var data = PlaceholderHelper.ContentOf(rfid, placeholders);
            // An element without content writes nothing, and ^RS8 is written only before the first
            // tag write.
            if (string.IsNullOrEmpty(data)) continue;

            var ascii = string.Equals(rfid.DataFormat, "ASCII", StringComparison.OrdinalIgnoreCase);
            // An explicit byte count wins. Otherwise ASCII data counts its UTF-8 bytes, and hex
            // data counts two characters per byte, so "E2801160" gives 4 and an odd length rounds
            // down.
            var bytes = rfid.ByteCount > 0 ? rfid.ByteCount : ascii ? Encoding.UTF8.GetByteCount(data) : data.Length / 2;
            // Only a bank named "User" selects 3; any other name writes bank E.
            var bank = string.Equals(rfid.MemoryBank, "User", StringComparison.OrdinalIgnoreCase) ? "3" : "E";
            if (block.Length == 0) block.Append("^RS8\n");
            block.Append("^RFW,").Append(ascii ? 'A' : 'H').Append(',').Append(rfid.StartPosition.ToString(CultureInfo.InvariantCulture))
                .Append(',').Append(bytes.ToString(CultureInfo.InvariantCulture)).Append(',').Append(bank)
                .Append("^FH^FD").Append(Escape(data)).Append("^FS\n");
        }
        return block.ToString();
    }

    /// <summary>
    /// Driver-made ZPL with the RFID block put in front of every <c>^XZ</c>; the text unchanged when
    /// the label writes no tag.
    /// </summary>
    public static string InjectRfidIntoDriverZpl(string zpl, LabelDocument document, IReadOnlyDictionary<string, string>? placeholders)
    {
        ArgumentNullException.ThrowIfNull(zpl);
        var block = GenerateRfidBlock(document, placeholders);
        // Every ^XZ gets the block, so each label in multi-label driver output writes the tag.
        return block.Length == 0 || !zpl.Contains("^XZ", StringComparison.Ordinal) ? zpl : zpl.Replace("^XZ", block + "^XZ", StringComparison.Ordinal);
    }

    private static void AppendElement(StringBuilder zpl, ElementBase element, IReadOnlyDictionary<string, string> values, int dpi)
    {
        // Positions are relative to the ^LH home, which already includes the margins.
        var origin = "^FO" + Dots(element.X, dpi) + "," + Dots(element.Y, dpi);
        // Angles other than 90, 180 and 270 after normalising are written as normal orientation.
        var orientation = PrintOrientation.Normalize(element.Rotation) switch { 90 => 'R', 180 => 'I', 270 => 'B', _ => 'N' };
        switch (element)
        {
            case TextElement text:
                AppendText(zpl, origin, orientation, PlaceholderHelper.ContentOf(text, values) ?? string.Empty,
                    text.FontSize, text.HorizontalAlignment, text.Width, text.Height, dpi);
                break;
            // A rich text with no runs writes nothing. The runs are joined as plain text at the
            // first run's size, left-aligned, so per-run styling is lost.
            case RichTextElement rich when rich.Runs.Count > 0:
                AppendText(zpl, origin, orientation, string.Concat(rich.Runs.Select(r => PlaceholderHelper.Resolve(r.Text, values))),
                    rich.Runs[0].FontSize, HorizontalAlignment.Left, rich.Width, rich.Height, dpi);
                break;
            // Image and RFID elements match no case here and are skipped.
            case BarcodeElement barcode:
                AppendBarcode(zpl, origin, orientation, barcode, PlaceholderHelper.ContentOf(barcode, values) ?? string.Empty, dpi);
                break;
            case ShapeElement shape:
                AppendShape(zpl, origin, shape, dpi);
                break;
        }
    }

    private static void AppendText(StringBuilder zpl, string origin, char orientation, string text, double fontSize,
        HorizontalAlignment alignment, double width, double height, int dpi)
    {
        // Empty text writes no field at all.
        if (text.Length == 0) return;
        // The point size is converted to millimetres and then to dots. For example, 10 pt is 3.53
        // mm, which is 28 dots at 203 dpi.
        var fontDots = Math.Max(1, Dots(fontSize * 25.4 / 72, dpi));
        // The ^FB line count is how many font heights fit the box. A 10 mm box (80 dots) with
        // 28-dot text gives 2 lines.
        var lines = Math.Max(1, Dots(height, dpi) / fontDots);
        var justify = alignment switch { HorizontalAlignment.Center => 'C', HorizontalAlignment.Right => 'R', _ => 'L' };
        // Line breaks become \&, the ^FB line break. Escape leaves those two characters untouched.
        zpl.Append(origin).Append("^A0").Append(orientation).Append(',').Append(fontDots).Append(',').Append(fontDots)
            .Append("^FB").Append(Dots(width, dpi)).Append(',').Append(lines).Append(",0,").Append(justify)
            .Append("^FH^FD").Append(Escape(text.Replace("\r\n", "\n").Replace("\n", "\\&"))).Append("^FS\n");
    }

    private static void AppendBarcode(StringBuilder zpl, string origin, char orientation, BarcodeElement barcode, string content, int dpi)
    {
        // Blank content writes no barcode.
        if (string.IsNullOrWhiteSpace(content)) return;
        // The module width, set with ^BY, is at least one dot and also sizes the two-dimensional
        // symbols.
        var module = Math.Max(1, Dots(barcode.ModuleWidth, dpi));
        var hr = barcode.ShowHumanReadable ? 'Y' : 'N';
        // The interpretation line sits below the bars, so the bars leave room for it as on screen.
        var height = Math.Max(1, Dots(barcode.Height - (barcode.ShowHumanReadable ? Math.Min(3.0, barcode.Height / 3) : 0), dpi));
        // Only GS1 elements of type Code128 use mode D, and their data is rebuilt from the fields
        // instead of the resolved content.
        var gs1 = barcode is Gs1BarcodeElement && barcode.BarcodeType == BarcodeType.Code128;
        var data = barcode switch
        {
            // Mode D writes the FNC1s of a GS1-128 code from its "(AI)value" form.
            Gs1BarcodeElement gs1Barcode when gs1 => Gs1Parser.FormatHumanReadable(gs1Barcode.Fields.Select(f => (f.AI, f.Value))),
            _ when barcode.BarcodeType == BarcodeType.QRCode => "QA," + content,
            _ => content,
        };
        var command = barcode.BarcodeType switch
        {
            BarcodeType.Code128 => $"^BC{orientation},{height},{hr},N,N" + (gs1 ? ",D" : ""),
            BarcodeType.EAN13 or BarcodeType.ISBN => $"^BE{orientation},{height},{hr},N",
            BarcodeType.EAN8 => $"^B8{orientation},{height},{hr},N",
            BarcodeType.UPCA => $"^BU{orientation},{height},{hr},N,Y",
            BarcodeType.UPCE => $"^B9{orientation},{height},{hr},N,Y",
            BarcodeType.ITF14 => $"^B2{orientation},{height},{hr},N,N",
            BarcodeType.QRCode => $"^BQN,2,{Math.Min(10, module)}",
            BarcodeType.DataMatrix => $"^BX{orientation},{module},200",
            BarcodeType.PDF417 => $"^B7{orientation},{module * 3},0",
            BarcodeType.Aztec => $"^BO{orientation},{Math.Min(10, module)},N",
            BarcodeType.MaxiCode => "^BD4,1,1",
            _ => throw new BarcodeGenerationException($"{barcode.BarcodeType} barcodes cannot be written as ZPL."),
        };
        zpl.Append(origin).Append("^BY").Append(module).Append(command).Append("^FH^FD").Append(Escape(data)).Append("^FS\n");
    }

    private static void AppendShape(StringBuilder zpl, string origin, ShapeElement shape, int dpi)
    {
        // Each size is at least one dot, so a zero-sized shape still prints a dot.
        var w = Math.Max(1, Dots(shape.Width, dpi));
        var h = Math.Max(1, Dots(shape.Height, dpi));
        var t = Math.Max(1, Dots(shape.StrokeThickness, dpi));
        // A filled shape is drawn as a border as thick as the shape.
        var borderThickness = shape.FillColor is not null ? Math.Min(w, h) : t;
        switch (shape.ShapeType)
        {
            case ShapeType.Ellipse:
                zpl.Append(origin).Append("^GE").Append(w).Append(',').Append(h).Append(',').Append(borderThickness).Append(",B^FS\n");
                break;
            // A line with both width and height becomes a diagonal ^GD, always with the L
            // orientation.
            case ShapeType.Line when shape.Width > 0 && shape.Height > 0:
                zpl.Append(origin).Append("^GD").Append(w).Append(',').Append(h).Append(',').Append(t).Append(",B,L^FS\n");
                break;
            case ShapeType.Line:
                // Otherwise it is a straight box. A 40 mm line with zero height and 0.5 mm
                // thickness at 203 dpi gives ^GB320,4,4.
                zpl.Append(origin).Append("^GB").Append(Math.Max(w, t)).Append(',').Append(shape.Height > 0 ? h : t).Append(',').Append(t).Append(",B,0^FS\n");
                break;
            default:
                // Rectangles and any other shape type are drawn as a ^GB box.
                zpl.Append(origin).Append("^GB").Append(w).Append(',').Append(h).Append(',').Append(borderThickness).Append(",B,0^FS\n");
                break;
        }
    }

    /// <summary>Field data for <c>^FH</c>: the characters ZPL reads as commands written as hex.</summary>
    private static string Escape(string data) =>
        data.Replace("_", "_5F").Replace("^", "_5E").Replace("~", "_7E");

    /// <summary>
    /// Math.Round rounds halves to even, so 0.5 dot becomes 0 and 1.5 dots become 2.
    /// </summary>
    private static int Dots(double mm, int dpi) => (int)Math.Round(mm * dpi / 25.4);
}
