using System;
using System.Collections.ObjectModel;

using ZaltaNor.Core.Models;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Services.Commands
{
    /// <summary>
    /// Undoable command that removes an <see cref="ElementBase"/> from a
    /// <see cref="LabelDocument"/> and its <see cref="ElementViewModelBase"/> from the
    /// tracking <see cref="ObservableCollection{T}"/>.
    /// <see cref="Undo"/> restores both with the original Z-index via reference add.
    /// </summary>
    public sealed class RemoveElementCommand : IUndoableCommand
    {
        // ── Fields ──────────────────────────────────────────────
        private readonly LabelDocument _document;
        private readonly ObservableCollection<ElementViewModelBase> _elements;
        private readonly ElementBase _model;
        private readonly ElementViewModelBase _viewModel;
        private readonly int _savedZIndex;

        // ── Construction ────────────────────────────────────────
        /// <summary>
        /// Initializes a new <see cref="RemoveElementCommand"/> capturing the state
        /// needed to undo the removal (reference and Z-index).
        /// </summary>
        /// <param name="document">The label document that owns the element model.</param>
        /// <param name="elements">
        /// The view-model collection that tracks all editor-side element wrappers.
        /// </param>
        /// <param name="model">The data-model element to remove.</param>
        /// <param name="viewModel">The view-model wrapper to remove from the collection.</param>
        /// <exception cref="ArgumentNullException">
        /// Any of the parameters is <see langword="null"/>.
        /// </exception>
        public RemoveElementCommand(
            LabelDocument document,
            ObservableCollection<ElementViewModelBase> elements,
            ElementBase model,
            ElementViewModelBase viewModel)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _elements = elements ?? throw new ArgumentNullException(nameof(elements));
            _model = model ?? throw new ArgumentNullException(nameof(model));
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            _savedZIndex = model.ZIndex;
        }

        // ── IUndoableCommand ────────────────────────────────────
        /// <inheritdoc />
        public string Description => "Delete " + _model.Name;

        /// <inheritdoc />
        public void Execute()
        {
            _document.RemoveElement(_model);
            _elements.Remove(_viewModel);
        }

        /// <inheritdoc />
        public void Undo()
        {
            _model.ZIndex = _savedZIndex;
            _document.Elements.Add(_model);
            if (!_elements.Contains(_viewModel))
                _elements.Add(_viewModel);
        }
    }
}
