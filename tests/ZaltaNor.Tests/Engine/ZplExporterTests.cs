/*
 * Checks the ZPL exporter two ways: building labels itself from a label document and placeholder
 * values, and adding an RFID write to ZPL that a printer driver produced. The shared label holds a
 * counting text line, a Code 128 barcode and an EPC write, all fed from Values.
 */
using System.Text.RegularExpressions;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Printing;

namespace ZaltaNor.Tests.Engine;

public class ZplExporterTests
{
    private static LabelDocument RfidLabel() => new()
    {
        Metadata = { Width = 50, Height = 30, DPI = 203, MarginLeft = 2, MarginTop = 1 },
        Elements =
        {
            new TextElement { X = 1, Y = 1, Width = 40, Height = 5, Content = "Lot {Lot} #{_Counter}", CounterEnabled = true, CounterCurrentValue = 1 },
            new BarcodeElement { BarcodeType = BarcodeType.Code128, Content = "{Lot}", X = 1, Y = 8, Width = 30, Height = 10 },
            new RfidElement { Content = "{Epc}", DataFormat = "Hex", MemoryBank = "EPC" },
        },
    };

    private static readonly Dictionary<string, string> Values = new() { ["Lot"] = "A_17", ["Epc"] = "3034257BF7194E4000001A85" };

    [Fact]
    public void Each_copy_is_one_label_block_with_home_fields_the_rfid_write_and_its_own_counter()
    {
        EngineTestKit.OpenTrial();
        var document = RfidLabel();

        var zpl = new ZplExporter(document, Values, trialExpired: false).Generate(2);

        // The lazy match with Singleline lets the dot cross newlines, so each ^XA…^XZ pair is
        // taken as one label block rather than one span from the first ^XA to the last ^XZ.
        var blocks = Regex.Matches(zpl, @"\^XA.*?\^XZ", RegexOptions.Singleline).Select(m => m.Value).ToList();
        Assert.Equal(2, blocks.Count);
        // Margins of 2 mm and 1 mm at 203 dpi give 2 × 203 / 25.4 ≈ 16 and 1 × 203 / 25.4 ≈ 8 dots
        // of label home, and the 1 mm element X likewise becomes 8.
        Assert.All(blocks, b => Assert.Contains("^LH16,8", b));
        Assert.Contains("^FO8,8^A0N,", blocks[0]);
        // The underscore in A_17 is written as its hex code _5F, so the field data reads A_5F17.
        Assert.Contains("^FDLot A_5F17 #1^FS", blocks[0]);
        Assert.Contains("^FDLot A_5F17 #2^FS", blocks[1]);
        Assert.Contains("^BY3^BCN,", blocks[0]);
        Assert.Contains("^FDA_5F17^FS", blocks[0]);
        // The 12 is the byte count of the 24 hex digits in the EPC value.
        Assert.All(blocks, b => Assert.Contains("^RS8\n^RFW,H,0,12,E^FH^FD3034257BF7194E4000001A85^FS\n^XZ", b));
        Assert.DoesNotContain("TRIAL", zpl);
        // Two copies from counter value 1 print 1 and 2 and leave 3 stored in the document, which
        // is why each call builds a fresh label.
        Assert.Equal(3, ((TextElement)document.Elements[0]).CounterCurrentValue);
        Assert.Contains("ZaltaNor TRIAL", new ZplExporter(RfidLabel(), Values, trialExpired: true).Generate(1));
    }

    [Fact]
    public void The_rfid_write_goes_into_every_label_of_driver_output()
    {
        var driver = "^XA^FO0,0^GFA,1,1,1,00^FS^XZ^XA^FO0,0^GFA,1,1,1,00^FS^XZ";

        var stamped = ZplExporter.InjectRfidIntoDriverZpl(driver, RfidLabel(), Values);

        Assert.Equal(2, Regex.Matches(stamped, @"\^RFW,H,0,12,E\^FH\^FD3034257BF7194E4000001A85\^FS\n\^XZ").Count);
        Assert.True(ZplExporter.HasRfidElements(RfidLabel()));
        var plain = new LabelDocument();
        Assert.False(ZplExporter.HasRfidElements(plain));
        // A label without RFID elements gets back the very same string instance.
        Assert.Same(driver, ZplExporter.InjectRfidIntoDriverZpl(driver, plain, Values));
    }
}
