using ZaltaNor.Engine.Pictograms;
using System.IO;

namespace ZaltaNor.Designer.Services;

/// <summary>
/// Designer-side wrapper that forwards to the engine service and adds WPF bitmap output.
/// </summary>
public sealed class BuiltinPictogramService
{
    private readonly ZaltaNor.Engine.Pictograms.BuiltinPictogramService _core = new();

    public const string BuiltinScheme = "builtin:";

    public PictogramCatalog Catalog => _core.Catalog;

    public byte[]? GetSvgBytes(string builtinUri) => _core.GetSvgBytes(builtinUri);

    public byte[] RasterizeToPng(string builtinUri, int pixelWidth, int pixelHeight, bool monochrome = false)
        => _core.RasterizeToPng(builtinUri, pixelWidth, pixelHeight, monochrome);

    public System.Windows.Media.Imaging.BitmapSource? Rasterize(string builtinUri, int pixelSize = 128, bool monochrome = false)
    {
        var png = _core.RasterizeToPng(builtinUri, pixelSize, pixelSize, monochrome);
        // An empty or null PNG yields null instead of a decode exception.
        if (png == null || png.Length == 0) return null;
        try
        {
            using var ms = new MemoryStream(png);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the MemoryStream can be disposed
            // when the method returns without breaking the bitmap.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    public bool HasBwVariant(string builtinUri) => _core.HasBwVariant(builtinUri);

    public static bool IsBuiltin(string assetFileName) => ZaltaNor.Engine.Pictograms.BuiltinPictogramService.IsBuiltin(assetFileName);
}
