namespace ZaltaNor.PrintStation.ViewModels;

/// <summary>
/// A selectable entry in the Settings page's section rail.
/// </summary>
public sealed record SettingsSectionOption(string Key, string Label, string Glyph)
{
    /// <summary>
    /// Each positional value is re-declared as an init property, so a copy made with a
    /// with-expression can change it.
    /// </summary>
    public string Key { get; init; } = Key;
    public string Label { get; init; } = Label;
    public string Glyph { get; init; } = Glyph;
}
