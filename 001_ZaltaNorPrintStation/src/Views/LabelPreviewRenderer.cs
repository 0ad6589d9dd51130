using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Rendering;
using SkiaSharp;

namespace ZaltaNor.PrintStation.Views;

/// <summary>
/// Rendert das Etikett per Skia (volle Vektor-/Schrift-Qualität) in ein pixelgenaues
/// <see cref="WriteableBitmap"/> mit der Zielgröße des Anzeigebereichs, aufgelöst mit
/// dem Monitor-DPI der Anzeige.
/// </summary>
internal static class LabelPreviewRenderer
{
    // Breite der Vorschau in Device-Pixeln wenn die Größe (noch) nicht bekannt ist.
    private const int FallbackWidthPx = 300;

    // Skia nicht mit extremen Pixelmaßen strapazieren.
    private const int MaxSidePx = 4000;

    /// <summary>
    /// Pixelgröße der Vorschau: hält das Etikett-Seitenverhältnis ein und füllt den
    /// Anzeigebereich (in Device-Pixeln) möglichst aus.
    /// </summary>
    public static (int Width, int Height) TargetSize(FrameworkElement host, double widthMm, double heightMm)
    {
        // widthMm must be non-zero; the ratio is used unchecked in both branches below.
        var ratio = heightMm / widthMm;  // Höhe pro Breite
        double viewWidth = host.ActualWidth;
        double viewHeight = host.ActualHeight;
        // Before layout ActualWidth and ActualHeight are 0; for example, ratio 0.5 then gives a
        // fallback size of 300×150.
        if (viewWidth < 1 || viewHeight < 1)
            return (FallbackWidthPx, Math.Max(1, (int)Math.Round(FallbackWidthPx * ratio)));

        var dpi = VisualTreeHelper.GetDpi(host);
        double maxWidth = viewWidth * dpi.DpiScaleX;
        // Device pixels: for example, 400 DIP at 150 % scaling becomes 600 px.
        double maxHeight = viewHeight * dpi.DpiScaleY;
        // In den Viewport einpassen, Seitenverhältnis wahren ("Uniform").
        if (maxWidth * ratio > maxHeight)
            maxWidth = maxHeight / ratio;
        else
            maxHeight = maxWidth * ratio;

        // Caps the longer side at MaxSidePx; for example, 8000×2000 is scaled by 0.5 to 4000×1000,
        // and smaller sizes stay unscaled with k = 1.
        var k = Math.Min(1.0, MaxSidePx / Math.Max(maxWidth, maxHeight));
        return (Math.Max(1, (int)Math.Floor(maxWidth * k)),
                Math.Max(1, (int)Math.Floor(maxHeight * k)));
    }

    /// <summary>
    /// Rendert das Etikett in die angegebene Pixelgröße. <paramref name="dpiSource"/>:
    /// das Anzeige-Element, dessen Monitor-DPI aufgestempelt wird.
    /// Liefert null, falls die Etikettengröße nicht valide ist oder das Rendern scheitert.
    /// </summary>
    public static WriteableBitmap? Render(
        ILabelRenderer renderer, LabelDocument doc,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? placeholders,
        (int Width, int Height) size, Visual dpiSource, bool addWatermark = false)
    {
        var labelWidth = doc.Metadata.PrintWidth;
        if (labelWidth <= 0 || doc.Metadata.PrintHeight <= 0) return null;

        // Pixel pro Zoll bezogen auf die Etikettenbreite.
        var pixelsPerInch = size.Width / labelWidth * 25.4;

        try
        {
            using var surface = SKSurface.Create(new SKImageInfo(size.Width, size.Height));
            // SKSurface.Create returns null instead of throwing for sizes it cannot allocate.
            if (surface == null) return null;
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.White);

            var target = new SkiaRenderTarget(canvas, pixelsPerInch)
            {
                // Druck-DPI des Etiketts für die Dither-Vorschau (Standard 203).
                DitherPreviewDpi = doc.Metadata.DPI > 0 ? doc.Metadata.DPI : 203,
            };
            renderer.RenderLabel(doc, target, placeholders, addWatermark, true);

            using var image = surface.Snapshot();
            using var encoded = image.Encode(SKEncodedImageFormat.Png, 90);
            // The snapshot is round-tripped through PNG and decoded back into an SKBitmap, which
            // supplies the pixel array read below.
            using var bitmap = SKBitmap.Decode(encoded.ToArray());
            if (bitmap == null) return null;

            var dpi = VisualTreeHelper.GetDpi(dpiSource);
            var wb = new WriteableBitmap(bitmap.Width, bitmap.Height,
                dpi.PixelsPerInchX, dpi.PixelsPerInchY,
                PixelFormats.Bgra32, null);
            wb.Lock();
            try
            {
                // This assumes a tightly packed buffer with 4 bytes per pixel and no row padding,
                // matching the WriteableBitmap's Bgra32 layout.
                var byteCount = bitmap.Width * bitmap.Height * 4;
                var buffer = new byte[byteCount];
                Marshal.Copy(bitmap.GetPixels(), buffer, 0, byteCount);
                Marshal.Copy(buffer, 0, wb.BackBuffer, byteCount);
                wb.AddDirtyRect(new Int32Rect(0, 0, bitmap.Width, bitmap.Height));
            }
            finally
            {
                wb.Unlock();
            }
            // Freezing makes the bitmap immutable and usable from threads other than the one that
            // created it.
            wb.Freeze();
            return wb;
        }
        catch
        {
            return null;
        }
    }
}
