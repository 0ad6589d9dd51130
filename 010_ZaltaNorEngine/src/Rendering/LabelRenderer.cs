using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Rendering;

/// <summary>
/// Draws a whole label: every visible element that is not excluded from print, lowest
/// <see cref="ElementBase.ZIndex"/> first (list order among equals), each through the
/// <see cref="IElementRenderer{T}"/> registered for its type, then the border and the trial
/// watermark when asked.
/// </summary>
public sealed class LabelRenderer : ILabelRenderer
{
    internal const string WatermarkText = "ZaltaNor TRIAL";

    private static readonly IReadOnlyDictionary<string, string> NoValues = new Dictionary<string, string>();

    private readonly IServiceProvider _services;

    public LabelRenderer(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
    }

    public void RenderLabel(LabelDocument document, IRenderTarget target,
        IReadOnlyDictionary<string, string>? placeholders,
        bool addWatermark = false, bool applyPrintRotation = false)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(target);
        var values = placeholders ?? NoValues;
        var metadata = document.Metadata;

        // Pop only when Push saved a state, so the target's save stack stays balanced.
        var rotated = applyPrintRotation && PrintOrientation.Push(target, metadata.PrintRotation, metadata.Width, metadata.Height);

        foreach (var element in document.Elements.Where(e => e.IsVisible && !e.ExcludeFromPrint).OrderBy(e => e.ZIndex))
        {
            switch (element)
            {
                case TextElement text: Draw(text, target, values); break;
                case RichTextElement rich: Draw(rich, target, values); break;
                case BarcodeElement barcode: Draw(barcode, target, values); break;
                case ShapeElement shape: Draw(shape, target, values); break;
                case ImageElement image: Draw(image, target, values); break;
                // RFID elements are written by the printer, not drawn.
            }
        }

        if (metadata.PrintBorder && metadata.BorderThickness > 0)
        {
            // The border lies inside the label edge, as the designer shows it.
            var t = metadata.BorderThickness;
            target.DrawRectangle(t / 2, t / 2, metadata.Width - t, metadata.Height - t, null, "#000000", t);
        }

        if (addWatermark)
        {
            DrawWatermark(target, metadata.Width, metadata.Height);
        }

        if (rotated)
        {
            PrintOrientation.Pop(target);
        }
    }

    private void Draw<T>(T element, IRenderTarget target, IReadOnlyDictionary<string, string> values) where T : ElementBase
    {
        // An element type nobody registered a renderer for is left out.
        (_services.GetService(typeof(IElementRenderer<T>)) as IElementRenderer<T>)?.Render(element, target, values);
    }

    /// <summary>
    /// The trial text across the middle of the label, slanted along its diagonal, dark enough to
    /// survive a black-and-white printer.
    /// </summary>
    private static void DrawWatermark(IRenderTarget target, double width, double height)
    {
        if (width <= 0 || height <= 0) return;
        var angle = -Math.Atan2(height, width) * 180 / Math.PI;
        var length = Math.Sqrt(width * width + height * height);
        // Font size in points from a text height of a sixth of the shorter side.
        var fontSize = Math.Min(width, height) / 6 * 72 / 25.4;
        var boxHeight = Math.Min(width, height) / 3;

        target.SaveState();
        target.Rotate(angle, width / 2, height / 2);
        target.DrawText(WatermarkText, (width - length) / 2, (height - boxHeight) / 2, length, boxHeight,
            "Arial", fontSize, "Bold", "Normal", "#606060", "Center", "Center", false);
        target.RestoreState();
    }
}
