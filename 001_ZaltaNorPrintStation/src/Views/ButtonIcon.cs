using System.Windows;

namespace ZaltaNor.PrintStation.Views;

/// <summary>
/// Attached Property für ein Segoe-MDL2-Icon an einem Button,
/// z. B. <c>ButtonIcon.Glyph="&#xEB91;"</c>.
/// </summary>
public static class ButtonIcon
{
    /// <summary>
    /// The default is null, so an element without a Glyph set returns null from GetGlyph.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached("Glyph", typeof(string),
            typeof(ButtonIcon), new PropertyMetadata(null));

    public static string GetGlyph(DependencyObject element) =>
        (string)element.GetValue(GlyphProperty);

    public static void SetGlyph(DependencyObject element, string value) =>
        element.SetValue(GlyphProperty, value);
}
