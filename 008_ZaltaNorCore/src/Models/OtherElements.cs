/*
 * The element kinds besides text and barcode: rich text, image, shape, RFID, and the GS1
 * barcode whose content is built from its application identifier fields.
 */
using ZaltaNor.Core.GS1;

namespace ZaltaNor.Core.Models;

public class RichTextElement : ElementBase
{
    public List<RichTextRun> Runs { get; set; } = new();
}

public class ImageElement : ElementBase
{
    /// <summary>Name of the image asset stored in the .lpx archive.</summary>
    public string AssetFileName { get; set; } = string.Empty;
    /// <summary>None, Fill, Uniform or UniformToFill.</summary>
    public string Stretch { get; set; } = "Uniform";
}

public class ShapeElement : ElementBase
{
    public ShapeType ShapeType { get; set; } = ShapeType.Rectangle;
    public string StrokeColor { get; set; } = "#000000";
    public double StrokeThickness { get; set; } = 0.3;
    /// <summary>Null for an unfilled shape.</summary>
    public string? FillColor { get; set; }
}

/// <summary>An RFID tag write: not drawn, encoded by the printer.</summary>
public class RfidElement : ElementBase
{
    public string Content { get; set; } = string.Empty;
    public ContentSource? DataSource { get; set; }
    /// <summary>"EPC" or "User".</summary>
    public string MemoryBank { get; set; } = "EPC";
    /// <summary>"Hex" or "ASCII".</summary>
    public string DataFormat { get; set; } = "Hex";
    public int StartPosition { get; set; }
    public int ByteCount { get; set; }
    public int PowerAttenuation { get; set; }
}

/// <summary>A GS1-128 style barcode whose content comes from its AI fields.</summary>
public class Gs1BarcodeElement : BarcodeElement
{
    public List<Gs1DataField> Fields { get; set; } = new();

    /// <summary>The raw FNC1 data string built from <see cref="Fields"/>; a value set directly is
    /// ignored.</summary>
    public override string Content
    {
        get => Gs1Parser.BuildRawContent(Fields.Select(f => (f.AI, f.Value)));
        set { }
    }
}
