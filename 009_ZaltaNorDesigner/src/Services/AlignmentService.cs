/*
 * Builds undoable align and distribute commands for a selection of designer elements without
 * moving anything itself. Each public method computes one target (X, Y) per element from the
 * selection's bounds, or from the canvas size when a single element is aligned. A BuildBatch
 * overload then turns each target into a MoveElementCommand, using the element's current position
 * as the old one. All of these are wrapped in one BatchMoveCommand carrying a description such as
 * "Align Left". Empty or too-small selections still get a command, one with no moves.
 */
using ZaltaNor.Designer.Services.Commands;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Services;

/// <summary>
/// Provides alignment and distribution operations for multi-element selections.
/// Each operation returns an IUndoableCommand that can be dispatched directly.
/// </summary>
public static class AlignmentService
{
    /// <summary>
    /// Aligns all selected elements to the left edge of the bounding box.
    /// Returns an IUndoableCommand (a BatchMoveCommand of per-element moves).
    /// </summary>
    public static IUndoableCommand AlignLeft(
        IList<ElementViewModelBase> elements,
        double canvasWidth = 0,
        double canvasHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // An empty selection yields a batch with no moves, so callers always have a command to
        // dispatch.
        if (elements.Count == 0) return EmptyBatch("Align Left");
        // A single element has no group bounds, so it goes to X = 0; the canvas sizes are not read
        // in this method.
        if (elements.Count == 1)
            return BuildBatch("Align Left", elements, e => (0, e.Y));

        // The anchor is the leftmost X of the selection; each element keeps its Y.
        var anchor = elements.Min(e => e.X);
        return BuildBatch("Align Left", elements, e => (anchor, e.Y));
    }

    /// <summary>Aligns all selected elements to the horizontal center of the bounding box.</summary>
    public static IUndoableCommand AlignCenter(
        IList<ElementViewModelBase> elements,
        double canvasWidth = 0,
        double canvasHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(elements);
        if (elements.Count == 0) return EmptyBatch("Align Center");
        // A single element is centred on the canvas when the width is known: canvasWidth 100 and
        // width 20 give X = 40. With a width of 0 it keeps its X.
        if (elements.Count == 1)
            return BuildBatch("Align Center", elements, e => (canvasWidth > 0 ? (canvasWidth - e.Width) / 2 : e.X, e.Y));

        // The anchor is the midpoint of the bounding box: X 10 with width 20 plus X 40 with width
        // 10 span 10..50, so the anchor is 30 and the new X values are 20 and 25.
        var anchor = (elements.Min(e => e.X) + elements.Max(e => e.X + e.Width)) / 2;
        return BuildBatch("Align Center", elements, e => (anchor - e.Width / 2, e.Y));
    }

    /// <summary>Aligns all selected elements to the right edge of the bounding box.</summary>
    public static IUndoableCommand AlignRight(
        IList<ElementViewModelBase> elements,
        double canvasWidth = 0,
        double canvasHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(elements);
        if (elements.Count == 0) return EmptyBatch("Align Right");
        // A single element touches the canvas right edge: canvasWidth 100 and width 20 give X =
        // 80.
        if (elements.Count == 1)
            return BuildBatch("Align Right", elements, e => (canvasWidth > 0 ? canvasWidth - e.Width : e.X, e.Y));

        // The anchor is the furthest right edge; each new X is the anchor minus the element's
        // width.
        var anchor = elements.Max(e => e.X + e.Width);
        return BuildBatch("Align Right", elements, e => (anchor - e.Width, e.Y));
    }

    /// <summary>Aligns all selected elements to the top edge of the bounding box.</summary>
    public static IUndoableCommand AlignTop(
        IList<ElementViewModelBase> elements,
        double canvasWidth = 0,
        double canvasHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(elements);
        if (elements.Count == 0) return EmptyBatch("Align Top");
        // A single element goes to Y = 0; the canvas sizes are not read here.
        if (elements.Count == 1)
            return BuildBatch("Align Top", elements, e => (e.X, 0));

        var anchor = elements.Min(e => e.Y);
        return BuildBatch("Align Top", elements, e => (e.X, anchor));
    }

    /// <summary>Aligns all selected elements to the vertical center of the bounding box.</summary>
    public static IUndoableCommand AlignMiddle(
        IList<ElementViewModelBase> elements,
        double canvasWidth = 0,
        double canvasHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(elements);
        if (elements.Count == 0) return EmptyBatch("Align Middle");
        if (elements.Count == 1)
            return BuildBatch("Align Middle", elements, e => (e.X, canvasHeight > 0 ? (canvasHeight - e.Height) / 2 : e.Y));

        // This is the vertical counterpart of AlignCenter, using the midpoint between the top edge
        // and the lowest bottom edge.
        var anchor = (elements.Min(e => e.Y) + elements.Max(e => e.Y + e.Height)) / 2;
        return BuildBatch("Align Middle", elements, e => (e.X, anchor - e.Height / 2));
    }

    /// <summary>Aligns all selected elements to the bottom edge of the bounding box.</summary>
    public static IUndoableCommand AlignBottom(
        IList<ElementViewModelBase> elements,
        double canvasWidth = 0,
        double canvasHeight = 0)
    {
        ArgumentNullException.ThrowIfNull(elements);
        if (elements.Count == 0) return EmptyBatch("Align Bottom");
        if (elements.Count == 1)
            return BuildBatch("Align Bottom", elements, e => (e.X, canvasHeight > 0 ? canvasHeight - e.Height : e.Y));

        // The anchor is the lowest bottom edge; each new Y is the anchor minus the element's
        // height.
        var anchor = elements.Max(e => e.Y + e.Height);
        return BuildBatch("Align Bottom", elements, e => (e.X, anchor - e.Height));
    }

    /// <summary>Distributes elements evenly horizontally across their bounding box.</summary>
    public static IUndoableCommand DistributeHorizontally(IList<ElementViewModelBase> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // With two elements the outer pair would not move, so fewer than three yields an empty
        // batch.
        if (elements.Count < 3) return EmptyBatch("Distribute Horizontally");

        // Sorting by centre makes list index match on-screen order. Centres 0, 7 and 30 give step
        // (30 - 0) / 2 = 15, so the middle centre moves to 15.
        var sorted = elements.OrderBy(e => e.X + e.Width / 2).ToList();
        var minC = sorted.First().X + sorted.First().Width / 2;
        var maxC = sorted.Last().X + sorted.Last().Width / 2;
        var step = (maxC - minC) / (sorted.Count - 1);

        return BuildBatch("Distribute Horizontally", sorted, (e, i) =>
        {
            // Index 0 gives minC and the last index gives maxC, so the two outer elements stay in
            // place.
            var newCenter = minC + i * step;
            return (newCenter - e.Width / 2, e.Y);
        });
    }

    /// <summary>Distributes elements evenly vertically across their bounding box.</summary>
    public static IUndoableCommand DistributeVertically(IList<ElementViewModelBase> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // Same rule and centre-based spacing as DistributeHorizontally, applied to Y and Height.
        if (elements.Count < 3) return EmptyBatch("Distribute Vertically");

        var sorted = elements.OrderBy(e => e.Y + e.Height / 2).ToList();
        var minC = sorted.First().Y + sorted.First().Height / 2;
        var maxC = sorted.Last().Y + sorted.Last().Height / 2;
        var step = (maxC - minC) / (sorted.Count - 1);

        return BuildBatch("Distribute Vertically", sorted, (e, i) =>
        {
            var newCenter = minC + i * step;
            return (e.X, newCenter - e.Height / 2);
        });
    }

    /// <summary>
    /// Each element's current X and Y become the command's old position. ToList captures them all
    /// now, before any of the returned commands runs.
    /// </summary>
    private static IUndoableCommand BuildBatch(
        string description,
        IList<ElementViewModelBase> elements,
        Func<ElementViewModelBase, (double X, double Y)> transform)
    {
        var commands = elements.Select(e =>
        {
            var (newX, newY) = transform(e);
            return new MoveElementCommand(e, e.X, e.Y, newX, newY);
        }).ToList();

        return new BatchMoveCommand(description, commands);
    }

    /// <summary>
    /// The index passed to the transform is the element's position in the given list, which the
    /// distribute methods pass already sorted by centre.
    /// </summary>
    private static IUndoableCommand BuildBatch(
        string description,
        IList<ElementViewModelBase> elements,
        Func<ElementViewModelBase, int, (double X, double Y)> transform)
    {
        var commands = elements.Select((e, i) =>
        {
            var (newX, newY) = transform(e, i);
            return new MoveElementCommand(e, e.X, e.Y, newX, newY);
        }).ToList();

        return new BatchMoveCommand(description, commands);
    }

    /// <summary>
    /// A batch with no moves, so an empty or too-small selection still gives a dispatchable
    /// command.
    /// </summary>
    private static IUndoableCommand EmptyBatch(string description) =>
        new BatchMoveCommand(description, Array.Empty<MoveElementCommand>());
}
