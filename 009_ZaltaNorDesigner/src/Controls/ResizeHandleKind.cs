namespace ZaltaNor.Designer.Controls;

/// <summary>The eight resize handles around a selected element, clockwise from the top left.</summary>
public enum ResizeHandleKind
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleRight,
    BottomRight,
    BottomCenter,
    BottomLeft,
    MiddleLeft
}
