namespace ZaltaNor.Designer.Services;

/// <summary>
/// One editing step that <see cref="UndoRedoService"/> can run, take back and run again.
/// </summary>
public interface IUndoableCommand
{
    /// <summary>Short text for the status line and the Undo/Redo messages.</summary>
    string Description { get; }

    void Execute();

    void Undo();
}
