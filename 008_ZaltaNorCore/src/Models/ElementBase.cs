/*
 * The shared base of every label element: identity, position and size in millimetres, rotation
 * and the visibility flags. Elements serialize polymorphically, so a label or a clipboard copy
 * loads back with each element's own type.
 */
using System.Text.Json.Serialization;

namespace ZaltaNor.Core.Models;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(TextElement), "text")]
[JsonDerivedType(typeof(RichTextElement), "richText")]
[JsonDerivedType(typeof(BarcodeElement), "barcode")]
[JsonDerivedType(typeof(Gs1BarcodeElement), "gs1Barcode")]
[JsonDerivedType(typeof(ShapeElement), "shape")]
[JsonDerivedType(typeof(ImageElement), "image")]
[JsonDerivedType(typeof(RfidElement), "rfid")]
public abstract class ElementBase
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>Degrees clockwise about the element's centre.</summary>
    public int Rotation { get; set; }
    public bool IsLocked { get; set; }
    public bool IsVisible { get; set; } = true;
    /// <summary>Shown in the designer but left out of every printout.</summary>
    public bool ExcludeFromPrint { get; set; }
    public int ZIndex { get; set; }
}
