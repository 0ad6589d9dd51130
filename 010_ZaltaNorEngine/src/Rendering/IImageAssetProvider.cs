namespace ZaltaNor.Engine.Rendering;

/// <summary>
/// Supplies the bytes of a label's image assets by file name.
/// </summary>
public interface IImageAssetProvider
{
    /// <summary>The encoded image, or null when there is no asset of that name.</summary>
    byte[]? GetImageData(string assetFileName);
}
