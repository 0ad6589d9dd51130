/*
 * Draws one shape element on a render target. Hidden elements are skipped. A rotated element is
 * turned about its box centre inside a saved state. The shape type then picks an ellipse, a
 * corner-to-corner line, or a rectangle. The placeholders argument is not read.
 */
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Rendering;

public sealed class ShapeElementRenderer : IElementRenderer<ShapeElement>
{
    public void Render(ShapeElement element, IRenderTarget target,
        IReadOnlyDictionary<string, string> placeholders)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(target);

        if (!element.IsVisible) return;

        // Save and Restore run under the same condition, so the target's state stays balanced, and
        // unrotated shapes skip both.
        if (element.Rotation != 0)
        {
            target.SaveState();
            // The pivot is the box centre; for example, X 10 and Width 20 give 20.
            target.Rotate(element.Rotation, element.X + element.Width / 2, element.Y + element.Height / 2);
        }

        switch (element.ShapeType)
        {
            case ShapeType.Ellipse:
                target.DrawEllipse(element.X, element.Y, element.Width, element.Height,
                    element.FillColor, element.StrokeColor, element.StrokeThickness);
                break;
            // A line is drawn with the stroke colour only, so any fill colour is ignored.
            case ShapeType.Line:
                // A line runs corner to corner of its box; a horizontal line has a height of 0.
                target.DrawLine(element.X, element.Y, element.X + element.Width, element.Y + element.Height,
                    element.StrokeColor, element.StrokeThickness);
                break;
            // Every shape type without its own case, rounded or not, is drawn as a plain
            // rectangle.
            default:
                target.DrawRectangle(element.X, element.Y, element.Width, element.Height,
                    element.FillColor, element.StrokeColor, element.StrokeThickness);
                break;
        }

        if (element.Rotation != 0)
        {
            target.RestoreState();
        }
    }
}
