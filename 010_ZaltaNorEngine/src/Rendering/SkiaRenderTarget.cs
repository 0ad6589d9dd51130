using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaNor.Core.Interfaces;
using SkiaSharp;

namespace ZaltaNor.Engine.Rendering;

public sealed class SkiaRenderTarget : IRenderTarget
{
    private readonly SKCanvas _canvas;

    public SkiaRenderTarget(SKCanvas canvas, double dpi)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        _canvas = canvas;
        DPI = dpi;
    }

    public double DPI { get; }

    private float MmToPixels(double mm)
    {
        return (float)(mm * DPI / 25.4);
    }

    private static SKColor ParseColor(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return SKColors.Black;

        string cleaned = hex.TrimStart('#');
        switch (cleaned.Length)
        {
            case 6:
                if (uint.TryParse(cleaned, NumberStyles.HexNumber, null, out uint rgb))
                    return new SKColor(
                        (byte)((rgb >> 16) & 0xFF),
                        (byte)((rgb >> 8) & 0xFF),
                        (byte)(rgb & 0xFF));
                break;
            case 8:
                if (uint.TryParse(cleaned, NumberStyles.HexNumber, null, out uint argb))
                    return new SKColor(
                        (byte)((argb >> 16) & 0xFF),
                        (byte)((argb >> 8) & 0xFF),
                        (byte)(argb & 0xFF),
                        (byte)((argb >> 24) & 0xFF));
                break;
        }

        return SKColors.Black;
    }

    public void DrawRectangle(double x, double y, double width, double height,
        string fillColor, string strokeColor, double strokeThickness)
    {
        var rect = new SKRect(MmToPixels(x), MmToPixels(y),
            MmToPixels(x + width), MmToPixels(y + height));

        if (fillColor is not null)
        {
            using var paint = new SKPaint
            {
                Color = ParseColor(fillColor),
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };
            _canvas.DrawRect(rect, paint);
        }

        if (strokeColor is not null && strokeThickness > 0)
        {
            using var paint = new SKPaint
            {
                Color = ParseColor(strokeColor),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = MmToPixels(strokeThickness),
                IsAntialias = true
            };
            _canvas.DrawRect(rect, paint);
        }
    }

    public void DrawEllipse(double x, double y, double width, double height,
        string fillColor, string strokeColor, double strokeThickness)
    {
        var rect = new SKRect(MmToPixels(x), MmToPixels(y),
            MmToPixels(x + width), MmToPixels(y + height));

        if (fillColor is not null)
        {
            using var paint = new SKPaint
            {
                Color = ParseColor(fillColor),
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };
            _canvas.DrawOval(rect, paint);
        }

        if (strokeColor is not null && strokeThickness > 0)
        {
            using var paint = new SKPaint
            {
                Color = ParseColor(strokeColor),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = MmToPixels(strokeThickness),
                IsAntialias = true
            };
            _canvas.DrawOval(rect, paint);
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
            IsAntialias = true
        };

        _canvas.DrawLine(
            MmToPixels(x1), MmToPixels(y1),
            MmToPixels(x2), MmToPixels(y2),
            paint);
    }

    public void DrawText(string text, double x, double y, double maxWidth, double maxHeight,
        string fontFamily, double fontSize,
        string fontWeight, string fontStyle, string color,
        string hAlign, string vAlign)
    {
        if (string.IsNullOrEmpty(text))
            return;

        var skFontWeight = string.Equals(fontWeight, "Bold", StringComparison.OrdinalIgnoreCase)
            ? SKFontStyleWeight.Bold
            : SKFontStyleWeight.Normal;

        var skFontStyle = string.Equals(fontStyle, "Italic", StringComparison.OrdinalIgnoreCase)
            ? SKFontStyleSlant.Italic
            : SKFontStyleSlant.Upright;

        using var typeface = SKTypeface.FromFamilyName(fontFamily,
            new SKFontStyle(skFontWeight, SKFontStyleWidth.Normal, skFontStyle));

        float fontSizePx = MmToPixels(fontSize * 25.4 / 72.0);

        using var paint = new SKPaint
        {
            Color = ParseColor(color),
            Typeface = typeface,
            TextSize = fontSizePx,
            IsAntialias = true
        };

        float maxWidthPx = MmToPixels(maxWidth);
        float maxHeightPx = MmToPixels(maxHeight);
        float xPx = MmToPixels(x);
        float yPx = MmToPixels(y);

        // Метрики строки: ascent — расстояние от baseline до верха глифов (отрицательное),
        // descent — до низа (положительное). Строка у DrawText рисуется по baseline.
        var fm = paint.FontMetrics;
        float lineHeight = fm.Descent - fm.Ascent;

        var lines = text.Split('\n');
        int lineCount = lines.Length;
        float blockHeight = lineHeight * lineCount;

        // Вертикаль блока целиком (вертикальное центрирование / выравнивание по низу).
        float topBlockOffset = vAlign.ToUpperInvariant() switch
        {
            "CENTER" => (maxHeightPx - blockHeight) / 2f,
            "BOTTOM" => maxHeightPx - blockHeight,
            _ => 0f
        };

        for (int i = 0; i < lineCount; i++)
        {
            string line = lines[i];
            float lineWidth = paint.MeasureText(line);

            float xOffset = hAlign.ToUpperInvariant() switch
            {
                "CENTER" => (maxWidthPx - lineWidth) / 2f,
                "RIGHT" => maxWidthPx - lineWidth,
                _ => 0f
            };

            float absoluteX = xPx + MathF.Max(0f, xOffset);
            float baseline = yPx + topBlockOffset + i * lineHeight - fm.Ascent;
            _canvas.DrawText(line, absoluteX, baseline, paint);
        }
    }

    public void DrawRichText(IEnumerable<(string Text, string FontFamily, double FontSize, string FontWeight, string FontStyle, string Color, bool Underline)> runs,
        double x, double y, double maxWidth, double maxHeight)
    {
        float originX    = MmToPixels(x);
        float originY    = MmToPixels(y);
        float maxWidthPx = MmToPixels(maxWidth);
        float maxHeightPx = MmToPixels(maxHeight);

        // Пары пайнт + typeface держим живыми до конца для освобождения нативных объектов SkiaSharp.
        var paints      = new List<SKPaint>();
        var typefaces   = new List<SKTypeface>();

        try
        {
            // Строим плоский список слов-токенов с метриками (высота, ширина).
            // Каждая запись: Text, пайнт рана (цвет/шрифт), подчёркивание, ascent, descent,
            // ширина, признак перевода строки после токена.
            var tokens = new List<(string Text, SKPaint Paint, bool Underline,
                                   float AscentPx, float DescentPx, float WidthPx, bool IsNewLine)>();

            foreach (var run in runs)
            {
                if (string.IsNullOrEmpty(run.Text)) continue;

                var skWeight = string.Equals(run.FontWeight, "Bold", StringComparison.OrdinalIgnoreCase)
                    ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
                var skSlant = string.Equals(run.FontStyle, "Italic", StringComparison.OrdinalIgnoreCase)
                    ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;

                var tf = SKTypeface.FromFamilyName(run.FontFamily, new SKFontStyle(skWeight, SKFontStyleWidth.Normal, skSlant));
                typefaces.Add(tf);

                float fontSizePx = MmToPixels(run.FontSize * 25.4 / 72.0);
                var paint = new SKPaint
                {
                    Color      = ParseColor(run.Color),
                    Typeface   = tf,
                    TextSize   = fontSizePx,
                    IsAntialias = true
                };
                paints.Add(paint);

                // ascent — расстояние от верха строки до baseline, descent — от baseline до низа.
                var  fm      = paint.FontMetrics;
                float ascent  = -fm.Ascent;
                float descent =  fm.Descent;

                var lines = run.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                for (int li = 0; li < lines.Length; li++)
                {
                    // Разбиваем строку на слова так, чтобы пробельные символы попадали в конец
                    // токена — при рендере каждый токен ставится в свою X-позицию,
                    // поэтому пробел нужно учитывать в ширине.
                    int tokenStartCount = tokens.Count;
                    string srcLine = lines[li];
                    int p = 0;
                    while (p < srcLine.Length)
                    {
                        int start = p;
                        // Захватываем слово и следующие за ним пробелы.
                        while (p < srcLine.Length && srcLine[p] != ' ') p++;
                        while (p < srcLine.Length && srcLine[p] == ' ') p++;
                        string tok = srcLine[start..p];
                        if (tok.Length == 0) continue;
                        float wPx = paint.MeasureText(tok);
                        tokens.Add((tok, paint, run.Underline, ascent, descent, wPx, false));
                    }
                    // Явный перевод строки (не последняя подстрока после разбивки).
                    if (li != lines.Length - 1)
                    {
                        if (tokens.Count == tokenStartCount)
                            tokens.Add((" ", paint, false, ascent, descent, 0f, true));
                        else
                        {
                            // Флаг перевода строки помечаем на последнем токене текущей строки.
                            var lastLine = tokens[^1];
                            tokens[^1] = (lastLine.Text, lastLine.Paint, lastLine.Underline,
                                          lastLine.AscentPx, lastLine.DescentPx, lastLine.WidthPx, true);
                        }
                    }
                }
            }

            // Рендерим построчно, переносы по словам.
            float cursorY = originY;

            int i = 0;
            while (i < tokens.Count)
            {
                // Накопленная ширина текущей строки.
                float lineWidth = 0f;

                // Накапливаем слова, пока строка помещается справа
                int lineStart = i;
                while (i < tokens.Count)
                {
                    var tok = tokens[i];

                    if (i != lineStart && lineWidth + tok.WidthPx > maxWidthPx)
                        break; // Перенос: слово уходит на следующую строку.

                    lineWidth += tok.WidthPx;
                    i++;

                    if (tok.IsNewLine)
                        break; // Явный перевод строки — завершаем текущую строку.
                }

                // Вычисляем максимальную ascent и descent на строке.
                float lH    = 0f;
                float lDesc = 0f;
                for (int k = lineStart; k < i; k++)
                {
                    if (tokens[k].AscentPx  > lH)    lH    = tokens[k].AscentPx;
                    if (tokens[k].DescentPx > lDesc) lDesc = tokens[k].DescentPx;
                }
                float lineTotalH = lH + lDesc;

                // Вертикальный overflow — прекращаем рендер.
                if (cursorY + lineTotalH > originY + maxHeightPx)
                    break;

                float baseline = cursorY + lH;
                float curX     = originX;
                for (int k = lineStart; k < i; k++)
                {
                    var tok = tokens[k];
                    _canvas.DrawText(tok.Text, curX, baseline, tok.Paint);
                    if (tok.Underline)
                    {
                        float lineY = baseline + tok.DescentPx * 0.3f;
                        using var lp = new SKPaint
                        {
                            Color = tok.Paint.Color,
                            Style = SKPaintStyle.Stroke,
                            StrokeWidth = MathF.Max(1f, tok.Paint.TextSize / 12f),
                            IsAntialias = true
                        };
                        _canvas.DrawLine(curX, lineY, curX + tok.WidthPx, lineY, lp);
                    }
                    curX += tok.WidthPx;
                }

                cursorY += lineTotalH;
            }
        }
        finally
        {
            foreach (var p in paints)    p.Dispose();
            foreach (var t in typefaces) t.Dispose();
        }
    }

    public void DrawImage(byte[] imageData, double x, double y, double width, double height, string stretch)
    {
        ArgumentNullException.ThrowIfNull(imageData);

        using var bitmap = SKBitmap.Decode(imageData);
        if (bitmap is null) return;

        float destX = MmToPixels(x);
        float destY = MmToPixels(y);
        float destW = MmToPixels(width);
        float destH = MmToPixels(height);

        SKRect destRect = ComputeDestRect(bitmap.Width, bitmap.Height, destX, destY, destW, destH, stretch);

        using var paint = new SKPaint
        {
            IsAntialias = true,
            FilterQuality = SKFilterQuality.High
        };
        _canvas.DrawBitmap(bitmap, destRect, paint);
    }

    public void SaveState() => _canvas.Save();

    public void RestoreState() => _canvas.Restore();

    public void Translate(double dx, double dy)
    {
        _canvas.Translate(MmToPixels(dx), MmToPixels(dy));
    }

    public void Rotate(double degrees, double centerX, double centerY)
    {
        _canvas.Save();
        _canvas.Translate(MmToPixels(centerX), MmToPixels(centerY));
        _canvas.RotateDegrees((float)degrees);
        _canvas.Translate(-MmToPixels(centerX), -MmToPixels(centerY));
    }

    private static SKRect ComputeDestRect(int srcW, int srcH, float destX, float destY, float destW, float destH, string stretch)
    {
        switch (stretch)
        {
            case "None":
                return new SKRect(destX, destY, destX + srcW, destY + srcH);

            case "Fill":
                return new SKRect(destX, destY, destX + destW, destY + destH);

            case "Uniform":
                return ComputeUniform(srcW, srcH, destX, destY, destW, destH, fill: false);

            case "UniformToFill":
                return ComputeUniform(srcW, srcH, destX, destY, destW, destH, fill: true);

            default:
                return new SKRect(destX, destY, destX + destW, destY + destH);
        }
    }

    private static SKRect ComputeUniform(int srcW, int srcH, float destX, float destY, float destW, float destH, bool fill)
    {
        float scaleX = destW / srcW;
        float scaleY = destH / srcH;
        float scale = fill ? MathF.Max(scaleX, scaleY) : MathF.Min(scaleX, scaleY);

        float scaledW = srcW * scale;
        float scaledH = srcH * scale;

        float left = destX + (destW - scaledW) / 2f;
        float top = destY + (destH - scaledH) / 2f;

        return new SKRect(left, top, left + scaledW, top + scaledH);
    }
}
