using SkiaSharp;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Licensing;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Licensing;

namespace ZaltaNor.Tests.Engine;

/// <summary>Shared setup of the engine tests: the open trial, a renderer, bitmaps and ink counts.</summary>
internal static class EngineTestKit
{
    /// <summary>Pixels per millimetre of the test bitmaps (254 dpi).</summary>
    public const double Dpi = 254;

    /// <summary>Starts the trial in the test HOME and lets the engine's licence gate read it, as the programs do.</summary>
    public static void OpenTrial()
    {
        EngineLicense.Reset();
        var trial = new TrialLicenseService();
        trial.EnsureTrialStarted();
        EngineLicense.ConfigureTrialBypass(() => trial.IsActive);
    }

    public static LabelRenderer Renderer(IImageAssetProvider? images = null) =>
        new(ElementRenderers.CreateProvider(images ?? new Assets()));

    /// <summary>Draws with <paramref name="paint"/> onto a white bitmap of the size in millimetres.</summary>
    public static SKBitmap Paint(double widthMm, double heightMm, Action<SkiaRenderTarget> paint)
    {
        var bitmap = new SKBitmap((int)Math.Round(widthMm * Dpi / 25.4), (int)Math.Round(heightMm * Dpi / 25.4));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        paint(new SkiaRenderTarget(canvas, Dpi));
        return bitmap;
    }

    /// <summary>The share of dark pixels inside a box in millimetres.</summary>
    public static double Ink(SKBitmap bitmap, double x, double y, double width, double height)
    {
        int Px(double mm) => (int)Math.Round(mm * Dpi / 25.4);
        int dark = 0, all = 0;
        for (var py = Math.Max(0, Px(y)); py < Math.Min(bitmap.Height, Px(y + height)); py++)
        for (var px = Math.Max(0, Px(x)); px < Math.Min(bitmap.Width, Px(x + width)); px++)
        {
            var c = bitmap.GetPixel(px, py);
            all++;
            if (c.Red + c.Green + c.Blue < 600) dark++;
        }
        return all == 0 ? 0 : (double)dark / all;
    }

    /// <summary>A small encoded PNG of one colour.</summary>
    public static byte[] Png(SKColor colour, int size = 8)
    {
        using var bitmap = new SKBitmap(size, size);
        bitmap.Erase(colour);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public sealed class Assets : Dictionary<string, byte[]>, IImageAssetProvider
    {
        public byte[]? GetImageData(string assetFileName) => TryGetValue(assetFileName, out var data) ? data : null;
    }
}
