/*
 * Holds a barcode's symbology, the content it encodes, where that content comes from, and its
 * drawing settings, on top of the shared element base.
 */
using System.Text.Json.Serialization;
using ZaltaNor.Core.Models;
using ZaltaNor.Core;

namespace ZaltaNor.Core.Models;

public class BarcodeElement : ElementBase
{
    public BarcodeType BarcodeType { get; set; }
    /// <summary>
    /// Virtual so a derived element can supply or check its own content; it starts empty rather
    /// than null.
    /// </summary>
    public virtual string Content { get; set; } = string.Empty;
    public ContentSource DataSource { get; set; }
    public bool ShowHumanReadable { get; set; } = true;
    public double ModuleWidth { get; set; } = 0.33;
    public double QuietZone { get; set; } = 2.0;
}
