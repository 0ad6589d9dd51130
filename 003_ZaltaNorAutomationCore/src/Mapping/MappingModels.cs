using System.Text.Json.Serialization;

namespace ZaltaNor.Automation.Core.Mapping;

/// <summary>Which source rows are eligible for printing at all.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<DataMode>))]
public enum DataMode
{
    /// <summary>Rows still awaiting print — the intent behind <c>isDone = 0</c>.</summary>
    Remaining,

    /// <summary>A fixed batch: the rows whose IDs are listed.</summary>
    Listed,
}

/// <summary>
/// A comparison applied to one source field, as named in an <c>if</c> rule.
/// </summary>
public enum ConditionOperator
{
    /// <summary>Trimmed, case-insensitive equality.</summary>
    Equals,

    /// <summary>Negation of <see cref="Equals"/>.</summary>
    NotEquals,

    /// <summary>Ordinal, case-sensitive substring match.</summary>
    Contains,

    /// <summary>Ordinal, case-sensitive prefix match.</summary>
    StartsWith,

    /// <summary>Ordinal, case-sensitive suffix match.</summary>
    EndsWith,

    /// <summary>True for a missing field or one that trims to empty.</summary>
    IsEmpty,

    /// <summary>Negation of <see cref="IsEmpty"/>.</summary>
    IsNotEmpty,
}

/// <summary>What one row came out as.</summary>
public enum MappingOutcome
{
    /// <summary>Values were produced; the row should print.</summary>
    Mapped,

    /// <summary>No output and no reviewable problem — e.g. nothing to print.</summary>
    Skipped,

    /// <summary>No output; <c>Failure</c> is a persistent review reason.</summary>
    Failed,
}
