using System.Windows;

namespace ZaltaNor.Designer.Controls;

/// <summary>
/// One step of a handle drag: which handle moved and by how much, in unzoomed WPF pixels of the
/// adorner layer (the window divides by the zoom to get label millimetres).
/// </summary>
public sealed class ResizeDeltaEventArgs : EventArgs
{
    public ResizeDeltaEventArgs(ResizeHandleKind handle, Vector delta)
    {
        Handle = handle;
        Delta = delta;
    }

    public ResizeHandleKind Handle { get; }

    public Vector Delta { get; }
}
