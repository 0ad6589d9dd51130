using ZaltaNor.Core.GS1;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Barcodes;
using ZaltaNor.Engine.Data;

namespace ZaltaNor.Engine.Rendering;

/// <summary>
/// Draws a barcode from its bars at the element's module width, starting at the element's corner.
/// One-dimensional codes fill the element's height, less a line of human-readable text below;
/// EAN and UPC codes get their long guard bars and digit groups (<see cref="GuardBarLayout"/>).
/// Content that cannot be encoded throws <see cref="BarcodeGenerationException"/>.
/// </summary>
public sealed class BarcodeElementRenderer : IElementRenderer<BarcodeElement>
{
    private const string Ink = "#000000";

    private readonly BarcodeGenerator _generator;

    public BarcodeElementRenderer(BarcodeGenerator generator)
    {
        ArgumentNullException.ThrowIfNull(generator);
        _generator = generator;
    }

    public void Render(BarcodeElement element, IRenderTarget target,
        IReadOnlyDictionary<string, string> placeholders)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(target);

        if (!element.IsVisible) return;

        var content = element.DataSource is { HasSegments: true } ds
            ? ContentSourceEvaluator.Evaluate(ds, placeholders)
            : PlaceholderHelper.Resolve(element.Content, placeholders);
        if (string.IsNullOrWhiteSpace(content)) return;

        var type = element.BarcodeType;
        var module = element.ModuleWidth > 0 ? element.ModuleWidth : 0.33;
        // The text line takes a third of the height at most, 3 mm at most.
        var textHeight = element.ShowHumanReadable ? Math.Min(3.0, element.Height / 3) : 0;
        var barHeight = Math.Max(module, element.Height - textHeight);

        // GS1-128 starts with FNC1 and marks each field end with FNC1, which the encoder writes as ñ.
        var encoded = element is Gs1BarcodeElement && type == BarcodeType.Code128
            ? "\u00f1" + content.Replace(Gs1Parser.Fnc1, '\u00f1')
            : content;
        var result = _generator.Generate(encoded, type, module, barHeight);
        // Two-dimensional symbols keep their own height and carry no text line.
        var showText = element.ShowHumanReadable && !result.Is2D;

        var guardDigits = showText && GuardBarLayout.Applies(type) ? GuardBarLayout.FullDigits(type, content) : null;

        if (element.Rotation != 0)
        {
            target.SaveState();
            target.Rotate(element.Rotation, element.X + element.Width / 2, element.Y + element.Height / 2);
        }

        foreach (var bar in result.Rectangles)
        {
            var height = bar.Height;
            if (guardDigits is not null && GuardBarLayout.IsGuardModule(type, (int)Math.Round(bar.X / module)))
            {
                height += textHeight * GuardBarLayout.GuardExtensionRatio;
            }
            target.DrawRectangle(element.X + bar.X, element.Y + bar.Y, bar.Width, height, Ink, null, 0);
        }

        if (showText)
        {
            var textY = element.Y + barHeight;
            var fontSize = textHeight * 0.8 * 72 / 25.4;
            if (guardDigits is not null)
            {
                foreach (var group in GuardBarLayout.Groups(type, guardDigits))
                {
                    target.DrawText(group.Text, element.X + group.FromModule * module, textY,
                        (group.ToModule - group.FromModule) * module, textHeight,
                        "Arial", fontSize, "Normal", "Normal", Ink, "Center", "Top", false);
                }
            }
            else
            {
                var text = element is Gs1BarcodeElement gs1
                    ? Gs1Parser.FormatHumanReadable(gs1.Fields.Select(f => (f.AI, f.Value)))
                    : content;
                target.DrawText(text, element.X, textY, result.TotalWidth, textHeight,
                    "Arial", fontSize, "Normal", "Normal", Ink, "Center", "Top", false);
            }
        }

        if (element.Rotation != 0)
        {
            target.RestoreState();
        }
    }
}
