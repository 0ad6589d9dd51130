/*
 * Draws a dashed frame around the adorned element and places eight Thumb handles on its corners
 * and edge midpoints. The constructor builds one thumb per handle kind. Each thumb is kept in a
 * dictionary for arranging and in a visual collection that WPF walks to render them and route
 * input. During a drag, each step measures the mouse against the adorner's parent and raises
 * ResizeDelta with the movement since the previous step, so listeners get increments rather than a
 * running total. ArrangeOverride reads HiddenHandles on each layout pass, so a change to that set
 * shows at the next arrange.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ZaltaNor.Designer.Controls;

/// <summary>
/// Draws a frame around the selected element with eight resize handles. Dragging a handle raises
/// <see cref="ResizeDelta"/>; the window applies the change to the element's view model.
/// </summary>
public sealed class SelectionAdorner : Adorner
{
    /// <summary>
    /// Handles are centred on their anchor points by subtracting half this size: a corner at (0,0)
    /// gets the square from (-4,-4) to (4,4).
    /// </summary>
    private const double HandleSize = 8.0;

    private readonly VisualCollection _visuals;
    private readonly Dictionary<ResizeHandleKind, Thumb> _handles = new();
    /// <summary>
    /// One baseline shared by every thumb; each drag start overwrites it.
    /// </summary>
    private Point _lastPosition;

    /// <summary>Handles listed here are not shown (2D codes keep only the corners).</summary>
    public ISet<ResizeHandleKind> HiddenHandles { get; } = new HashSet<ResizeHandleKind>();

    public event EventHandler<ResizeDeltaEventArgs>? ResizeDelta;

    public SelectionAdorner(UIElement adornedElement) : base(adornedElement)
    {
        // Passing this makes the thumbs visual children of the adorner, which they need in order
        // to render and take mouse input.
        _visuals = new VisualCollection(this);
        foreach (var kind in Enum.GetValues<ResizeHandleKind>())
        {
            var thumb = new Thumb
            {
                Width = HandleSize,
                Height = HandleSize,
                Cursor = CursorFor(kind),
                Background = Brushes.White,
                BorderBrush = Brushes.DodgerBlue
            };
            var handle = kind;
            // Resetting the baseline here makes the first DragDelta measure from where the press
            // happened, not from an earlier drag.
            thumb.DragStarted += (_, _) => _lastPosition = Mouse.GetPosition(VisualParent as IInputElement ?? this);
            thumb.DragDelta += (_, _) =>
            {
                // Measured in the adorner layer, outside the canvas zoom, so the delta is in
                // unzoomed pixels whatever the zoom.
                var position = Mouse.GetPosition(VisualParent as IInputElement ?? this);
                // Moving from (100,50) to (103,48) gives the delta (3,-2), and the next step
                // measures from (103,48).
                var delta = position - _lastPosition;
                _lastPosition = position;
                ResizeDelta?.Invoke(this, new ResizeDeltaEventArgs(handle, delta));
            };
            _handles[kind] = thumb;
            _visuals.Add(thumb);
        }
    }

    /// <summary>
    /// This override and GetVisualChild expose the thumbs to WPF's rendering and hit testing.
    /// </summary>
    protected override int VisualChildrenCount => _visuals.Count;

    protected override Visual GetVisualChild(int index) => _visuals[index];

    protected override Size ArrangeOverride(Size finalSize)
    {
        // For a 120×40 element, TopCenter sits at (60,0), MiddleLeft at (0,20) and BottomRight at
        // (120,40).
        var w = AdornedElement.RenderSize.Width;
        var h = AdornedElement.RenderSize.Height;
        foreach (var (kind, thumb) in _handles)
        {
            var (x, y) = kind switch
            {
                ResizeHandleKind.TopLeft => (0.0, 0.0),
                ResizeHandleKind.TopCenter => (w / 2, 0.0),
                ResizeHandleKind.TopRight => (w, 0.0),
                ResizeHandleKind.MiddleRight => (w, h / 2),
                ResizeHandleKind.BottomRight => (w, h),
                ResizeHandleKind.BottomCenter => (w / 2, h),
                ResizeHandleKind.BottomLeft => (0.0, h),
                _ => (0.0, h / 2)
            };
            // A collapsed handle is still arranged, so it reappears in place once removed from
            // HiddenHandles and arranged again.
            thumb.Visibility = HiddenHandles.Contains(kind) ? Visibility.Collapsed : Visibility.Visible;
            thumb.Arrange(new Rect(x - HandleSize / 2, y - HandleSize / 2, HandleSize, HandleSize));
        }
        return finalSize;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var pen = new Pen(Brushes.DodgerBlue, 1) { DashStyle = DashStyles.Dash };
        // A Rect built from a Size starts at the origin, so the frame follows the element's own
        // bounds.
        drawingContext.DrawRectangle(null, pen, new Rect(AdornedElement.RenderSize));
    }

    /// <summary>
    /// Opposite corners share a diagonal cursor; the default arm covers MiddleLeft and MiddleRight.
    /// </summary>
    private static Cursor CursorFor(ResizeHandleKind kind) => kind switch
    {
        ResizeHandleKind.TopLeft or ResizeHandleKind.BottomRight => Cursors.SizeNWSE,
        ResizeHandleKind.TopRight or ResizeHandleKind.BottomLeft => Cursors.SizeNESW,
        ResizeHandleKind.TopCenter or ResizeHandleKind.BottomCenter => Cursors.SizeNS,
        _ => Cursors.SizeWE
    };
}
