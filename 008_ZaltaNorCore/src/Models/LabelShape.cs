namespace ZaltaNor.Core.Models;

/// <summary>
/// Silhouette of a label canvas region.
/// </summary>
public enum LabelShape
{
    /// <summary>Plain full-size rectangle.</summary>
    Rectangle,

    /// <summary>Ellipse inscribed in the canvas.</summary>
    Ellipse,
}
