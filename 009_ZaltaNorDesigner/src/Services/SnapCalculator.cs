/*
 * Computes where a dragged or resized label object lands, in millimetres, from the label size and
 * the boxes of other objects. Snap and SnapResize both build target lists from the label's edges
 * and centre plus each other box's edges and centre, but only when object snapping is on. A target
 * within about 1 mm wins; otherwise the position is rounded to the grid when grid snapping is on.
 * Snap then passes its result through Confine, and every target match adds a guide line to the
 * result.
 */
namespace ZaltaNor.Designer.Services;

/// Czysta algebra przyciągania obiektu do etykiety (bez WPF).
/// Honoruje tryb siatki i tryb przyciągania do obiektów niezależnie; przyciąganie do będącego
/// kandydatem (nie pobliskiego). Poza etykietę można odjechać o 50 mm, przy przyciąganiu — nie.
public static class SnapCalculator
{
    public const double SnapThresholdMm = 1.0;
    public const double OffLabelMarginMm = 50.0;

    /// <summary>
    /// Gives another object's position and size in label millimetres. Its near edges, far edges and
    /// midpoints become snap targets.
    /// </summary>
    public readonly record struct Box(double X, double Y, double Width, double Height);

    /// <summary>
    /// IsHorizontal is false for a guide found on the X axis, which is a vertical line at PosMm,
    /// and true for one found on the Y axis.
    /// </summary>
    public readonly record struct Guide(double PosMm, bool IsHorizontal);

    public sealed record Result(double X, double Y, IReadOnlyList<Guide> Guides);

    public static Result Snap(
        double desiredX,
        double desiredY,
        double width,
        double height,
        double labelWidth,
        double labelHeight,
        IReadOnlyList<Box> others,
        bool snapToGrid,
        bool snapToObjects,
        double gridMm)
    {
        var x = desiredX;
        var y = desiredY;
        var guides = new List<Guide>();

        if (snapToGrid || snapToObjects)
        {
            // Grid steps below 0.5 mm, including zero or negative input, are raised to 0.5, which
            // also keeps the rounding below from dividing by zero.
            var step = Math.Max(0.5, gridMm);
            var xTargets = new List<double>();
            var yTargets = new List<double>();

            if (snapToObjects)
            {
                xTargets.AddRange([0, labelWidth / 2, labelWidth]);
                yTargets.AddRange([0, labelHeight / 2, labelHeight]);
                foreach (var b in others)
                {
                    xTargets.Add(b.X);
                    xTargets.Add(b.X + (b.Width / 2));
                    xTargets.Add(b.X + b.Width);
                    yTargets.Add(b.Y);
                    yTargets.Add(b.Y + (b.Height / 2));
                    yTargets.Add(b.Y + b.Height);
                }
            }

            // do obiektów: najbliższy target w promieniu (krawędź / środek przeciągniętego).
            if (TrySnapAxis(desiredX, width, xTargets, out var sx, out var gx))
            {
                x = sx;
                guides.Add(new Guide(gx, false));
            }
            else if (snapToGrid)
            {
                // Math.Round rounds halves to even. With a 2 mm step, 7.3 becomes round(3.65) = 4,
                // giving 8, while 5.0 becomes round(2.5) = 2, giving 4. When only grid snapping is
                // on, the target lists are empty, so TrySnapAxis fails and this branch always
                // runs.
                x = Math.Round(desiredX / step) * step;
            }

            if (TrySnapAxis(desiredY, height, yTargets, out var sy, out var gy))
            {
                y = sy;
                guides.Add(new Guide(gy, true));
            }
            else if (snapToGrid)
            {
                y = Math.Round(desiredY / step) * step;
            }
        }

        (x, y) = Confine(x, y, width, height, labelWidth, labelHeight, snapEnabled: snapToGrid || snapToObjects);

        return new Result(x, y, guides);
    }

    /// Przyciąganie przy zmianie rozmiaru: poruszane krawędzie (left/top/right/
    /// bottom) przyciągane do krawędzi/środków etykiety i innych obiektów, krok jak przy
    /// przesuwaniu. Minimum 1 mm — krawędź nie cofa się za przeciwległą. Gdy oba
    /// przyciągania wyłączone, prostokąt zostaje bez zmian.
    public static ResizeResult SnapResize(
        double x,
        double y,
        double width,
        double height,
        bool moveLeft,
        bool moveTop,
        bool moveRight,
        bool moveBottom,
        double labelWidth,
        double labelHeight,
        IReadOnlyList<Box> others,
        bool snapToGrid,
        bool snapToObjects,
        double gridMm,
        double minSizeMm = 1.0)
    {
        var guides = new List<Guide>();
        // With both modes off, the rectangle comes back unchanged, even when its size is below
        // minSizeMm.
        if (!snapToGrid && !snapToObjects)
        {
            return new ResizeResult(x, y, width, height, guides);
        }

        var step = Math.Max(0.5, gridMm);
        var xTargets = new List<double>();
        var yTargets = new List<double>();
        if (snapToObjects)
        {
            xTargets.AddRange([0, labelWidth / 2, labelWidth]);
            yTargets.AddRange([0, labelHeight / 2, labelHeight]);
            foreach (var b in others)
            {
                xTargets.Add(b.X);
                xTargets.Add(b.X + (b.Width / 2));
                xTargets.Add(b.X + b.Width);
                yTargets.Add(b.Y);
                yTargets.Add(b.Y + (b.Height / 2));
                yTargets.Add(b.Y + b.Height);
            }
        }

        var left = x;
        var top = y;
        var right = x + width;
        var bottom = y + height;

        if (moveLeft)
        {
            // Each moved edge is matched on its own position only, with no centre offsets. Each
            // match appends its own guide, so a corner drag can give two guides.
            left = SnapEdge(left, xTargets, step, snapToGrid, guides, isHorizontal: false);
        }

        if (moveRight)
        {
            right = SnapEdge(right, xTargets, step, snapToGrid, guides, isHorizontal: false);
        }

        if (moveTop)
        {
            top = SnapEdge(top, yTargets, step, snapToGrid, guides, isHorizontal: true);
        }

        if (moveBottom)
        {
            bottom = SnapEdge(bottom, yTargets, step, snapToGrid, guides, isHorizontal: true);
        }

        // rozmiar minimalny 1 mm: poruszana krawędź nie przekracza przeciwległej (cofa się).
        if (right - left < minSizeMm)
        {
            if (moveLeft)
            {
                left = right - minSizeMm;
            }
            else
            {
                right = left + minSizeMm;
            }
        }

        if (bottom - top < minSizeMm)
        {
            if (moveTop)
            {
                top = bottom - minSizeMm;
            }
            else
            {
                bottom = top + minSizeMm;
            }
        }

        return new ResizeResult(left, top, right - left, bottom - top, guides);
    }

    /// Przyciąga krawędź/środek jednego boku: najbliższy target w progu 1 mm (wygrywa z
    /// siatką), inaczej krok siatki (gdy włączona).
    private static double SnapEdge(
        double pos,
        IReadOnlyList<double> targets,
        double step,
        bool snapToGrid,
        List<Guide> guides,
        bool isHorizontal)
    {
        var best = pos;
        // Starting bestDist at the threshold means a target must lie strictly closer than 1 mm to
        // count.
        var bestDist = SnapThresholdMm;
        var found = false;
        foreach (var target in targets)
        {
            var dist = Math.Abs(pos - target);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = target;
                found = true;
            }
        }

        if (found)
        {
            guides.Add(new Guide(best, isHorizontal));
            return best;
        }

        return snapToGrid ? Math.Round(pos / step) * step : pos;
    }

    public sealed record ResizeResult(double X, double Y, double Width, double Height, IReadOnlyList<Guide> Guides);

    /// Ogranicza obiekt do obszaru: przy przyciąganiu — ściśle w etykietę; inaczej z marginesem
    /// 50 mm poza (można odjechać obiektem).
    public static (double X, double Y) Confine(
        double x,
        double y,
        double width,
        double height,
        double labelWidth,
        double labelHeight,
        bool snapEnabled)
    {
        if (snapEnabled)
        {
            // Max is applied after Min, so an object larger than the label is pinned at 0. With a
            // label 50 wide and an object 60 wide, Min(x, -10) is followed by Max(0, …), which
            // gives 0.
            return (
                Math.Max(0, Math.Min(x, labelWidth - width)),
                Math.Max(0, Math.Min(y, labelHeight - height)));
        }

        // Without snapping, the object may move until it lies fully outside the label by up to 50
        // mm on the near side, or until it starts up to 50 mm past the far edge.
        return (
            Math.Clamp(x, -OffLabelMarginMm - width, labelWidth + OffLabelMarginMm),
            Math.Clamp(y, -OffLabelMarginMm - height, labelHeight + OffLabelMarginMm));
    }

    /// Przyciąganie jednej osi: każda para (punkt obiektu: lewa/środek/prawa krawędź) × target;
    /// zwraca najbliższe dopasowanie w promieniu, inaczej false.
    private static bool TrySnapAxis(
        double pos,
        double size,
        IReadOnlyList<double> targets,
        out double snapped,
        out double guide)
    {
        snapped = pos;
        guide = 0;
        // The extra 1e-9 lets a match at exactly 1 mm, or one off only by floating-point rounding,
        // still count.
        var best = SnapThresholdMm + 1e-9;
        var found = false;
        ReadOnlySpan<double> attach = [0, size / 2, size];
        foreach (var target in targets)
        {
            foreach (var a in attach)
            {
                var dist = Math.Abs(pos + a - target);
                if (dist < best)
                {
                    best = dist;
                    // snapped shifts pos so that the attach point lands on the target. For
                    // example, with pos 10, size 4 and target 12.3, the centre (offset 2) is 0.3
                    // away, so snapped = 12.3 - 2 = 10.3 and the guide sits at 12.3. Ties keep the
                    // first pair found, since only a strictly smaller distance replaces it.
                    snapped = target - a;
                    guide = target;
                    found = true;
                }
            }
        }

        return found;
    }
}
