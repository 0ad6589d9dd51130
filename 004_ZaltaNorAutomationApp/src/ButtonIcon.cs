using System.Windows;
using System.Windows.Controls;

namespace ZaltaNor.Automation.App;

/// <summary>A flat stroke icon on an outline button — icon beside the text.</summary>
public static class ButtonIcon
{
    /// <summary>
    /// Attached so any button can carry a glyph string; a null default means no icon.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached("Glyph", typeof(string), typeof(ButtonIcon), new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Throws if the stored value is ever not a string, because of the direct cast.
    /// </summary>
    public static string GetGlyph(DependencyObject element) => (string)element.GetValue(GlyphProperty);
    public static void SetGlyph(DependencyObject element, string value) => element.SetValue(GlyphProperty, value);
}
