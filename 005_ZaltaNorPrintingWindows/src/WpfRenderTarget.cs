using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZaltaNor.Core.Interfaces;

namespace ZaltaNor.Printing.Windows
{
    /// <summary>
    /// Converts mm → WPF device-independent pixels (DIP).
    /// WPF uses 96 DIP per logical inch: 1 mm = 96/25.4 = 3.7795275591 DIP.
    /// </summary>
    public sealed class WpfRenderTarget : IRenderTarget
    {
        private readonly DrawingContext _dc;
        /// <summary>
        /// Each entry is the value of _pushDepth at SaveState, so RestoreState pops back down to
        /// exactly that depth; nested saves restore in LIFO order.
        /// </summary>
        private readonly Stack<int> _saveDepths = new();
        /// <summary>
        /// Counts only pushes made by Translate, Rotate and ClipToEllipse. The clips pushed inside
        /// DrawText, DrawRichText and DrawImage are popped before those methods return and are
        /// never counted here.
        /// </summary>
        private int _pushDepth;

        /// <summary>
        /// WPF FormattedText DrawingContext layout uses device-independent pixels where 96 DIP
        /// equals one logical inch. Point-based font sizes (ISO pt, 1 pt = 1/72 in) map to emSize
        /// in DIP as size_pt × 96/72 = size_pt × 4/3.
        /// All text measurements (width, height, baseline, trailing whitespace) are in DIP.
        /// </summary>
        private const double DipsPerInch = 96.0;

        /// <summary>
        /// Large enough that an unwrapped line never reaches MaxTextWidth, so each hard line is
        /// measured as a single row.
        /// </summary>
        private const double NoWrapLayoutWidth = 1e6;

        public WpfRenderTarget(DrawingContext dc, double dpi, bool binaryRaster = false)
        {
            ArgumentNullException.ThrowIfNull(dc);
            if (dpi <= 0) throw new ArgumentOutOfRangeException(nameof(dpi), "DPI must be positive.");
            _dc = dc;
            DPI = dpi;
            IsBinaryRaster = binaryRaster;
        }

        public double DPI { get; }
        public bool IsBinaryRaster { get; }

        // 1 mm = 96 DIP / 25.4 mm/inch = 3.77952755905511811 DIP
        private static double MmToWpf(double mm) => mm * DipsPerInch / 25.4;

        // ── Colour helpers ──────────────────────────────────────────────────────

        private static System.Windows.Media.Color ParseColor(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return Colors.Transparent;
            // Accept "RGB", "RRGGBB", and "AARRGGBB"
            var h = hex.TrimStart('#');
            return h.Length switch
            {
                3 => System.Windows.Media.Color.FromRgb(
                    ParseHexByte(h[0], h[0]),
                    ParseHexByte(h[1], h[1]),
                    ParseHexByte(h[2], h[2])),
                6 => System.Windows.Media.Color.FromRgb(
                    ParseHexByte(h[0], h[1]),
                    ParseHexByte(h[2], h[3]),
                    ParseHexByte(h[4], h[5])),
                8 => System.Windows.Media.Color.FromArgb(
                    ParseHexByte(h[0], h[1]),
                    ParseHexByte(h[2], h[3]),
                    ParseHexByte(h[4], h[5]),
                    ParseHexByte(h[6], h[7])),
                _ => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!
            };
        }

        private static byte ParseHexByte(char hi, char lo)
            => Convert.ToByte($"{hi}{lo}", 16);

        private static SolidColorBrush? MakeBrush(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            var b = new SolidColorBrush(ParseColor(hex));
            b.Freeze();
            return b;
        }

        private static Pen? MakePen(string? hex, double thicknessMm)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            var pen = new Pen(new SolidColorBrush(ParseColor(hex)), MmToWpf(thicknessMm));
            pen.Freeze();
            return pen;
        }

        // ── FontWeight / FontStyle helpers ──────────────────────────────────────

        private static FontWeight ParseFontWeight(string? weight) => weight?.ToUpperInvariant() switch
        {
            "BOLD" => FontWeights.Bold,
            "SEMIBOLD" => FontWeights.SemiBold,
            "LIGHT" => FontWeights.Light,
            "THIN" => FontWeights.Thin,
            "EXTRABOLD" => FontWeights.ExtraBold,
            "BLACK" => FontWeights.Black,
            _ => FontWeights.Normal
        };

        private static FontStyle ParseFontStyle(string? style) => style?.ToUpperInvariant() switch
        {
            "ITALIC" => FontStyles.Italic,
            "OBLIQUE" => FontStyles.Oblique,
            _ => FontStyles.Normal
        };

        private static TextAlignment ParseHAlign(string? hAlign) => hAlign?.ToUpperInvariant() switch
        {
            "CENTER" => TextAlignment.Center,
            "RIGHT" => TextAlignment.Right,
            _ => TextAlignment.Left
        };

        // ── Text helpers ────────────────────────────────────────────────────────

        private FormattedText MakeFormattedText(
            string text,
            string fontFamily,
            double fontSizePt,
            string? fontWeight,
            string? fontStyle,
            string? color,
            TextAlignment alignment,
            double maxWidthWpf)
        {
            var typeface = new Typeface(
                new FontFamily(fontFamily),
                ParseFontStyle(fontStyle),
                ParseFontWeight(fontWeight),
                FontStretches.Normal);

            // Template font sizes are in ISO-style points (1 pt = 1/72 in), not DIP at 96/inch.
            // WPF FontSize (emSize) is authored in device-independent pixels; at 96 DIP per inch,
            // convert printer points to emSize: pt × (96/72) = pt × 4/3.
            var emSize = fontSizePt * (DipsPerInch / 72.0);

            return new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                emSize,
                new SolidColorBrush(ParseColor(color)),
                null,
                TextFormattingMode.Ideal,
                DPI / DipsPerInch)
            {
                MaxTextWidth = maxWidthWpf,
                TextAlignment = alignment
            };
        }

        // ── IRenderTarget implementation ────────────────────────────────────────

        public void DrawRectangle(double x, double y, double width, double height,
            string? fillColor, string? strokeColor, double strokeThickness)
        {
            var rect = new Rect(
                MmToWpf(x), MmToWpf(y),
                MmToWpf(width), MmToWpf(height));

            _dc.DrawRectangle(MakeBrush(fillColor), MakePen(strokeColor, strokeThickness), rect);
        }

        public void DrawRoundedRectangle(double x, double y, double width, double height,
            double cornerRadius, string? fillColor, string? strokeColor, double strokeThickness)
        {
            var maxRadius = Math.Max(0, Math.Min(width, height) / 2.0);
            var radiusX = MmToWpf(Math.Max(0, Math.Min(cornerRadius, maxRadius)));
            var radiusY = radiusX;
            var rect = new Rect(MmToWpf(x), MmToWpf(y), MmToWpf(width), MmToWpf(height));
            _dc.DrawRoundedRectangle(MakeBrush(fillColor), MakePen(strokeColor, strokeThickness), rect, radiusX, radiusY);
        }

        public void DrawEllipse(double x, double y, double width, double height,
            string? fillColor, string? strokeColor, double strokeThickness)
        {
            var cx = MmToWpf(x + width / 2.0);
            var cy = MmToWpf(y + height / 2.0);
            var rx = MmToWpf(width / 2.0);
            var ry = MmToWpf(height / 2.0);

            _dc.DrawEllipse(MakeBrush(fillColor), MakePen(strokeColor, strokeThickness),
                new System.Windows.Point(cx, cy), rx, ry);
        }

        public void DrawLine(double x1, double y1, double x2, double y2,
            string? strokeColor, double strokeThickness)
        {
            var pen = MakePen(strokeColor, strokeThickness)
                   ?? new Pen(Brushes.Black, MmToWpf(strokeThickness));

            _dc.DrawLine(pen,
                new System.Windows.Point(MmToWpf(x1), MmToWpf(y1)),
                new System.Windows.Point(MmToWpf(x2), MmToWpf(y2)));
        }

        public void DrawText(string text, double x, double y, double maxWidth, double maxHeight,
            string fontFamily, double fontSize, string? fontWeight, string? fontStyle,
            string? color, string? hAlign, string? vAlign, bool wrapText)
        {
            if (string.IsNullOrEmpty(text)) return;

            double xWpf = MmToWpf(x), yWpf = MmToWpf(y);
            double maxWWpf = MmToWpf(maxWidth), maxHWpf = MmToWpf(maxHeight);
            var textAlignment = ParseHAlign(hAlign);

            // The clip keeps text that overflows the box from painting outside it. It is pushed
            // and popped within this call and is not counted in _pushDepth.
            _dc.PushClip(new RectangleGeometry(new Rect(xWpf, yWpf, maxWWpf, maxHWpf)));
            if (wrapText)
            {
                var ft = MakeFormattedText(text, fontFamily, fontSize, fontWeight, fontStyle, color, textAlignment, maxWWpf);
                // With MaxTextHeight set, lines beyond the box height are trimmed by
                // FormattedText, so ft.Height never exceeds maxHWpf in the offset below.
                ft.MaxTextHeight = maxHWpf;

                double offsetY = vAlign?.ToUpperInvariant() switch
                {
                    "CENTER" => (maxHWpf - ft.Height) / 2,
                    "BOTTOM" => maxHWpf - ft.Height,
                    _ => 0
                };

                // Clamping to zero keeps overflowing text top-aligned rather than shifted above
                // the box, so the first line stays visible.
                _dc.DrawText(ft, new System.Windows.Point(xWpf, yWpf + Math.Max(0, offsetY)));
            }
            else
            {
                // Hard newlines are laid out line by line: each line is measured separately at layout
                // width 1e6 and then positioned horizontally according to the alignment.
                var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                var pieces = new FormattedText[lines.Length];
                double totalH = 0;
                for (int i = 0; i < lines.Length; i++)
                {
                    // An empty line is measured as a single space so it still adds one line height
                    // and blank lines keep their spacing. It is skipped when drawing.
                    pieces[i] = MakeFormattedText(
                        lines[i].Length == 0 ? " " : lines[i],
                        fontFamily,
                        fontSize,
                        fontWeight,
                        fontStyle,
                        color,
                        TextAlignment.Left,
                        NoWrapLayoutWidth);
                    totalH += pieces[i].Height;
                }

                double offsetY = vAlign?.ToUpperInvariant() switch
                {
                    "CENTER" => (maxHWpf - totalH) / 2,
                    "BOTTOM" => maxHWpf - totalH,
                    _ => 0
                };

                double lineY = yWpf + Math.Max(0, offsetY);
                for (int i = 0; i < lines.Length; i++)
                {
                    var ft = pieces[i];
                    if (lines[i].Length > 0)
                    {
                        // Alignment is applied by hand because each piece is laid out at the huge
                        // no-wrap width, where FormattedText's own alignment would push text far
                        // off the box. Example: box 100 DIP, line 40 DIP, Center gives ox = 30.
                        double ox = textAlignment switch
                        {
                            TextAlignment.Center => (maxWWpf - ft.Width) / 2,
                            TextAlignment.Right => maxWWpf - ft.Width,
                            _ => 0
                        };
                        // A line wider than the box gets a negative ox; clamping to zero keeps its
                        // start visible, and the clip cuts off the tail.
                        _dc.DrawText(ft, new System.Windows.Point(xWpf + Math.Max(0, ox), lineY));
                    }

                    lineY += ft.Height;
                }
            }
            _dc.Pop();
        }

        public void DrawRichText(
            IEnumerable<(string Text, string FontFamily, double FontSize, string? FontWeight, string? FontStyle, string? Color, bool Underline)> runs,
            double x, double y, double maxWidth, double maxHeight)
        {
            double xWpf = MmToWpf(x), yWpf = MmToWpf(y);
            double maxWWpf = MmToWpf(maxWidth), maxHWpf = MmToWpf(maxHeight);

            _dc.PushClip(new RectangleGeometry(new Rect(xWpf, yWpf, maxWWpf, maxHWpf)));

            var spans = new List<(FormattedText Ft, bool ForceBreak)>();
            foreach (var run in runs)
            {
                if (string.IsNullOrEmpty(run.Text)) continue;
                var lines = run.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                for (int li = 0; li < lines.Length; li++)
                {
                    // Records where this source line's spans begin, so a hard newline on a line
                    // with no words can be detected below.
                    int spanFirstForLine = spans.Count;
                    string line = lines[li];
                    int j = 0;
                    while (j < line.Length)
                    {
                        // Each segment is a word plus its trailing spaces. For "ab  cd" this
                        // yields "ab  " and "cd", and the spaces become part of the segment's
                        // advance width.
                        int w0 = j;
                        while (j < line.Length && line[j] != ' ') j++;
                        while (j < line.Length && line[j] == ' ') j++;
                        string segment = line.Substring(w0, j - w0);
                        // This check does not fire after the scan above, because j always advances
                        // past w0 while j < line.Length.
                        if (segment.Length == 0) continue;
                        var ft = BuildRichRunFormattedText(segment, run);
                        spans.Add((ft, false));
                    }

                    // Every line of a run except the last ends in a hard break. The last line
                    // flows into the next run with no break, so mixed-style text can continue on
                    // the same row.
                    if (li < lines.Length - 1)
                    {
                        // An empty line has no segment to carry the break flag, so a single-space
                        // span is added to hold the empty row's height.
                        if (spans.Count == spanFirstForLine)
                        {
                            var ft = BuildRichRunFormattedText(" ", run);
                            spans.Add((ft, true));
                        }
                        else
                        {
                            // Marks the line's last span to force a break after it in layout,
                            // instead of adding an extra span.
                            var last = spans[^1];
                            spans[^1] = (last.Ft, true);
                        }
                    }
                }
            }

            double blockY = yWpf;
            int i0 = 0;
            while (i0 < spans.Count)
            {
                double acc = 0;
                int lineStart = i0, endExclusive = i0;

                while (endExclusive < spans.Count)
                {
                    var (fmt, forceBreak) = spans[endExclusive];
                    double w = fmt.WidthIncludingTrailingWhitespace;
                    // The first span on a row is always placed even if wider than the box;
                    // otherwise an oversized word would never be placed and layout would loop
                    // forever.
                    if (endExclusive == lineStart)
                    {
                        acc += w;
                        endExclusive++;
                        if (forceBreak) break;
                        continue;
                    }

                    // Trailing spaces count toward the fit test, because the pen advances by
                    // WidthIncludingTrailingWhitespace below.
                    if (acc + w > maxWWpf) break;
                    acc += w;
                    endExclusive++;
                    if (forceBreak) break;
                }

                // Row height is the tallest ascent plus the deepest descent. This lets runs of
                // different font sizes share one baseline without overlapping the next row.
                double maxAscent = 0, maxDescent = 0;
                for (int k = lineStart; k < endExclusive; k++)
                {
                    var ft = spans[k].Ft;
                    double ascent = ft.Baseline;
                    double descent = ft.Height - ft.Baseline;
                    if (ascent > maxAscent) maxAscent = ascent;
                    if (descent > maxDescent) maxDescent = descent;
                }

                double rowHeight = maxAscent + maxDescent;
                // Layout stops at the first row that would not fit fully in the box. Later text is
                // dropped rather than partly drawn, and the clip still guards against any
                // overhang.
                if (blockY + rowHeight > yWpf + maxHWpf) break;

                double baselineY = blockY + maxAscent;
                double penX = xWpf;
                for (int k = lineStart; k < endExclusive; k++)
                {
                    var ft = spans[k].Ft;
                    // Each span is lifted so its own baseline lands on the row's shared baseline.
                    double dy = baselineY - ft.Baseline;
                    _dc.DrawText(ft, new System.Windows.Point(penX, dy));
                    penX += ft.WidthIncludingTrailingWhitespace;
                }

                blockY += rowHeight;
                i0 = endExclusive;
            }

            _dc.Pop();
        }

        private FormattedText BuildRichRunFormattedText(
            string text,
            (string Text, string FontFamily, double FontSize, string? FontWeight, string? FontStyle, string? Color, bool Underline) run)
        {
            var typeface = new Typeface(
                new FontFamily(run.FontFamily),
                ParseFontStyle(run.FontStyle),
                ParseFontWeight(run.FontWeight),
                FontStretches.Normal);

            // Same pt-to-DIP conversion as MakeFormattedText, so that plain and rich text of equal
            // size match. Example: 12 pt gives 16 DIP.
            var emSize = run.FontSize * (DipsPerInch / 72.0);
            var ft = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                emSize,
                new SolidColorBrush(ParseColor(run.Color)),
                DPI / DipsPerInch);

            if (run.Underline)
                ft.SetTextDecorations(TextDecorations.Underline);

            return ft;
        }

        public void DrawImage(byte[] imageData, double x, double y, double width, double height, string? stretch)
        {
            ArgumentNullException.ThrowIfNull(imageData);

            BitmapImage bitmap;
            using (var ms = new MemoryStream(imageData))
            {
                bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the image at EndInit, so the stream can be disposed when the
                // using block ends. Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                bitmap.Freeze();
            }

            double xWpf = MmToWpf(x), yWpf = MmToWpf(y);
            double wWpf = MmToWpf(width), hWpf = MmToWpf(height);
            double srcW = bitmap.PixelWidth, srcH = bitmap.PixelHeight;

            // Names are compared case-insensitively, and any other value, including null, falls
            // back to Fill. "None" places the bitmap at its pixel size, taken as DIP, ignoring the
            // box size.
            Rect destRect = stretch?.ToUpperInvariant() switch
            {
                "NONE" => new Rect(xWpf, yWpf, srcW, srcH),
                "UNIFORM" => ComputeUniformRect(xWpf, yWpf, wWpf, hWpf, srcW, srcH),
                "UNIFORMTOFILL" => ComputeUniformToFillRect(xWpf, yWpf, wWpf, hWpf, srcW, srcH),
                _ => new Rect(xWpf, yWpf, wWpf, hWpf) // Fill (default)
            };

            // Only UniformToFill draws past the box, so only it needs a clip. Uniform stays inside
            // the box, and Fill matches it exactly.
            var clip = string.Equals(stretch, "UniformToFill", StringComparison.OrdinalIgnoreCase);
            if (clip)
            {
                _dc.PushClip(new RectangleGeometry(new Rect(xWpf, yWpf, wWpf, hWpf)));
            }
            _dc.DrawImage(bitmap, destRect);
            if (clip)
            {
                _dc.Pop();
            }
        }

        public void DrawDeviceImage(byte[] imageData, double x, double y, double width, double height)
        {
            ArgumentNullException.ThrowIfNull(imageData);

            BitmapImage bitmap;
            using (var ms = new MemoryStream(imageData))
            {
                bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                bitmap.Freeze();
            }

            // Drawing through a DrawingGroup allows the scaling mode to be set on this image
            // alone, which a bare DrawingContext.DrawImage does not offer.
            var group = new DrawingGroup();
            // NearestNeighbor prevents bilinear resampling from generating gray/anti-aliased pixels.
            RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.NearestNeighbor);
            using (var dc = group.Open())
            {
                dc.DrawImage(bitmap, new Rect(MmToWpf(x), MmToWpf(y), MmToWpf(width), MmToWpf(height)));
            }
            // The group is frozen after its DrawingContext is closed by the using block.
            group.Freeze();
            _dc.DrawDrawing(group);
        }

        /// <summary>
        /// Computes a destination rect that scales <paramref name="srcW"/>×<paramref name="srcH"/>
        /// uniformly to fit inside the given dest box, centered (letterboxed/pillarboxed).
        /// </summary>
        private static Rect ComputeUniformRect(double destX, double destY, double destW, double destH,
            double srcW, double srcH)
        {
            // The smaller ratio makes the whole image fit. Example: a 200×100 source in a 100×100
            // box gives scale 0.5, a 100×50 image and a top offset of 25.
            double scale = Math.Min(destW / srcW, destH / srcH);
            double w = srcW * scale, h = srcH * scale;
            return new Rect(destX + (destW - w) / 2, destY + (destH - h) / 2, w, h);
        }

        /// <summary>
        /// Computes a destination rect that scales <paramref name="srcW"/>×<paramref name="srcH"/>
        /// uniformly to completely fill the given dest box, centered.
        /// </summary>
        private static Rect ComputeUniformToFillRect(double destX, double destY, double destW, double destH,
            double srcW, double srcH)
        {
            // The larger ratio makes the image cover the box. Example: a 200×100 source in a
            // 100×100 box gives scale 1, a 200×100 image and a left offset of -50, which the
            // caller clips.
            double scale = Math.Max(destW / srcW, destH / srcH);
            double w = srcW * scale, h = srcH * scale;
            return new Rect(destX + (destW - w) / 2, destY + (destH - h) / 2, w, h);
        }

        public void SaveState()
        {
            // Only the depth is saved; the transforms and clips themselves stay on the
            // DrawingContext until RestoreState pops them.
            _saveDepths.Push(_pushDepth);
        }

        public void RestoreState()
        {
            // An unmatched RestoreState does nothing instead of throwing.
            if (_saveDepths.Count == 0) return;
            int target = _saveDepths.Pop();
            while (_pushDepth > target)
            {
                _dc.Pop();
                _pushDepth--;
            }
        }

        public void Translate(double dx, double dy)
        {
            // Offsets are in millimetres and converted to DIP, in the same space as all drawing
            // coordinates.
            _dc.PushTransform(new TranslateTransform(MmToWpf(dx), MmToWpf(dy)));
            _pushDepth++;
        }

        public void Rotate(double degrees, double centerX, double centerY)
        {
            // The rotation centre is in millimetres, and degrees are passed through to
            // RotateTransform unchanged.
            _dc.PushTransform(new RotateTransform(degrees, MmToWpf(centerX), MmToWpf(centerY)));
            _pushDepth++;
        }

        public void ClipToEllipse(double x, double y, double width, double height)
        {
            double wWpf = MmToWpf(width), hWpf = MmToWpf(height);
            double cx = MmToWpf(x) + wWpf / 2, cy = MmToWpf(y) + hWpf / 2;
            _dc.PushClip(new EllipseGeometry(new System.Windows.Point(cx, cy), wWpf / 2, hWpf / 2));
            _pushDepth++;
        }
    }
}
