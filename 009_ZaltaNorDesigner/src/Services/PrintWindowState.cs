using System.Windows;

namespace ZaltaNor.Designer.Services;

/// <summary>Decides whether the shell window must be restored after printing: printing
/// may leave it maximized, and it is restored only when it was not maximized before.</summary>
public static class PrintWindowState
{
    /// <summary>Returns the window state to restore once printing finishes, or <c>null</c>
    /// when no restore should happen.</summary>
    public static WindowState? ToRestoreAfterPrint(WindowState before, WindowState after) =>
        after == WindowState.Maximized && before != WindowState.Maximized ? before : null;
}
