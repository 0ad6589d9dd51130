/*
 * STAND-IN for the SkiaSharp.Views.WPF package (not served): the event data SKElement hands to
 * PaintSurface. See SKElement.cs.
 */
namespace SkiaSharp.Views.Desktop;

public class SKPaintSurfaceEventArgs : EventArgs
{
    public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
    {
        Surface = surface;
        Info = info;
    }

    public SKSurface Surface { get; }

    public SKImageInfo Info { get; }
}
