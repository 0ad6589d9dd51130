/*
 * A content chain: the segments whose evaluated texts are joined into an element's content,
 * with the counter and date settings a segment may carry.
 */
namespace ZaltaNor.Core.Models;

public class ContentSource
{
    public List<ContentSegment> Segments { get; set; } = new();

    public bool HasSegments => Segments.Count > 0;
}

public enum SerializationDirection { Increment, Decrement }

public enum SerializationMethod { Decimal, Hexadecimal, Alphabetic, Alphanumeric }

public enum SerializationLetterSet { Uppercase, Lowercase }

/// <summary>A counter segment: start and current value, step and the way it counts.</summary>
public class CounterSerialization
{
    public string InitialValue { get; set; } = "1";
    public string CurrentValue { get; set; } = "1";
    public SerializationDirection Direction { get; set; }
    public SerializationMethod Method { get; set; }
    public SerializationLetterSet Letters { get; set; }
    public int IncrementBy { get; set; } = 1;
    /// <summary>Keeps the value's width, padding with the method's zero.</summary>
    public bool PreserveLength { get; set; } = true;
    /// <summary>After this value the counter starts again from <see cref="InitialValue"/>.</summary>
    public string? ResetLimit { get; set; }
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
}

/// <summary>A date segment: today moved by the offsets, in a format.</summary>
public class DateTimeOverride
{
    public string Format { get; set; } = "dd.MM.yyyy";
    public int OffsetDays { get; set; }
    public int OffsetMonths { get; set; }
    public int OffsetYears { get; set; }
}
