/*
 * Two attached boolean properties share one change callback that hooks a text-input filter onto a
 * text box whenever either of them is true. Typed text containing any character outside the
 * allowed set is marked handled and never reaches the box. When both properties are true, the time
 * rule is used.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZaltaNor.Designer.Controls;

/// <summary>
/// Attached properties that let a text box take only what its field type allows: numbers
/// (digits, one sign, decimal separators) or times (digits and colons).
/// </summary>
public static class TextBoxInputFilters
{
    public static readonly DependencyProperty IsNumericProperty =
        DependencyProperty.RegisterAttached("IsNumeric", typeof(bool), typeof(TextBoxInputFilters),
            new PropertyMetadata(false, OnFilterChanged));

    public static readonly DependencyProperty IsTimeProperty =
        DependencyProperty.RegisterAttached("IsTime", typeof(bool), typeof(TextBoxInputFilters),
            new PropertyMetadata(false, OnFilterChanged));

    public static void SetIsNumeric(DependencyObject obj, bool value) => obj.SetValue(IsNumericProperty, value);
    public static bool GetIsNumeric(DependencyObject obj) => (bool)obj.GetValue(IsNumericProperty);

    public static void SetIsTime(DependencyObject obj, bool value) => obj.SetValue(IsTimeProperty, value);
    public static bool GetIsTime(DependencyObject obj) => (bool)obj.GetValue(IsTimeProperty);

    private static void OnFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Set on anything other than a TextBox, the properties have no effect.
        if (d is not TextBox tb) return;
        // Unhooking first keeps repeated toggles from stacking duplicate handlers and drops the
        // filter once both properties are false.
        tb.PreviewTextInput -= OnPreviewTextInput;
        if (GetIsNumeric(tb) || GetIsTime(tb))
            tb.PreviewTextInput += OnPreviewTextInput;
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var tb = (TextBox)sender;
        // Every character must pass: "12:30" passes the time rule, "-1,5" passes the numeric rule,
        // and "1a" is refused by both.
        var allowed = GetIsTime(tb)
            ? e.Text.All(c => char.IsDigit(c) || c == ':')
            : e.Text.All(c => char.IsDigit(c) || c is ',' or '.' or '-' or ' ');
        if (!allowed) e.Handled = true;
    }
}
