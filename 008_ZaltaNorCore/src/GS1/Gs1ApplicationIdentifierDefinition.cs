namespace ZaltaNor.Core.GS1
{
    /// <summary>
    /// Metadata for a GS1 Application Identifier (AI).
    /// </summary>
    /// <param name="AI">The numeric Application Identifier string (e.g. "01", "15").</param>
    /// <param name="Name">Short name for the AI (e.g. "GTIN", "Expiry Date").</param>
    /// <param name="DataTitle">Human-readable title shown in printed labels and GS1 documents.</param>
    /// <param name="MinLength">Minimum number of characters the data field may contain.</param>
    /// <param name="MaxLength">Maximum number of characters the data field may contain.</param>
    /// <param name="IsFixedLength">
    /// True when the data field occupies exactly <see cref="MaxLength"/> characters;
    /// false for variable-length fields that end with an FNC1 separator in raw GS1-128 data strings.
    /// </param>
    /// <param name="IsNumericOnly">
    /// True when the data field must contain only ASCII digit characters (0-9).
    /// False for AIs that permit alphanumeric data (e.g. lot numbers, serial numbers).
    /// </param>
    public sealed record Gs1ApplicationIdentifierDefinition(
        string AI,
        string Name,
        string DataTitle,
        int    MinLength,
        int    MaxLength,
        bool   IsFixedLength,
        bool   IsNumericOnly);
}
