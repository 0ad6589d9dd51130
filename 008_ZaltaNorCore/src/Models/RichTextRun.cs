/*
 * Carries one span of text with its own style. Because runs are init-only records, two runs are
 * equal when all their values match, and a run is changed only by copying it with a with
 * expression.
 */
using System.Text.Json.Serialization;

namespace ZaltaNor.Core.Models;

/// <summary>
/// Represents a segment of rich text with formatting information.
/// </summary>
public sealed record RichTextRun
{
    /// <summary>
    /// Empty by default, so a run with no text set never holds null.
    /// </summary>
    public string Text { get; init; } = string.Empty;
    /// <summary>
    /// Bold, Italic and Underline start false, so a run with none of them set is plain text.
    /// </summary>
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Underline { get; init; }
    
    /// <summary>
    /// Font family for this text run. Defaults to Arial if not specified.
    /// </summary>
    public string FontFamily { get; init; } = "Arial";
    
    /// <summary>
    /// Font size for this text run. Defaults to 12 if not specified.
    /// </summary>
    public double FontSize { get; init; } = 12;
    
    /// <summary>
    /// Color in hex format (e.g., "#FF0000") for this text run. Defaults to black.
    /// </summary>
    public string Color { get; init; } = "#000000";
}
