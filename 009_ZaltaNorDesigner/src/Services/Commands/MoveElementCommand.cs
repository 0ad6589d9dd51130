using System;

using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Services.Commands
{
    /// <summary>
    /// Undoable command that moves an element to a new position.
    /// </summary>
    public sealed class MoveElementCommand : IUndoableCommand
    {
        // ── Fields ──────────────────────────────────────────────
        private readonly ElementViewModelBase _element;
        private readonly double _oldX;
        private readonly double _oldY;
        private readonly double _newX;
        private readonly double _newY;

        // ── Construction ────────────────────────────────────────
        /// <summary>
        /// Initializes a new <see cref="MoveElementCommand"/> recording the old and new
        /// coordinates of an element move gesture.
        /// </summary>
        /// <param name="element">The element whose position is being changed.</param>
        /// <param name="oldX">The element's X coordinate before the move, in millimetres.</param>
        /// <param name="oldY">The element's Y coordinate before the move, in millimetres.</param>
        /// <param name="newX">The element's X coordinate after the move, in millimetres.</param>
        /// <param name="newY">The element's Y coordinate after the move, in millimetres.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="element"/> is <see langword="null"/>.
        /// </exception>
        public MoveElementCommand(
            ElementViewModelBase element,
            double oldX,
            double oldY,
            double newX,
            double newY)
        {
            _element = element ?? throw new ArgumentNullException(nameof(element));
            _oldX = oldX;
            _oldY = oldY;
            _newX = newX;
            _newY = newY;
        }

        // ── IUndoableCommand ────────────────────────────────────
        /// <inheritdoc />
        public string Description => "Move " + _element.Name;

        /// <inheritdoc />
        public void Execute()
        {
            _element.X = _newX;
            _element.Y = _newY;
        }

        /// <inheritdoc />
        public void Undo()
        {
            _element.X = _oldX;
            _element.Y = _oldY;
        }
    }
}
