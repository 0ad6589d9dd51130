using System.Globalization;
using System.Text;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Data;

/// <summary>
/// Evaluates a content chain: each segment gives its text (static text, a field or prompt value,
/// the counter, today's date), the segment's transformations are applied to it, and the texts are
/// joined in order.
/// </summary>
public static class ContentSourceEvaluator
{
    public static string Evaluate(ContentSource source, IReadOnlyDictionary<string, string>? fieldValues)
    {
        ArgumentNullException.ThrowIfNull(source);
        var text = new StringBuilder();
        foreach (var segment in source.Segments)
        {
            text.Append(TransformationEngine.Apply(SegmentValue(segment, fieldValues), segment.Transformations));
        }
        return text.ToString();
    }

    /// <summary>Moves every counter segment of the chain on by one step; null or no counters do nothing.</summary>
    public static void AdvanceCounters(ContentSource? source)
    {
        if (source is null) return;
        foreach (var segment in source.Segments)
        {
            if (segment.Kind == ContentSegmentKind.Counter && segment.Counter is not null)
            {
                segment.Counter.CurrentValue = CounterSerializer.Next(segment.Counter, segment.Counter.CurrentValue);
            }
        }
    }

    private static string SegmentValue(ContentSegment segment, IReadOnlyDictionary<string, string>? fieldValues)
    {
        switch (segment.Kind)
        {
            case ContentSegmentKind.Static:
                return segment.StaticText;
            case ContentSegmentKind.Counter:
                return segment.Counter is null ? string.Empty : CounterSerializer.Format(segment.Counter, segment.Counter.CurrentValue);
            case ContentSegmentKind.Date:
                var date = segment.DateTime ?? new DateTimeOverride();
                var format = string.IsNullOrWhiteSpace(date.Format) ? "dd.MM.yyyy" : date.Format;
                return DateTime.Now.AddDays(date.OffsetDays).AddMonths(date.OffsetMonths).AddYears(date.OffsetYears)
                    .ToString(format, CultureInfo.CurrentCulture);
            default:
                // Data fields, prompts, object values, table cells and dictionary values are all
                // looked up by their field name; a missing one is empty.
                return !string.IsNullOrEmpty(segment.FieldName) && fieldValues is not null
                    && fieldValues.TryGetValue(segment.FieldName, out var value) ? value : string.Empty;
        }
    }
}
