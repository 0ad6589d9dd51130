/*
 * Describes the outcome of looking up one scanned code; each factory fixes the status and empties
 * the fields that do not apply, and every one passes the warning through unchanged.
 */
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;

namespace ZaltaNor.PrintStation.Services;

/// <summary>The result of looking up one scanned code.</summary>
public sealed record ScanLookup(
    ScanLookupStatus Status,
    string Code,
    IReadOnlyDictionary<string, string>? Record,
    IReadOnlyList<string> Columns,
    int MatchCount,
    string? MissingColumn,
    string? Warning)
{
    /// <summary>
    /// The only outcome that carries a row and its column names; MatchCount is fixed at 1.
    /// </summary>
    public static ScanLookup Found(string code, IReadOnlyDictionary<string, string> record,
        IReadOnlyList<string> columns, string? warning) =>
        new(ScanLookupStatus.Found, code, record, columns, 1, null, warning);

    public static ScanLookup NotFound(string code, string? warning) =>
        new(ScanLookupStatus.NotFound, code, null, Array.Empty<string>(), 0, null, warning);

    /// <summary>
    /// Keeps the number of matching rows in MatchCount but no row, since none was picked.
    /// </summary>
    public static ScanLookup Ambiguous(string code, int count, string? warning) =>
        new(ScanLookupStatus.Ambiguous, code, null, Array.Empty<string>(), count, null, warning);

    /// <summary>
    /// Names the column that was missing; MatchCount stays 0.
    /// </summary>
    public static ScanLookup ColumnMissing(string code, string column, string? warning) =>
        new(ScanLookupStatus.ColumnMissing, code, null, Array.Empty<string>(), 0, column, warning);
}
