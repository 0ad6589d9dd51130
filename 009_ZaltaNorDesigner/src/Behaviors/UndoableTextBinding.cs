using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZaltaNor.Designer.Services.Commands;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Behaviors;

/// <summary>
/// Attaches to a <see cref="TextBox"/> and pushes ONE undoable command per focus session
/// when the user edits the bound source property. Each keystroke is buffered in the WPF
/// binding via <c>UpdateSourceTrigger=PropertyChanged</c> (so the live preview updates while
/// you type); the undo-stack entry is added on focus exit, only if the value actually changed.
///
/// Usage in XAML:
/// <code>
/// &lt;TextBox Text="{Binding Name, UpdateSourceTrigger=PropertyChanged}"
///          behaviors:UndoableTextBinding.Enabled="True"/&gt;
/// </code>
/// </summary>
public static class UndoableTextBinding
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(UndoableTextBinding),
            new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// Holds the source value from focus entry so that LostFocus can tell whether anything changed.
    /// </summary>
    private static readonly DependencyProperty CapturedValueProperty =
        DependencyProperty.RegisterAttached(
            "CapturedValue", typeof(object), typeof(UndoableTextBinding),
            new PropertyMetadata(null));

    public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);
    public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox tb)
            return;

        // Toggling Enabled off detaches the same handlers, so setting it true twice would
        // subscribe twice.
        if ((bool)e.NewValue)
        {
            tb.GotFocus   += OnGotFocus;
            tb.LostFocus  += OnLostFocus;
            tb.KeyDown    += OnKeyDown;
        }
        else
        {
            tb.GotFocus   -= OnGotFocus;
            tb.LostFocus  -= OnLostFocus;
            tb.KeyDown    -= OnKeyDown;
        }
    }

    private static void OnGotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb)
            return;
        var expr = tb.GetBindingExpression(TextBox.TextProperty);
        if (expr is null)
            return;

        // The value is read from the source property and not from Text, so the undo entry restores
        // the typed value such as a number.
        var current = ResolveSourceValue(expr);
        tb.SetValue(CapturedValueProperty, current);
    }

    private static void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter commits the text to the source without pushing undo; the undo entry is still
        // created on focus loss.
        if (e.Key != System.Windows.Input.Key.Enter)
            return;
        if (sender is not TextBox tb)
            return;
        var expr = tb.GetBindingExpression(TextBox.TextProperty);
        expr?.UpdateSource();
    }

    private static void OnLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb)
            return;
        var expr = tb.GetBindingExpression(TextBox.TextProperty);
        if (expr is null)
            return;

        // Force-flush any pending buffered edit so the property VM and the bound VM are in sync.
        expr.UpdateSource();

        var captured = tb.GetValue(CapturedValueProperty);
        var current = ResolveSourceValue(expr);
        tb.ClearValue(CapturedValueProperty);

        // Unchanged values push nothing, so entering and leaving a box without editing adds no
        // undo entry.
        if (Equals(captured, current))
            return;

        // Without a MainViewModel ancestor the edit stays applied but is not undoable.
        var mainVm = FindAncestorDataContext<MainViewModel>(tb);
        if (mainVm is null)
            return;

        var target = expr.ResolvedSource;

        var propertyName = expr.ResolvedSourcePropertyName;
        // The label prefers the element's Name, then the source type name, then "element".
        var label = (target as ElementViewModelBase)?.Name is { Length: > 0 } n ? n : (target?.GetType().Name ?? "element");

        var command = new PropertyChangeCommand(target, propertyName, captured, current, label);
        mainVm.PushUndoableCommand(command);
    }

    private static object? ResolveSourceValue(System.Windows.Data.BindingExpression binding)
    {
        var src = binding.ResolvedSource;
        if (src is null) return null;
        var prop = src.GetType().GetProperty(binding.ResolvedSourcePropertyName,
            BindingFlags.Public | BindingFlags.Instance);
        return prop?.GetValue(src);
    }

    private static T? FindAncestorDataContext<T>(DependencyObject start) where T : class
    {
        DependencyObject? cur = start;
        while (cur is not null)
        {
            if (cur is FrameworkElement fe && fe.DataContext is T t)
                return t;
            // Falls back to the logical parent when the visual parent is null, so the search
            // continues outside the visual tree.
            cur = VisualTreeHelper.GetParent(cur) ?? (cur as FrameworkElement)?.Parent;
        }
        return null;
    }
}
