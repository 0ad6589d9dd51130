/*
 * Draws an image element onto a render target, rotating it about its own centre when needed, and
 * falls back to a crossed gray box when the asset provider gives no bytes. Render skips invisible
 * elements and wraps drawing in SaveState/RestoreState only for non-zero rotation, so the two
 * calls stay paired.
 */
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Rendering;

public sealed class ImageElementRenderer : IElementRenderer<ImageElement>
{
    private readonly IImageAssetProvider _assetProvider;

    public ImageElementRenderer(IImageAssetProvider assetProvider)
    {
        ArgumentNullException.ThrowIfNull(assetProvider);
        _assetProvider = assetProvider;
    }

    public void Render(ImageElement element, IRenderTarget target,
        IReadOnlyDictionary<string, string> placeholders)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(target);

        if (!element.IsVisible) return;

        if (element.Rotation != 0)
        {
            target.SaveState();
            // The pivot is the box centre; an element at X 10 with Width 40 rotates about x 30.
            target.Rotate(element.Rotation, element.X + element.Width / 2, element.Y + element.Height / 2);
        }

        // Try to resolve the image asset
        var imageData = string.IsNullOrEmpty(element.AssetFileName) ? null : _assetProvider.GetImageData(element.AssetFileName);

        if (imageData != null && imageData.Length > 0)
        {
            target.DrawImage(imageData, element.X, element.Y, element.Width, element.Height, element.Stretch);
        }
        else
        {
            // Draw placeholder for missing asset
            DrawMissingImagePlaceholder(target, element.X, element.Y, element.Width, element.Height);
        }

        // This repeats the save condition above, so a restore only ever follows a matching save.
        if (element.Rotation != 0)
        {
            target.RestoreState();
        }
    }

    private static void DrawMissingImagePlaceholder(IRenderTarget target, double x, double y,
        double width, double height)
    {
        // Light gray background with border
        target.DrawRectangle(x, y, width, height, "#DDDDDD", "#999999", 0.3);

        // Draw an X to indicate missing image
        target.DrawLine(x, y, x + width, y + height, "#999999", 0.3);
        // This is the second diagonal, top-right to bottom-left, which completes the X.
        target.DrawLine(x + width, y, x, y + height, "#999999", 0.3);
    }
}
