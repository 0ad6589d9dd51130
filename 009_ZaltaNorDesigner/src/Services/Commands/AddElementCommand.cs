using System;
using System.Collections.ObjectModel;

using ZaltaNor.Core.Models;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Services.Commands
{
    /// <summary>
    /// Undoable command that adds a new <see cref="ElementBase"/> to a <see cref="LabelDocument"/>
    /// and an <see cref="ElementViewModelBase"/> to a tracking <see cref="ObservableCollection{T}"/>.
    /// </summary>
    public sealed class AddElementCommand : IUndoableCommand
    {
        // ── Fields ──────────────────────────────────────────────
        private readonly LabelDocument _document;
        private readonly ObservableCollection<ElementViewModelBase> _elements;
        private readonly ElementBase _model;
        private readonly ElementViewModelBase _viewModel;

        // ── Construction ────────────────────────────────────────
        /// <summary>
        /// Initializes a new <see cref="AddElementCommand"/> with the document,
        /// view-model collection, and the element pair to add.
        /// </summary>
        /// <param name="document">The label document that owns the element model.</param>
        /// <param name="elements">
        /// The view-model collection that tracks all editor-side element wrappers.
        /// </param>
        /// <param name="model">The data-model element to add to the document.</param>
        /// <param name="viewModel">
        /// The view-model wrapper for the <paramref name="model"/> element.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Any of the parameters is <see langword="null"/>.
        /// </exception>
        public AddElementCommand(
            LabelDocument document,
            ObservableCollection<ElementViewModelBase> elements,
            ElementBase model,
            ElementViewModelBase viewModel)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _elements = elements ?? throw new ArgumentNullException(nameof(elements));
            _model = model ?? throw new ArgumentNullException(nameof(model));
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }

        // ── IUndoableCommand ────────────────────────────────────
        /// <inheritdoc />
        public string Description => "Add " + _model.Name;

        /// <inheritdoc />
        public void Execute()
        {
            _document.AddElement(_model);
            if (!_elements.Contains(_viewModel))
                _elements.Add(_viewModel);
        }

        /// <inheritdoc />
        public void Undo()
        {
            _document.RemoveElement(_model);
            _elements.Remove(_viewModel);
        }
    }
}
