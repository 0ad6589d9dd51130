using System;
using SkiaSharp;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Rendering;

/// <summary>
/// Pre-rendered 1-bit appearance of an image, produced the same way the print path writes it.
/// </summary>
public static class ImageDithering
{
    /// <summary>
    /// 4 by 4 ordered-dither thresholds 0 to 15; each cell scales to a grey threshold of (n + 0.5)
    /// * 16, so 0 becomes 8 and 15 becomes 248.
    /// </summary>
    private static readonly int[,] HalftoneMatrix =
    {
        { 12, 5, 6, 13 },
        { 4, 0, 1, 7 },
        { 11, 3, 2, 8 },
        { 15, 10, 9, 14 }
    };

    /// <summary>
    /// Places the image in the millimetre box at <paramref name="x"/>, <paramref name="y"/> according to
    /// the stretch mode, resamples it to whole printer pixels and dithers it.
    /// An image that cannot be decoded returns null.
    /// </summary>
    public static Pattern? Prepare(byte[] imageData, double x, double y, double width, double height, string? stretch, double dpi, ImageDitherPattern pattern = ImageDitherPattern.Diffusion)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        // Non-positive box sizes or resolution would give zero or negative pixel counts, so no
        // pattern is produced.
        if (dpi <= 0 || width <= 0 || height <= 0)
        {
            return null;
        }

        using SKCodec? codec = SKCodec.Create(new SKMemoryStream(imageData));
        if (codec is null)
        {
            return null;
        }
        using SKBitmap? decoded = SKBitmap.Decode(codec);
        if (decoded is null || decoded.Width <= 0 || decoded.Height <= 0)
        {
            return null;
        }

        SKBitmap source = decoded;
        using SKBitmap? cropped = new();
        double destinationX = x;
        double destinationY = y;
        double destinationWidth = width;
        double destinationHeight = height;

        switch (stretch?.ToUpperInvariant())
        {
            case "NONE":
                // The decoded pixels keep their size at 96 DPI.
                destinationWidth = decoded.Width * 25.4 / 96;
                destinationHeight = decoded.Height * 25.4 / 96;
                break;
            case "UNIFORM":
                // Contain scale: a 200 by 100 image in a 50 by 50 mm box gives 0.25, so 50 by 25
                // mm centred vertically.
                double containScale = Math.Min(width / decoded.Width, height / decoded.Height);
                destinationWidth = decoded.Width * containScale;
                destinationHeight = decoded.Height * containScale;
                destinationX = x + (width - destinationWidth) / 2;
                destinationY = y + (height - destinationHeight) / 2;
                break;
            case "UNIFORMTOFILL":
                // Cover scale: the decoded image is cropped to the centred region that fills the
                // box at that scale, and the box size is kept.
                double coverScale = Math.Max(width / decoded.Width, height / decoded.Height);
                // Clamping keeps the crop within the decoded bounds and at least one pixel wide
                // when rounding lands outside.
                int keptWidth = Math.Clamp((int)Math.Round(width / coverScale), 1, decoded.Width);
                int keptHeight = Math.Clamp((int)Math.Round(height / coverScale), 1, decoded.Height);
                // If the subset cannot be extracted, the whole decoded image is scaled into the
                // box instead.
                if (decoded.ExtractSubset(cropped, SKRectI.Create((decoded.Width - keptWidth) / 2, (decoded.Height - keptHeight) / 2, keptWidth, keptHeight)))
                {
                    source = cropped;
                }
                break;
        }

        // Rounds to whole printer dots; 25 mm at 203 DPI gives 199.8, so 200 dots.
        int pixelWidth = Math.Max(1, (int)Math.Round(destinationWidth * dpi / 25.4));
        int pixelHeight = Math.Max(1, (int)Math.Round(destinationHeight * dpi / 25.4));
        // Placed size is the dot count back in millimetres, so it can differ slightly from the
        // requested size.
        double placedWidth = pixelWidth * 25.4 / dpi;
        double placedHeight = pixelHeight * 25.4 / dpi;

        // The rounding difference is split evenly so the image stays centred on its intended box.
        destinationX += (destinationWidth - placedWidth) / 2;
        destinationY += (destinationHeight - placedHeight) / 2;

        using SKBitmap? rgba = source.Copy(SKColorType.Rgba8888);
        if (rgba is null)
        {
            return null;
        }
        using SKBitmap? resampled = new(pixelWidth, pixelHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
        if (!rgba.ScalePixels(resampled, SKFilterQuality.High))
        {
            return null;
        }
        return new Pattern(Dither(resampled, pattern), destinationX, destinationY, placedWidth, placedHeight, pixelWidth, pixelHeight);
    }

    /// <summary>
    /// Renders the dithered image onto a transparent PNG the size of the whole box at the printer resolution.
    /// </summary>
    public static byte[]? PreviewPng(byte[] imageData, double width, double height, string? stretch, double dpi, ImageDitherPattern pattern)
    {
        Pattern? prepared = Prepare(imageData, 0, 0, width, height, stretch, dpi, pattern);
        if (prepared is null)
        {
            return null;
        }

        // Canvas is sized for the full box, so a contained image keeps its margins in the preview.
        int w = Math.Max(1, (int)Math.Round(width * dpi / 25.4));
        int h = Math.Max(1, (int)Math.Round(height * dpi / 25.4));

        using SKBitmap bitmap = new(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (SKCanvas canvas = new(bitmap))
        using (SKBitmap? printed = SKBitmap.Decode(prepared.Png))
        {
            canvas.Clear(SKColors.Transparent);
            // Offset is rounded to whole pixels so the dithered dots are not resampled when drawn.
            float x = (float)Math.Round(prepared.X * dpi / 25.4);
            float y = (float)Math.Round(prepared.Y * dpi / 25.4);
            canvas.DrawBitmap(printed, x, y);
        }

        using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Converts the bitmap to opaque black dots on transparency, either by error diffusion or by a
    /// 4 by 4 ordered halftone, and encodes the result as PNG.
    /// </summary>
    internal static byte[] Dither(SKBitmap rgba, ImageDitherPattern pattern = ImageDitherPattern.Diffusion)
    {
        int w = rgba.Width;
        int h = rgba.Height;

        // Each source pixel's luminance is composited over white: 255 - alpha * (255 - luminance).
        float[] grey = new float[w * h];
        for (int row = 0; row < h; row++)
        {
            for (int column = 0; column < w; column++)
            {
                SKColor pixel = rgba.GetPixel(column, row);
                float luminance = 0.299f * pixel.Red + 0.587f * pixel.Green + 0.114f * pixel.Blue;
                float alpha = pixel.Alpha / 255f;
                // Fully transparent pixels become white (255) and therefore print no ink.
                grey[row * w + column] = 255f - alpha * (255f - luminance);
            }
        }

        SKColor ink = new(0, 0, 0, 255);
        SKColor blank = new(0, 0, 0, 0);

        using SKBitmap output = new(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        for (int row = 0; row < h; row++)
        {
            for (int column = 0; column < w; column++)
            {
                int index = row * w + column;
                float value = grey[index];
                if (pattern == ImageDitherPattern.Halftone)
                {
                    // Ink coverage 255 - value is compared with the cell threshold, and row and
                    // column are taken modulo 4 by masking.
                    bool dark = 255f - value > (HalftoneMatrix[row & 3, column & 3] + 0.5f) * 16f;
                    output.SetPixel(column, row, dark ? ink : blank);
                }
                else
                {
                    // Threshold at mid-grey; the quantisation error carries to neighbours not yet
                    // visited in the row-major scan.
                    bool dark = value < 128f;
                    float error = value - (dark ? 0f : 255f);
                    output.SetPixel(column, row, dark ? ink : blank);

                    // Floyd-Steinberg error distribution.
                    if (column + 1 < w)
                    {
                        grey[index + 1] += error * 7f / 16f;
                    }
                    if (row + 1 < h)
                    {
                        if (column > 0)
                        {
                            grey[index + w - 1] += error * 3f / 16f;
                        }
                        grey[index + w] += error * 5f / 16f;
                        if (column + 1 < w)
                        {
                            grey[index + w + 1] += error * 1f / 16f;
                        }
                    }
                }
            }
        }

        using SKData data = output.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public sealed record Pattern(byte[] Png, double X, double Y, double Width, double Height, int PixelWidth, int PixelHeight);
}
