using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Rendering;
using SkiaSharp;

namespace ZaltaNor.PrintStation.Services;

/// <summary>
/// Draws a gallery thumbnail of a template through the label renderer into a Skia surface, the way
/// the preview does, and hands it back as PNG bytes.
/// </summary>
public sealed class ThumbnailService
{
    private readonly ILabelRenderer _renderer;

    public ThumbnailService(ILabelRenderer renderer) => _renderer = renderer;

    /// <summary>PNG of the label with its longer side <paramref name="maxSidePx"/> pixels; null when it can't be drawn.</summary>
    public byte[]? RenderThumbnail(LabelDocument doc, int maxSidePx)
    {
        var widthMm = doc.Metadata.PrintWidth;
        var heightMm = doc.Metadata.PrintHeight;
        if (widthMm <= 0 || heightMm <= 0) return null;

        var scale = maxSidePx / Math.Max(widthMm, heightMm);
        var width = Math.Max(1, (int)Math.Round(widthMm * scale));
        var height = Math.Max(1, (int)Math.Round(heightMm * scale));

        try
        {
            using var surface = SKSurface.Create(new SKImageInfo(width, height));
            if (surface == null) return null;
            surface.Canvas.Clear(SKColors.White);
            var target = new SkiaRenderTarget(surface.Canvas, width / widthMm * 25.4)
            {
                DitherPreviewDpi = doc.Metadata.DPI > 0 ? doc.Metadata.DPI : 203,
            };
            _renderer.RenderLabel(doc, target, null, false, true);

            using var image = surface.Snapshot();
            using var encoded = image.Encode(SKEncodedImageFormat.Png, 90);
            return encoded.ToArray();
        }
        catch
        {
            return null;
        }
    }
}
