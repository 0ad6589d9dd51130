using System;
using System.Collections.Generic;

namespace ZaltaNor.Designer.Services.Commands
{
    /// <summary>
    /// Undoable command that moves multiple elements at once (e.g., arrow key nudge
    /// on multiple selected elements) as a single undo step. <see cref="Execute"/>
    /// applies all moves in order; <see cref="Undo"/> reverses them in reverse order.
    /// </summary>
    internal sealed class BatchMoveCommand : IUndoableCommand
    {
        private readonly IReadOnlyList<MoveElementCommand> _moves;

        /// <summary>
        /// Initializes a new <see cref="BatchMoveCommand"/> with a composite description
        /// and the individual <see cref="MoveElementCommand"/> entries.
        /// </summary>
        /// <param name="description">
        /// Human-readable description (e.g. <c>"Nudge 3 element(s)"</c>).
        /// </param>
        /// <param name="moves">
        /// The list of individual move commands to execute. Each item must have
        /// already recorded its old/new coordinates.
        /// </param>
        internal BatchMoveCommand(string description, IReadOnlyList<MoveElementCommand> moves)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(description);
            ArgumentNullException.ThrowIfNull(moves);
            Description = description;
            _moves = moves;
        }

        /// <inheritdoc />
        public string Description { get; }

        /// <inheritdoc />
        public void Execute()
        {
            foreach (var move in _moves)
                move.Execute();
        }

        /// <inheritdoc />
        public void Undo()
        {
            for (var i = _moves.Count - 1; i >= 0; i--)
                _moves[i].Undo();
        }
    }
}
