namespace ZaltaNor.Core.Design;

using System.Text.Json.Serialization;
using ZaltaNor.Core.DataBinding;

/// <summary>
/// TextBlock eleman tipi
/// </summary>
public class TextBlock : LabelElement
{
    /// <summary>
    /// Metin içeriği veya değişken ({{DegiskenAdi}})
    /// </summary>
    public string Text { get; set; } = "Text";

    /// <summary>
    /// Opsiyonel Excel/CSV değişkeni; doluysa önizleme ve yazdırma bu sütunun değerini kullanır.
    /// </summary>
    public TemplateVariableMapping? VariableBinding { get; set; }

    /// <summary>
    /// Font ailesi
    /// </summary>
    public string FontFamily { get; set; } = "Arial";

    /// <summary>
    /// Font boyutu (pt cinsinden)
    /// </summary>
    public double FontSize { get; set; } = 12.0;

    /// <summary>
    /// Font kalınlığı
    /// </summary>
    public string FontWeight { get; set; } = "Normal"; // Normal, Bold, Light, SemiBold

    /// <summary>
    /// Font stili
    /// </summary>
    public string FontStyle { get; set; } = "Normal"; // Normal, Italic, Oblique

    /// <summary>
    /// Metin hizalama (yatay)
    /// </summary>
    public string HorizontalAlignment { get; set; } = "Left"; // Left, Center, Right, Justify

    /// <summary>
    /// Metin hizalama (dikey)
    /// </summary>
    public string VerticalAlignment { get; set; } = "Top"; // Top, Center, Bottom

    /// <summary>
    /// Metin rengi
    /// </summary>
    public string Color { get; set; } = "#000000";

    /// <summary>
    /// Arka plan rengi (opsiyonel)
    /// </summary>
    public string? BackgroundColor { get; set; }

    /// <summary>
    /// Metin sarma (word wrap)
    /// </summary>
    public bool WrapText { get; set; } = false;
}
