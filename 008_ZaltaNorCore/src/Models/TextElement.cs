/*
 * A text box: fixed content with {{placeholders}}, or a content chain, with the legacy inline
 * counter and date options, and its font and alignment.
 */
namespace ZaltaNor.Core.Models;

public class TextElement : ElementBase
{
    public string Content { get; set; } = string.Empty;
    /// <summary>Content chain; when it has segments it replaces <see cref="Content"/>.</summary>
    public ContentSource? DataSource { get; set; }

    public bool CounterEnabled { get; set; }
    public long CounterCurrentValue { get; set; } = 1;
    public int CounterStep { get; set; } = 1;
    public string CounterPrefix { get; set; } = string.Empty;
    public string CounterSuffix { get; set; } = string.Empty;
    /// <summary>Minimum digit count, padded with zeros.</summary>
    public int CounterPadding { get; set; }

    public bool DateEnabled { get; set; }
    public int DateOffsetDays { get; set; }
    public int DateOffsetMonths { get; set; }
    public int DateOffsetYears { get; set; }
    public string DateFormat { get; set; } = "dd.MM.yyyy";

    public string FontFamily { get; set; } = "Arial";
    public double FontSize { get; set; } = 12;
    /// <summary>"Normal" or "Bold".</summary>
    public string FontWeight { get; set; } = "Normal";
    /// <summary>"Normal" or "Italic".</summary>
    public string FontStyle { get; set; } = "Normal";
    /// <summary>"#RRGGBB".</summary>
    public string Color { get; set; } = "#000000";
    public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Left;
    public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Top;
}
