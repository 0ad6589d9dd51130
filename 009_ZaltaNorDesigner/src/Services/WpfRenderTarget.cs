using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ZaltaNor.Core.Interfaces;

using WpfColor = System.Windows.Media.Color;

namespace ZaltaNor.Designer.Services;

/// <summary>
/// Implements <see cref="IRenderTarget"/> using WPF <see cref="DrawingContext"/>.
/// </summary>
public sealed class WpfRenderTarget : IRenderTarget
{
    #region Fields

    private readonly DrawingContext _dc;

    /// <summary>
    /// Tracks the number of push operations (clip, transform) on the context stack.
    /// </summary>
    private int _pushDepth;

    /// <summary>
    /// Saves <see cref="_pushDepth"/> at each <see cref="SaveState"/> call.
    /// On <see cref="RestoreState"/> the top entry is popped and all pushes
    /// since that depth are balanced with <see cref="DrawingContext.Pop"/>.
    /// </summary>
    private readonly Stack<int> _saveDepths = [];

    #endregion

    #region Construction / Properties

    /// <summary>
    /// Initializes a new <see cref="WpfRenderTarget"/> wrapping the given <see cref="DrawingContext"/>.
    /// </summary>
    /// <param name="dc">The WPF drawing context (obtained from <see cref="DrawingVisual"/>).</param>
    /// <param name="dpi">
    /// Rendering resolution in dots per inch; divided by 96 to give the pixels-per-DIP value for text.
    /// </param>
    public WpfRenderTarget(DrawingContext dc, double dpi)
    {
        ArgumentNullException.ThrowIfNull(dc);
        if (dpi <= 0) throw new ArgumentOutOfRangeException(nameof(dpi), "DPI must be positive.");

        _dc = dc;
        DPI = dpi;
    }

    /// <summary>
    /// Rendering resolution in dots per inch.
    /// </summary>
    public double DPI { get; }

    #endregion

    #region Unit conversion

    /// <summary>
    /// Converts millimetres to WPF DIP (1 DIP = 1/96 inch).
    /// </summary>
    private static double MmToWpf(double mm) => mm * 96.0 / 25.4;

    #endregion

    #region Helpers

    private static WpfColor ParseColor(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return Colors.Transparent;

        var s = hex.TrimStart('#');

        return s.Length switch
        {
            3 => WpfColor.FromRgb(
                ParseHexByte(s[0], s[0]),
                ParseHexByte(s[1], s[1]),
                ParseHexByte(s[2], s[2])),

            6 => WpfColor.FromRgb(
                ParseHexByte(s[0], s[1]),
                ParseHexByte(s[2], s[3]),
                ParseHexByte(s[4], s[5])),

            8 => WpfColor.FromArgb(
                ParseHexByte(s[0], s[1]),
                ParseHexByte(s[2], s[3]),
                ParseHexByte(s[4], s[5]),
                ParseHexByte(s[6], s[7])),

            // Named colors (e.g. "Red", "Orange") fall through to ColorConverter
            _ => (WpfColor)ColorConverter.ConvertFromString(hex)
        };
    }

    private static byte ParseHexByte(char hi, char lo) =>
        Convert.ToByte($"{hi}{lo}", 16);

    private static SolidColorBrush? MakeBrush(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        var brush = new SolidColorBrush(ParseColor(hex));
        brush.Freeze();
        return brush;
    }

    private static Pen? MakePen(string? hex, double thicknessMm)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        var pen = new Pen(new SolidColorBrush(ParseColor(hex)), MmToWpf(thicknessMm));
        pen.Freeze();
        return pen;
    }

    private static FontWeight ParseFontWeight(string? weight) =>
        weight?.ToUpperInvariant() switch
        {
            "BOLD" => FontWeights.Bold,
            "SEMIBOLD" => FontWeights.SemiBold,
            "LIGHT" => FontWeights.Light,
            "THIN" => FontWeights.Thin,
            "EXTRABOLD" => FontWeights.ExtraBold,
            "BLACK" => FontWeights.Black,
            _ => FontWeights.Normal
        };

    private static FontStyle ParseFontStyle(string? style) =>
        style?.ToUpperInvariant() switch
        {
            "ITALIC" => FontStyles.Italic,
            "OBLIQUE" => FontStyles.Oblique,
            _ => FontStyles.Normal
        };

    private static TextAlignment ParseHAlign(string hAlign) =>
        hAlign?.ToUpperInvariant() switch
        {
            "CENTER" => TextAlignment.Center,
            "RIGHT" => TextAlignment.Right,
            _ => TextAlignment.Left
        };

    /// <summary>
    /// Creates a <see cref="FormattedText"/> with the given parameters.
    /// FontSize is converted from points to WPF DIP (1 pt = 1/72 inch → 96/72 = 1.333 DIP per pt).
    /// </summary>
    private FormattedText MakeFormattedText(
        string text,
        string fontFamily,
        double fontSize,
        string? fontWeight,
        string? fontStyle,
        string color,
        TextAlignment alignment,
        double maxWidthWpf)
    {
        var typeface = new Typeface(
            new FontFamily(fontFamily),
            ParseFontStyle(fontStyle),
            ParseFontWeight(fontWeight),
            FontStretches.Normal);

        // pt → DIP: 1 pt = 96/72 DIP
        var fontSizeWpf = fontSize * (96.0 / 72.0);

        return new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSizeWpf,
            new SolidColorBrush(ParseColor(color)),
            DPI / 96.0)
        {
            MaxTextWidth = maxWidthWpf,
            TextAlignment = alignment
        };
    }

    #endregion

    #region Vector Drawing

    /// <inheritdoc />
    public void DrawRectangle(
        double x, double y, double width, double height,
        string? fillColor, string? strokeColor, double strokeThickness)
    {
        var rect = new Rect(MmToWpf(x), MmToWpf(y), MmToWpf(width), MmToWpf(height));
        _dc.DrawRectangle(MakeBrush(fillColor), MakePen(strokeColor, strokeThickness), rect);
    }

    /// <inheritdoc />
    public void DrawEllipse(
        double x, double y, double width, double height,
        string? fillColor, string? strokeColor, double strokeThickness)
    {
        var centerX = MmToWpf(x + width / 2.0);
        var centerY = MmToWpf(y + height / 2.0);
        var radiusX = MmToWpf(width / 2.0);
        var radiusY = MmToWpf(height / 2.0);
        _dc.DrawEllipse(MakeBrush(fillColor), MakePen(strokeColor, strokeThickness),
            new Point(centerX, centerY), radiusX, radiusY);
    }

    /// <inheritdoc />
    public void DrawLine(
        double x1, double y1, double x2, double y2,
        string? strokeColor, double strokeThickness)
    {
        var pen = MakePen(strokeColor, strokeThickness)
                  ?? new Pen(Brushes.Black, MmToWpf(strokeThickness));
        _dc.DrawLine(pen,
            new Point(MmToWpf(x1), MmToWpf(y1)),
            new Point(MmToWpf(x2), MmToWpf(y2)));
    }

    #endregion

    #region Text / Image Drawing

    /// <inheritdoc />
    public void DrawText(
        string text,
        double x, double y, double maxWidth, double maxHeight,
        string fontFamily, double fontSize,
        string? fontWeight, string? fontStyle, string color,
        string hAlign, string vAlign)
    {
        if (string.IsNullOrEmpty(text)) return;

        var xWpf = MmToWpf(x);
        var yWpf = MmToWpf(y);
        var maxWidthWpf = MmToWpf(maxWidth);
        var maxHeightWpf = MmToWpf(maxHeight);

        var alignment = ParseHAlign(hAlign);
        var ft = MakeFormattedText(text, fontFamily, fontSize, fontWeight, fontStyle, color, alignment, maxWidthWpf);

        // Set the MaxTextHeight so FormattedText.Height reflects the true wrapped height.
        ft.MaxTextHeight = maxHeightWpf;

        var dy = vAlign?.ToUpperInvariant() switch
        {
            "CENTER" => (maxHeightWpf - ft.Height) / 2.0,
            "BOTTOM" => maxHeightWpf - ft.Height,
            _ => 0.0  // TOP or default
        };
        dy = Math.Max(0, dy);

        var clipRect = new Rect(xWpf, yWpf, maxWidthWpf, maxHeightWpf);
        _dc.PushClip(new RectangleGeometry(clipRect));
        _dc.DrawText(ft, new Point(xWpf, yWpf + dy));
        _dc.Pop();
    }

    /// <inheritdoc />
    public void DrawRichText(
        IEnumerable<(string Text, string FontFamily, double FontSize, string Weight, string Style,
                     string Color, bool Underline)> runs,
        double x, double y, double maxWidth, double maxHeight)
    {
        var xWpf = MmToWpf(x);
        var yWpf = MmToWpf(y);
        var maxWidthWpf = MmToWpf(maxWidth);
        var maxHeightWpf = MmToWpf(maxHeight);

        // Push a clip so text outside the element bounds is hidden.
        _dc.PushClip(new RectangleGeometry(new Rect(xWpf, yWpf, maxWidthWpf, maxHeightWpf)));

        var allTokens = new List<(FormattedText Ft, bool ForceWrap)>();
        foreach (var (text, family, size, weight, style, color, underline) in runs)
        {
            if (string.IsNullOrEmpty(text))
                continue;

            // Normalize \r\n and lone \r to \n.
            var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            var paragraphs = normalized.Split('\n');
            for (var pi = 0; pi < paragraphs.Length; pi++)
            {
                var tokensBeforeParagraph = allTokens.Count;
                var paragraph = paragraphs[pi];

                // Break the paragraph into tokens: each token is a maximal
                // run of non-space characters followed by any trailing spaces.
                var i = 0;
                while (i < paragraph.Length)
                {
                    // Scan the word chunk (non-whitespace)
                    var wordStart = i;
                    while (i < paragraph.Length && paragraph[i] != ' ')
                        i++;

                    // Scan trailing spaces attached to this token
                    while (i < paragraph.Length && paragraph[i] == ' ')
                        i++;

                    var tokenText = paragraph.Substring(wordStart, i - wordStart);
                    if (tokenText.Length == 0)
                        continue;

                    // Build a single FormattedText for this token using the run's font/color/weight/style.
                    var ft = BuildRichRunFormattedText(tokenText, (run_Text: tokenText,
                        run_FontFamily: family, run_FontSize: size,
                        run_Weight: weight, run_Style: style,
                        run_Color: color, run_Underline: underline));

                    allTokens.Add((ft, false));
                }

                // Only an explicit newline (not the end of the run) forces a wrap.
                if (pi < paragraphs.Length - 1)
                {
                    // If the paragraph has no tokens (empty paragraph), still
                    // add a space-sized token so it occupies vertical space.
                    if (allTokens.Count == tokensBeforeParagraph)
                    {
                        var ft = BuildRichRunFormattedText(" ", (run_Text: " ",
                            run_FontFamily: family, run_FontSize: size,
                            run_Weight: weight, run_Style: style,
                            run_Color: color, run_Underline: underline));
                        allTokens.Add((ft, true));
                    }
                    else
                    {
                        // Mark last token of this paragraph to force a wrap
                        var last = allTokens[allTokens.Count - 1];
                        allTokens[allTokens.Count - 1] = (last.Ft, true);
                    }
                }
            }
        }

        // Draw lines word by word, wrapping at maxWidthWpf
        var currentY = yWpf;
        var idx = 0;
        while (idx < allTokens.Count)
        {
            var lineWidth = 0.0;
            var lineStart = idx;
            var lineEnd = idx;

            // Accumulate words until line exceeds maxWidth
            while (lineEnd < allTokens.Count)
            {
                var (ft, forceWrap) = allTokens[lineEnd];
                var tokenWidth = ft.WidthIncludingTrailingWhitespace;

                // Always draw first token (we're at line start)
                if (lineEnd == lineStart)
                {
                    lineWidth += tokenWidth;
                    lineEnd++;
                    // Force-wrap at paragraph boundary (explicit newline)
                    if (forceWrap) break;
                    // An oversized first word overflows the line
                    continue;
                }

                if (lineWidth + tokenWidth > maxWidthWpf)
                    break; // wrap before this word

                lineWidth += tokenWidth;
                lineEnd++;
                // Forced line break at paragraph boundary (explicit newline)
                if (forceWrap) break;
            }

            // Compute line height: max(Baseline) + max(Height - Baseline)
            var baseline = 0.0;
            var descent = 0.0;
            for (var ti = lineStart; ti < lineEnd; ti++)
            {
                var ft = allTokens[ti].Ft;
                var rb = ft.Baseline;
                var rd = ft.Height - ft.Baseline;
                if (rb > baseline) baseline = rb;
                if (rd > descent) descent = rd;
            }
            var lineHeight = baseline + descent;

            // Don't draw beyond element bottom
            if (currentY + lineHeight > yWpf + maxHeightWpf)
                break;

            // The y parameter of DrawText is the top of the line box.
            // Baseline is measured from the top, so the run's baseline y = currentY + baseline.
            var runY = currentY + baseline;

            // Draw each token at its x position (align baselines)
            var lineX = xWpf;
            for (var ti = lineStart; ti < lineEnd; ti++)
            {
                var (ft, _) = allTokens[ti];
                // run.Baseline = offset from top of ascender to baseline
                var runBaseline = ft.Baseline;
                var drawY = runY - runBaseline;

                _dc.DrawText(ft, new Point(lineX, drawY));
                lineX += ft.WidthIncludingTrailingWhitespace;
            }

            currentY += lineHeight;
            idx = lineEnd;
        }

        _dc.Pop(); // PopClip
    }

    /// <summary>
    /// Creates a <see cref="FormattedText"/> for a single rich-text run
    /// using the run's own font/color/weight/style.
    /// </summary>
    private FormattedText BuildRichRunFormattedText(
        string text,
        (string run_Text, string run_FontFamily, double run_FontSize,
         string run_Weight, string run_Style,
         string run_Color, bool run_Underline) run)
    {
        var typeface = new Typeface(
            new FontFamily(run.run_FontFamily),
            ParseFontStyle(run.run_Style),
            ParseFontWeight(run.run_Weight),
            FontStretches.Normal);

        var fontSizeWpf = run.run_FontSize * (96.0 / 72.0);

        var ft = new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSizeWpf,
            new SolidColorBrush(ParseColor(run.run_Color)),
            DPI / 96.0);

        if (run.run_Underline)
            ft.SetTextDecorations(TextDecorations.Underline);

        return ft;
    }

    /// <inheritdoc />
    public void DrawImage(byte[] imageData, double x, double y, double width, double height, string? stretch)
    {
        ArgumentNullException.ThrowIfNull(imageData);

        // Decode the image bytes into a frozen WPF ImageSource.
        BitmapImage bitmapImage;
        using (var stream = new MemoryStream(imageData))
        {
            bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();
            bitmapImage.Freeze();
        }

        var xWpf = MmToWpf(x);
        var yWpf = MmToWpf(y);
        var widthWpf = MmToWpf(width);
        var heightWpf = MmToWpf(height);

        var srcW = bitmapImage.PixelWidth;
        var srcH = bitmapImage.PixelHeight;

        var drawRect = stretch?.ToUpperInvariant() switch
        {
            "NONE" => new Rect(xWpf, yWpf, srcW, srcH),
            "UNIFORM" => ComputeUniformRect(xWpf, yWpf, widthWpf, heightWpf, srcW, srcH),
            "UNIFORMTOFILL" => ComputeUniformToFillRect(xWpf, yWpf, widthWpf, heightWpf, srcW, srcH),
            _ => new Rect(xWpf, yWpf, widthWpf, heightWpf)
        };

        var needsClip = string.Equals(stretch, "UniformToFill", StringComparison.OrdinalIgnoreCase);
        if (needsClip)
            _dc.PushClip(new RectangleGeometry(new Rect(xWpf, yWpf, widthWpf, heightWpf)));

        _dc.DrawImage(bitmapImage, drawRect);

        if (needsClip)
            _dc.Pop(); // balance the clip push
    }

    private static Rect ComputeUniformRect(double destX, double destY, double destW, double destH,
        double srcW, double srcH)
    {
        var scale = Math.Min(destW / srcW, destH / srcH);
        var imgW = srcW * scale;
        var imgH = srcH * scale;
        return new Rect(
            destX + (destW - imgW) / 2,
            destY + (destH - imgH) / 2,
            imgW, imgH);
    }

    private static Rect ComputeUniformToFillRect(double destX, double destY, double destW, double destH,
        double srcW, double srcH)
    {
        var scale = Math.Max(destW / srcW, destH / srcH);
        var imgW = srcW * scale;
        var imgH = srcH * scale;
        // Centred; the portion outside the dest boundary is clipped
        return new Rect(
            destX + (destW - imgW) / 2,
            destY + (destH - imgH) / 2,
            imgW, imgH);
    }

    #endregion

    #region State Management

    /// <inheritdoc />
    public void SaveState()
    {
        _saveDepths.Push(_pushDepth);
    }

    /// <inheritdoc />
    public void RestoreState()
    {
        if (_saveDepths.Count == 0)
            return; // unmatched RestoreState — silently ignore

        var savedDepth = _saveDepths.Pop();

        // Pop (and balance) all push operations that occurred since the last SaveState().
        while (_pushDepth > savedDepth)
        {
            _dc.Pop();
            _pushDepth--;
        }
    }

    /// <inheritdoc />
    public void Translate(double dx, double dy)
    {
        _dc.PushTransform(new TranslateTransform(MmToWpf(dx), MmToWpf(dy)));
        _pushDepth++;
    }

    /// <inheritdoc />
    public void Rotate(double degrees, double centerX, double centerY)
    {
        _dc.PushTransform(new RotateTransform(degrees, MmToWpf(centerX), MmToWpf(centerY)));
        _pushDepth++;
    }

    #endregion
}
