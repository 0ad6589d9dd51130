/*
 * Describes one piece of composed text, whose Kind chooses which of the static text, field name,
 * counter or date settings applies, with transformations attached.
 */
using System;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Core.Models;

/// <summary>
/// Represents a segment of text content that can include variables (fields, counters, dates).
/// </summary>
public class ContentSegment
{
    public ContentSegmentKind Kind { get; set; }
    public string StaticText { get; set; } = string.Empty;
    /// <summary>
    /// Null when unset, like Counter and DateTime, whereas StaticText and Label default to empty.
    /// </summary>
    public string? FieldName { get; set; }
    public CounterSerialization? Counter { get; set; }
    public DateTimeOverride? DateTime { get; set; }
    /// <summary>
    /// Each new segment gets its own set by default.
    /// </summary>
    public TransformationSet Transformations { get; set; } = new TransformationSet();
    public string Label { get; set; } = string.Empty;
}
