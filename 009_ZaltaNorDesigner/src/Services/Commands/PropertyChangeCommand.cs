using System;
using System.Reflection;

namespace ZaltaNor.Designer.Services.Commands
{
    /// <summary>
    /// Undoable command that sets a single property on the target object.
    /// Used for edits to non-geometric element properties (Stroke, Fill, TextContent, etc.).
    /// </summary>
    public sealed class PropertyChangeCommand : IUndoableCommand
    {
        // ── Fields ──────────────────────────────────────────────
        private readonly object _target;
        private readonly PropertyInfo _property;
        private readonly object? _oldValue;
        private readonly object? _newValue;
        private readonly string _targetName;

        // ── Construction ────────────────────────────────────────
        /// <summary>
        /// Initializes a new <see cref="PropertyChangeCommand"/> recording a single
        /// property change on the given target object.
        /// </summary>
        /// <param name="target">The object whose property is being changed.</param>
        /// <param name="propertyName">The name of the public instance property.</param>
        /// <param name="oldValue">The property value before the change.</param>
        /// <param name="newValue">The property value after the change.</param>
        /// <param name="targetDisplayName">
        /// Optional friendly name for the target (used in <see cref="Description"/>).
        /// Defaults to the target's runtime type name.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="target"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="propertyName"/> is <see langword="null"/> or empty, or is not
        /// a public writable instance property on the target object.
        /// </exception>
        public PropertyChangeCommand(
            object target,
            string propertyName,
            object? oldValue,
            object? newValue,
            string? targetDisplayName = null)
        {
            ArgumentNullException.ThrowIfNull(target);
            ArgumentException.ThrowIfNullOrWhiteSpace(propertyName);

            _target = target;
            _oldValue = oldValue;
            _newValue = newValue;
            _targetName = targetDisplayName ?? target.GetType().Name;

            _property = target.GetType()
                .GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new ArgumentException(
                    $"Property '{propertyName}' not found on type '{target.GetType().FullName}'.",
                    nameof(propertyName));

            if (!_property.CanWrite)
                throw new ArgumentException(
                    $"Property '{propertyName}' on type '{target.GetType().FullName}' is read-only.",
                    nameof(propertyName));
        }

        // ── IUndoableCommand ────────────────────────────────────
        /// <inheritdoc />
        public string Description => "Change " + _property.Name + " of " + _targetName;

        /// <inheritdoc />
        public void Execute()
        {
            _property.SetValue(_target, _newValue);
        }

        /// <inheritdoc />
        public void Undo()
        {
            _property.SetValue(_target, _oldValue);
        }
    }
}
