/*
 * STAND-IN for the SkiaSharp.Views.WPF package (not served to this build). It holds only what the
 * Designer's print preview uses: an SKElement that, whenever WPF renders it, lets PaintSurface draw
 * on a Skia surface over a WriteableBitmap of the element's size and shows that bitmap, and the
 * SKPaintSurfaceEventArgs with the surface and its image info. The surface is sized in device
 * independent pixels (one pixel per WPF unit).
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp.Views.Desktop;

namespace SkiaSharp.Views.WPF;

public class SKElement : FrameworkElement
{
    private WriteableBitmap? _bitmap;

    /// <summary>Raised on each render with a surface the size of the element.</summary>
    public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        int width = (int)Math.Round(ActualWidth);
        int height = (int)Math.Round(ActualHeight);
        if (width <= 0 || height <= 0) return;

        if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
            _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);

        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        _bitmap.Lock();
        try
        {
            using (var surface = SKSurface.Create(info, _bitmap.BackBuffer, _bitmap.BackBufferStride))
            {
                if (surface is null) return;
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                surface.Canvas.Flush();
            }
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
        }
        finally
        {
            _bitmap.Unlock();
        }
        drawingContext.DrawImage(_bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
    }
}
