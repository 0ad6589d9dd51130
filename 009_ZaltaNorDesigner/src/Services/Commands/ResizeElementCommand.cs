using System;

using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Services.Commands
{
    /// <summary>
    /// Undoable command that resizes an element, optionally updating its position
    /// simultaneously. Used for handle-driven resize operations.
    /// </summary>
    public sealed class ResizeElementCommand : IUndoableCommand
    {
        // ── Fields ──────────────────────────────────────────────
        private readonly ElementViewModelBase _element;
        private readonly double _oldX;
        private readonly double _oldY;
        private readonly double _oldWidth;
        private readonly double _oldHeight;
        private readonly double _newX;
        private readonly double _newY;
        private readonly double _newWidth;
        private readonly double _newHeight;

        // ── Construction ────────────────────────────────────────
        /// <summary>
        /// Initializes a new <see cref="ResizeElementCommand"/> recording the old and new
        /// position and size of an element resize gesture.
        /// </summary>
        /// <param name="element">The element whose geometry is being changed.</param>
        /// <param name="oldX">The element's X coordinate before the resize, in millimetres.</param>
        /// <param name="oldY">The element's Y coordinate before the resize, in millimetres.</param>
        /// <param name="oldWidth">The element's width before the resize, in millimetres.</param>
        /// <param name="oldHeight">The element's height before the resize, in millimetres.</param>
        /// <param name="newX">The element's X coordinate after the resize, in millimetres.</param>
        /// <param name="newY">The element's Y coordinate after the resize, in millimetres.</param>
        /// <param name="newWidth">The element's width after the resize, in millimetres.</param>
        /// <param name="newHeight">The element's height after the resize, in millimetres.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="element"/> is <see langword="null"/>.
        /// </exception>
        public ResizeElementCommand(
            ElementViewModelBase element,
            double oldX, double oldY,
            double oldWidth, double oldHeight,
            double newX, double newY,
            double newWidth, double newHeight)
        {
            _element = element ?? throw new ArgumentNullException(nameof(element));
            _oldX = oldX;
            _oldY = oldY;
            _oldWidth = oldWidth;
            _oldHeight = oldHeight;
            _newX = newX;
            _newY = newY;
            _newWidth = newWidth;
            _newHeight = newHeight;
        }

        // ── IUndoableCommand ────────────────────────────────────
        /// <inheritdoc />
        public string Description => "Resize " + _element.Name;

        /// <inheritdoc />
        public void Execute()
        {
            _element.X = _newX;
            _element.Y = _newY;
            _element.Width = _newWidth;
            _element.Height = _newHeight;
        }

        /// <inheritdoc />
        public void Undo()
        {
            _element.X = _oldX;
            _element.Y = _oldY;
            _element.Width = _oldWidth;
            _element.Height = _oldHeight;
        }
    }
}
