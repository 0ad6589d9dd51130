using System;
using System.Collections.Generic;

namespace ZaltaNor.Designer.Services.Commands
{
    /// <summary>
    /// Undoable command that aggregates multiple sub-commands into a single undo/redo step.
    /// <see cref="Execute"/> runs sub-commands in order; <see cref="Undo"/> reverses them in reverse order.
    /// </summary>
    internal sealed class CompositeCommand : IUndoableCommand
    {
        private readonly IReadOnlyList<IUndoableCommand> _commands;

        /// <summary>
        /// Initializes a new <see cref="CompositeCommand"/> with the given description and sub-commands.
        /// </summary>
        /// <param name="description">A human-readable description for the undo stack's *Undo* menu.</param>
        /// <param name="commands">
        /// The ordered list of sub-commands that this composite wraps.
        /// Each sub-command's <see cref="IUndoableCommand.Execute"/> is called in order on
        /// <see cref="Execute"/>; each sub-command's <see cref="IUndoableCommand.Undo"/>
        /// is called in reverse order on <see cref="Undo"/>.
        /// </param>
        internal CompositeCommand(string description, IReadOnlyList<IUndoableCommand> commands)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(description);
            ArgumentNullException.ThrowIfNull(commands);
            Description = description;
            _commands = commands;
        }

        /// <inheritdoc />
        public string Description { get; }

        /// <summary>
        /// Executes every sub-command in order.
        /// </summary>
        public void Execute()
        {
            foreach (var cmd in _commands)
                cmd.Execute();
        }

        /// <summary>
        /// Undoes every sub-command in reverse order.
        /// </summary>
        public void Undo()
        {
            for (var i = _commands.Count - 1; i >= 0; i--)
                _commands[i].Undo();
        }
    }
}
