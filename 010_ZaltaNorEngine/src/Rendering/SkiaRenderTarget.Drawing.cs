using System.Globalization;
using SkiaSharp;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Rendering;

/// <summary>
/// Çıkış formatından bağımsız SkiaSharp renderer.
/// Herhangi bir <see cref="SKCanvas"/> hedefine çizer.
/// </summary>
public sealed partial class SkiaRenderTarget : IRenderTarget
{
    /// <summary>
    /// Metinleri ve grafikleri verilen tuvale çizer
    /// (mm koordinatları DPI'ya göre pixel'e çevrilir).
    /// </summary>
    public SkiaRenderTarget(SKCanvas canvas, double dpi)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        _canvas = canvas;
        DPI = dpi;
    }

    /// <summary>
    /// 25.4 mm per inch. For example, 10 mm at 300 DPI gives 10 * 300 / 25.4 ≈ 118.1 px.
    /// </summary>
    private float MmToPixels(double mm) => (float)(mm * DPI / 25.4);

    // ------------------------------------------------------------------
    // Boyalar
    // ------------------------------------------------------------------

    private static SKColor ParseColor(string hex)
    {
        // Empty or unparseable colours fall back to black instead of throwing.
        if (string.IsNullOrWhiteSpace(hex)) return SKColors.Black;
        var trimmed = hex.TrimStart('#');
        switch (trimmed.Length)
        {
            // Six digits are read as RRGGBB with full opacity. Other lengths, such as the
            // three-digit short form, fall through to black.
            case 6:
                if (uint.TryParse(trimmed, NumberStyles.HexNumber, null, out var rgb))
                    return new SKColor((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));
                break;
            // Eight digits are read as AARRGGBB, with alpha in the top byte. For example,
            // "#80FF0000" is half-transparent red.
            case 8:
                if (uint.TryParse(trimmed, NumberStyles.HexNumber, null, out var argb))
                    return new SKColor(
                        (byte)((argb >> 16) & 0xFF),
                        (byte)((argb >> 8) & 0xFF),
                        (byte)(argb & 0xFF),
                        (byte)((argb >> 24) & 0xFF));
                break;
        }
        return SKColors.Black;
    }

    // ------------------------------------------------------------------
    // Çizim metodları
    // ------------------------------------------------------------------

    public void DrawRectangle(double x, double y, double width, double height,
        string? fillColor, string? strokeColor, double strokeThickness)
    {
        var rect = new SKRect(MmToPixels(x), MmToPixels(y), MmToPixels(x + width), MmToPixels(y + height));

        if (fillColor is not null)
        {
            using var fillPaint = new SKPaint { Color = ParseColor(fillColor), Style = SKPaintStyle.Fill, IsAntialias = true };
            _canvas.DrawRect(rect, fillPaint);
        }

        // The outline is drawn only when a colour is given and the thickness is positive. It is
        // drawn after the fill so it stays on top.
        if (strokeColor is not null && strokeThickness > 0)
        {
            using var strokePaint = new SKPaint
            {
                Color = ParseColor(strokeColor),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = MmToPixels(strokeThickness),
                IsAntialias = true,
            };
            _canvas.DrawRect(rect, strokePaint);
        }
    }

    public void DrawRoundedRectangle(double x, double y, double width, double height, double cornerRadius,
        string? fillColor, string? strokeColor, double strokeThickness)
    {
        // The corner radius is capped at half the shorter side, so corners never overlap. Negative
        // radii are treated as 0.
        var maxRadiusMm = Math.Max(0, Math.Min(width, height) / 2);
        var radiusMm = Math.Max(0, Math.Min(cornerRadius, maxRadiusMm));
        var radiusPx = MmToPixels(radiusMm);

        var rect = new SKRect(
            MmToPixels(x),
            MmToPixels(y),
            MmToPixels(x + width),
            MmToPixels(y + height));

        if (fillColor is not null)
        {
            using var fillPaint = new SKPaint { Color = ParseColor(fillColor), Style = SKPaintStyle.Fill, IsAntialias = true };
            _canvas.DrawRoundRect(rect, radiusPx, radiusPx, fillPaint);
        }

        if (strokeColor is not null && strokeThickness > 0)
        {
            using var strokePaint = new SKPaint
            {
                Color = ParseColor(strokeColor),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = MmToPixels(strokeThickness),
                IsAntialias = true,
            };
            _canvas.DrawRoundRect(rect, radiusPx, radiusPx, strokePaint);
        }
    }

    public void DrawEllipse(double x, double y, double width, double height,
        string? fillColor, string? strokeColor, double strokeThickness)
    {
        var rect = new SKRect(MmToPixels(x), MmToPixels(y), MmToPixels(x + width), MmToPixels(y + height));

        if (fillColor is not null)
        {
            using var fillPaint = new SKPaint { Color = ParseColor(fillColor), Style = SKPaintStyle.Fill, IsAntialias = true };
            _canvas.DrawOval(rect, fillPaint);
        }

        if (strokeColor is not null && strokeThickness > 0)
        {
            using var strokePaint = new SKPaint
            {
                Color = ParseColor(strokeColor),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = MmToPixels(strokeThickness),
                IsAntialias = true,
            };
            _canvas.DrawOval(rect, strokePaint);
        }
    }

    public void DrawLine(double x1, double y1, double x2, double y2,
        string strokeColor, double strokeThickness)
    {
        using var paint = new SKPaint
        {
            Color = ParseColor(strokeColor),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = MmToPixels(strokeThickness),
            IsAntialias = true,
        };
        _canvas.DrawLine(MmToPixels(x1), MmToPixels(y1), MmToPixels(x2), MmToPixels(y2), paint);
    }

    public void DrawText(string text, double x, double y, double maxWidth, double maxHeight,
        string fontFamily, double fontSize, string fontWeight, string fontStyle,
        string color, string hAlign, string vAlign, bool wrapText)
    {
        if (string.IsNullOrEmpty(text)) return;

        // Only "Bold" and "Italic" are recognised, ignoring case. Other weights such as SemiBold,
        // and Oblique style, render as Normal or Upright.
        var weight = string.Equals(fontWeight, "Bold", StringComparison.OrdinalIgnoreCase)
            ? SKFontStyleWeight.Bold
            : SKFontStyleWeight.Normal;
        var slant = string.Equals(fontStyle, "Italic", StringComparison.OrdinalIgnoreCase)
            ? SKFontStyleSlant.Italic
            : SKFontStyleSlant.Upright;

        using var typeface = SKTypeface.FromFamilyName(fontFamily, new SKFontStyle(weight, SKFontStyleWidth.Normal, slant));
        // FontSize pt -> mm dönüşümü.
        var ptSizeMm = fontSize * 25.4 / 72.0;
        var pixelSize = MmToPixels(ptSizeMm);

        using var paint = new SKPaint
        {
            Color = ParseColor(color),
            Typeface = typeface,
            TextSize = pixelSize,
            IsAntialias = true,
        };

        var maxWPx = MmToPixels(maxWidth);
        var maxHPx = MmToPixels(maxHeight);
        var boxX = MmToPixels(x);
        var boxY = MmToPixels(y);

        // Her paragraf (\n ile ayrılmış satır) ayrı sarılır.
        var lines = text
            .Replace("\r\n", "\n").Replace('\r', '\n')
            .Replace("\t", "    ")
            .Replace("\uFEFF", "")
            .Split('\n');
        var wrapped = new List<string>();
        foreach (var line in lines)
        {
            // Wrapping is skipped when the width is zero or negative, because every token would
            // otherwise overflow.
            if (wrapText && maxWPx > 0) wrapped.AddRange(WrapLine(line, paint, maxWPx));
            else wrapped.Add(line);
        }

        var lineCount = wrapped.Count;
        var metrics = paint.FontMetrics;
        // Line spacing is ascent plus descent only, without the font's leading, so lines are
        // packed tightly.
        var lineHeightPx = metrics.Descent - metrics.Ascent;
        var totalHeightPx = lineHeightPx * lineCount;

        float baseY;
        switch (vAlign.ToUpperInvariant())
        {
            case "CENTER":
                // Vertical offset inside the box. If the text is taller than the box this goes
                // negative, and the overflow is shared above and below when centred.
                baseY = (maxHPx - totalHeightPx) / 2f;
                break;
            case "BOTTOM":
                baseY = (maxHPx - totalHeightPx);
                break;
            default:
                baseY = 0f;
                break;
        }

        // Tüm çizim kutunun sınırlarına kırpılır
        var clipRect = new SKRect(boxX, boxY, boxX + maxWPx, boxY + maxHPx);
        // The clip is applied only when both box dimensions are positive. Save and Restore are
        // paired under the same condition, so the canvas state stays balanced.
        var needsClip = maxWPx > 0 && maxHPx > 0;
        if (needsClip) _canvas.Save();
        if (needsClip) _canvas.ClipRect(clipRect, SKClipOperation.Intersect, false);

        for (var i = 0; i < lineCount; i++)
        {
            var line = wrapped[i];
            var lineWidth = paint.MeasureText(line);

            float lineStartX;
            switch (hAlign.ToUpperInvariant())
            {
                case "CENTER":
                    lineStartX = (maxWPx - lineWidth) / 2f;
                    break;
                case "RIGHT":
                    lineStartX = maxWPx - lineWidth;
                    break;
                default:
                    lineStartX = 0f;
                    break;
            }
            // Lines wider than the box are pinned to the left edge rather than shifted left, so
            // right or centre alignment never starts text before the box.
            var drawX = boxX + Math.Max(0f, lineStartX);
            // DrawText expects a baseline. Ascent is negative in Skia metrics, so subtracting it
            // moves the first line down by its ascent.
            var drawY = boxY + baseY + (i * lineHeightPx) - metrics.Ascent;

            _canvas.DrawText(line, drawX, drawY, paint);
        }

        if (needsClip) _canvas.Restore();
    }

    /// <summary>
    /// Kelime sarma; kelime tek başına çok uzunsa karakter bazlı bölme.
    /// </summary>
    private static IEnumerable<string> WrapLine(string src, SKPaint paint, float maxWidthPx)
    {
        // An empty paragraph still produces one empty line, so blank lines keep their vertical
        // space in the layout.
        if (string.IsNullOrEmpty(src))
        {
            yield return string.Empty;
            yield break;
        }

        var tokens = new List<string>();
        var i = 0;
        while (i < src.Length)
        {
            // Each token is a word followed by its trailing spaces, for example "ab  cd" becomes
            // "ab  " and "cd". Joining the tokens gives back the source exactly.
            var start = i;
            while (i < src.Length && src[i] != ' ') i++;
            while (i < src.Length && src[i] == ' ') i++;
            tokens.Add(src.Substring(start, i - start));
            // Guard against an endless loop: if neither inner loop advanced, stop instead of
            // adding empty tokens forever.
            if (i == start) break;
        }

        var current = new System.Text.StringBuilder();
        foreach (var token in tokens)
        {
            var candidate = current.Length == 0 ? token : current + token;
            // An empty buffer always takes the token, even if it is too wide on its own, so every
            // line holds at least one token. Trailing spaces are trimmed before measuring so they
            // never force a break.
            if (paint.MeasureText(candidate.TrimEnd()) <= maxWidthPx || current.Length == 0)
            {
                current.Append(token);
            }
            else
            {
                yield return current.ToString().TrimEnd();
                current.Clear();
                current.Append(token);
            }
            while (current.Length > 0 && paint.MeasureText(current.ToString().TrimEnd()) > maxWidthPx)
            {
                var tooLong = current.ToString();
                current.Clear();
                var cut = 1;
                while (cut <= tooLong.Length && paint.MeasureText(tooLong[..cut]) <= maxWidthPx) cut++;
                cut = Math.Max(1, cut - 1);
                yield return tooLong[..cut];
                // The remainder stays in the buffer and is measured again at once, so a
                // remainder that is itself still too wide is split again before the next
                // token arrives.
                current.Append(tooLong[cut..]);
            }
        }
        if (current.Length > 0) yield return current.ToString().TrimEnd();
    }

    public void DrawRichText(IEnumerable<(string Text, string FontFamily, double FontSize, string FontWeight, string FontStyle, string Color, bool Underline)> runs,
        double x, double y, double maxWidth, double maxHeight)
    {
        var startX = MmToPixels(x);
        var startY = MmToPixels(y);
        var maxWPx = MmToPixels(maxWidth);
        var maxHPx = MmToPixels(maxHeight);

        var paints = new List<SKPaint>();
        var typefaces = new List<SKTypeface>();

        try
        {
            // Word'ler ve satır sonu işaretli parçalar.
            var segments = new List<(string text, SKPaint paint, bool underline, float ascent, float descent, float width, bool lineEnd)>();

            foreach (var run in runs)
            {
                if (string.IsNullOrEmpty(run.Text)) continue;

                var weight = string.Equals(run.FontWeight, "Bold", StringComparison.OrdinalIgnoreCase) ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
                var slant = string.Equals(run.FontStyle, "Italic", StringComparison.OrdinalIgnoreCase) ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
                var typeface = SKTypeface.FromFamilyName(run.FontFamily, new SKFontStyle(weight, SKFontStyleWidth.Normal, slant));
                typefaces.Add(typeface);

                var pixelSize = MmToPixels(run.FontSize * 25.4 / 72.0);
                var paint = new SKPaint
                {
                    Color = ParseColor(run.Color),
                    Typeface = typeface,
                    TextSize = pixelSize,
                    IsAntialias = true,
                };
                paints.Add(paint);

                var metrics = paint.FontMetrics;
                var ascent = -metrics.Ascent;
                var descent = metrics.Descent;

                // Metin içindeki satır sonlarına göre ayır, boşlukları koru.
                var paragraphs = run.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                for (var p = 0; p < paragraphs.Length; p++)
                {
                    var before = segments.Count;
                    var para = paragraphs[p];
                    // Kelime ve boşlukları (tokenize) ayır.
                    var i = 0;
                    while (i < para.Length)
                    {
                        var start = i;
                        while (i < para.Length && para[i] != ' ') i++;
                        while (i < para.Length && para[i] == ' ') i++;
                        var word = para[start..i];
                        // Only reachable when start equals the paragraph length, which the loop
                        // condition already excludes. Words keep their trailing spaces, so their
                        // widths include those spaces.
                        if (word.Length == 0) continue;
                        var w = paint.MeasureText(word);
                        segments.Add((word, paint, run.Underline, ascent, descent, w, false));
                    }
                    if (p < paragraphs.Length - 1)
                    {
                        // A paragraph with no words still needs a line end. A zero-width space
                        // segment carries the break so the empty line is kept.
                        if (segments.Count == before) segments.Add((" ", paint, false, ascent, descent, 0f, true));
                        else
                        {
                            var last = segments[^1];
                            // The line-end flag goes on the last word of the paragraph, and the
                            // line breaks right after that word.
                            segments[^1] = (last.text, last.paint, last.underline, last.ascent, last.descent, last.width, true);
                        }
                    }
                }
            }

            // Satır biçimi
            var currentY = startY;
            var nextSegment = 0;
            while (nextSegment < segments.Count)
            {
                float lineX = 0;
                var lineStart = nextSegment;
                var j = nextSegment;
                while (j < segments.Count)
                {
                    var seg = segments[j];
                    // The first segment of a line is always taken, even if it is wider than the
                    // box, so an over-wide word gets a line to itself instead of stalling the
                    // loop.
                    if (j == lineStart)
                    {
                        lineX += seg.width;
                        j++;
                        if (seg.lineEnd) break;
                        continue;
                    }
                    if (lineX + seg.width > maxWPx) break;
                    lineX += seg.width;
                    j++;
                    if (seg.lineEnd) break;
                }

                // Line height comes from the tallest ascent and the deepest descent among the runs
                // on that line, so mixed font sizes share one baseline.
                float lineAscent = 0, lineDescent = 0;
                for (var k = lineStart; k < j; k++)
                {
                    var seg = segments[k];
                    if (seg.ascent > lineAscent) lineAscent = seg.ascent;
                    if (seg.descent > lineDescent) lineDescent = seg.descent;
                }
                var lineHeight = lineAscent + lineDescent;

                // Lines are laid out top-down, and the first line whose full height would pass the
                // box bottom stops all drawing. Rich text is cut off here by whole lines, not
                // clipped.
                if (currentY + lineHeight > startY + maxHPx) break;

                var baselineY = currentY + lineAscent;
                var drawX = startX;
                for (var k = lineStart; k < j; k++)
                {
                    var seg = segments[k];
                    _canvas.DrawText(seg.text, drawX, baselineY, seg.paint);
                    if (seg.underline)
                    {
                        // The underline sits 30% of the descent below the baseline. Its thickness
                        // is one twelfth of the text size, but never below 1 px.
                        var underlineY = baselineY + seg.descent * 0.3f;
                        using var underlinePaint = new SKPaint
                        {
                            Color = seg.paint.Color,
                            Style = SKPaintStyle.Stroke,
                            StrokeWidth = Math.Max(1f, seg.paint.TextSize / 12f),
                            IsAntialias = true,
                        };
                        _canvas.DrawLine(drawX, underlineY, drawX + seg.width, underlineY, underlinePaint);
                    }
                    drawX += seg.width;
                }
                currentY += lineHeight;
                nextSegment = j;
            }
        }
        finally
        {
            // Paints are disposed before the typefaces they reference. Both lists are filled as
            // each run is built, so a failure partway through still frees whatever was created.
            foreach (var p in paints) p.Dispose();
            foreach (var tf in typefaces) tf.Dispose();
        }
    }

    public void DrawImage(byte[] imageData, double x, double y, double width, double height, string stretch)
    {
        ArgumentNullException.ThrowIfNull(imageData);

        // A dither preview shows the image as its printed dots, already laid out in the box.
        if (DitherPreviewDpi is > 0 && ImageDithering.PreviewPng(imageData, width, height, stretch, DitherPreviewDpi.Value, ImageDitherPattern.Diffusion) is { } dots)
        {
            DrawDeviceImage(dots, x, y, width, height);
            return;
        }

        using var bitmap = SKBitmap.Decode(imageData);
        // Data that cannot be decoded is silently skipped.
        if (bitmap is null) return;

        var destX = MmToPixels(x);
        var destY = MmToPixels(y);
        var destW = MmToPixels(width);
        var destH = MmToPixels(height);

        // Stretch moduna göre çizim kutusunu hesapla
        var destRect = ComputeDestRect(bitmap.Width, bitmap.Height, destX, destY, destW, destH, stretch);

        using var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
        _canvas.DrawBitmap(bitmap, destRect, paint);
    }

    public void DrawDeviceImage(byte[] imageData, double x, double y, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(imageData);

        using var bitmap = SKBitmap.Decode(imageData);
        if (bitmap is null) return;

        var destRect = SKRect.Create(
            MmToPixels(x),
            MmToPixels(y),
            MmToPixels(width),
            MmToPixels(height));

        // Device images are drawn with no smoothing or antialiasing so hard pixel edges are kept.
        using var paint = new SKPaint { IsAntialias = false, FilterQuality = SKFilterQuality.None };
        _canvas.DrawBitmap(bitmap, destRect, paint);
    }

    // ------------------------------------------------------------------
    // State yönetimi
    // ------------------------------------------------------------------

    public void SaveState() => _canvas.Save();
    public void RestoreState() => _canvas.Restore();
    public void Translate(double dx, double dy) =>
        _canvas.Translate(MmToPixels(dx), MmToPixels(dy));
    public void Rotate(double degrees, double centerX, double centerY)
    {
        // The canvas state is not saved here: the caller brackets Rotate with SaveState and
        // RestoreState, so each rotation is undone by exactly one restore.
        // Rotation happens about the given centre in mm: move the centre to the origin, rotate,
        // then move back.
        _canvas.Translate(MmToPixels(centerX), MmToPixels(centerY));
        _canvas.RotateDegrees((float)degrees);
        _canvas.Translate(-MmToPixels(centerX), -MmToPixels(centerY));
    }

    /// <summary>
    /// Daire/oval sınırlarına göre kırpma (clip) olgusu.
    /// </summary>
    public void ClipToEllipse(double x, double y, double width, double height)
    {
        var rect = new SKRect(
            MmToPixels(x),
            MmToPixels(y),
            MmToPixels(x + width),
            MmToPixels(y + height));
        using var path = new SKPath();
        path.AddOval(rect);
        _canvas.ClipPath(path, SKClipOperation.Intersect, antialias: true);
    }

    private static SKRect ComputeDestRect(int srcW, int srcH, float destX, float destY, float destW, float destH, string stretch)
    {
        switch (stretch)
        {
            case "None":
                // "None" keeps the bitmap's own pixel size and ignores the target width and
                // height.
                return new SKRect(destX, destY, destX + srcW, destY + srcH);
            case "Fill":
                return new SKRect(destX, destY, destX + destW, destY + destH);
            case "Uniform":
                return ComputeUniform(srcW, srcH, destX, destY, destW, destH, fill: false);
            case "UniformToFill":
                return ComputeUniform(srcW, srcH, destX, destY, destW, destH, fill: true);
            // Unknown stretch values behave like "Fill".
            default:
                return new SKRect(destX, destY, destX + destW, destY + destH);
        }
    }

    private static SKRect ComputeUniform(int srcW, int srcH, float destX, float destY, float destW, float destH, bool fill)
    {
        var scaleX = destW / srcW;
        var scaleY = destH / srcH;
        // Uniform takes the smaller scale, so the whole image fits. UniformToFill takes the
        // larger, so the box is covered and overflow extends past it. For example, 200x100 into
        // 100x100 scales by 0.5 (Uniform) or 1.0 (UniformToFill).
        var scale = fill ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);
        var drawW = srcW * scale;
        var drawH = srcH * scale;
        // Center within dest rect
        var drawX = destX + (destW - drawW) / 2f;
        var drawY = destY + (destH - drawH) / 2f;
        return new SKRect(drawX, drawY, drawX + drawW, drawY + drawH);
    }
}
