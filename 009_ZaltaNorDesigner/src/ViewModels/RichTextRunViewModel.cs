/*
 * Holds an editable copy of one RichTextRun whose seven toolkit-generated properties raise change
 * notifications. Edits never reach the source run; ToModel builds a fresh run from the current
 * values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>
/// Jeden běh formátovaného textu (per-run font, velikost, barva, tučné, kurzíva, podtržení).
/// </summary>
public sealed partial class RichTextRunViewModel : ObservableObject
{
    [ObservableProperty]
    private string _text;

    [ObservableProperty]
    private bool _bold;

    [ObservableProperty]
    private bool _italic;

    [ObservableProperty]
    private bool _underline;

    [ObservableProperty]
    private string _fontFamily;

    [ObservableProperty]
    private double _fontSize;

    [ObservableProperty]
    private string _color;

    public RichTextRunViewModel(RichTextRun run)
    {
        // Fields are set directly, so construction raises no notifications; a null run throws
        // ArgumentNullException.
        ArgumentNullException.ThrowIfNull(run);
        _text = run.Text;
        _bold = run.Bold;
        _italic = run.Italic;
        _underline = run.Underline;
        _fontFamily = run.FontFamily;
        _fontSize = run.FontSize;
        _color = run.Color;
    }

    /// <summary>
    /// Defaults for a newly added run: plain black 12-point Arial with empty text.
    /// </summary>
    public RichTextRunViewModel()
    {
        _text = string.Empty;
        _bold = false;
        _italic = false;
        _underline = false;
        _fontFamily = "Arial";
        _fontSize = 12;
        _color = "#000000";
    }

    /// <summary>
    /// Each call returns a new instance, so later edits here do not change a run already returned.
    /// </summary>
    public RichTextRun ToModel() => new()
    {
        Text = Text,
        Bold = Bold,
        Italic = Italic,
        Underline = Underline,
        FontFamily = FontFamily,
        FontSize = FontSize,
        Color = Color
    };
}
