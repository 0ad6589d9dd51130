/*
 * Pairs a GS1 application identifier with its value as an immutable record.
 */
using System.Text.Json.Serialization;

namespace ZaltaNor.Core.Models;

public sealed record Gs1DataField
{
    public string AI { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}
