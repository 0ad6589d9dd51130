using System;
using System.Collections.Generic;

namespace ZaltaNor.Designer.Services;

/// <summary>
/// Simple undo/redo stack: holds IUndoableCommand objects. Execute pushes a
/// command onto the undo stack and clears redo; undo moves to the redo stack
/// and vice versa. Clear wipes both stacks.
/// </summary>
public sealed class UndoRedoService
{
    private readonly Stack<IUndoableCommand> _undoStack = new();
    private readonly Stack<IUndoableCommand> _redoStack = new();

    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    public string? NextUndoDescription => _undoStack.TryPeek(out var c) ? c.Description : null;
    public string? NextRedoDescription => _redoStack.TryPeek(out var c) ? c.Description : null;

    /// <summary>Raised whenever the undo or redo stacks change.</summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// Runs the command and records it on the undo stack. Any previously undone
    /// steps are discarded, matching standard undo/redo behaviour.
    /// </summary>
    public void Execute(IUndoableCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        command.Execute();
        _undoStack.Push(command);
        _redoStack.Clear();
        RaiseStateChanged();
    }

    public void Undo()
    {
        if (!_undoStack.TryPop(out var command)) return;
        command.Undo();
        _redoStack.Push(command);
        RaiseStateChanged();
    }

    public void Redo()
    {
        if (!_redoStack.TryPop(out var command)) return;
        command.Execute();
        _undoStack.Push(command);
        RaiseStateChanged();
    }

    public void Clear()
    {
        _undoStack.Clear();
        _redoStack.Clear();
        RaiseStateChanged();
    }

    private void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);
}
