using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ZaltaNor.Core.Models;

namespace ZaltaNor.PrintStation.Services;

/// <summary>
/// Finds the catalogue record a scanner reported. Files are fetched once and searched in memory; sources
/// that accept a parameter are asked per scan, so the record always reflects the database at that moment.
/// </summary>
public sealed class ScanCatalog
{
    /// <summary>
    /// Applies only to whole-table SQL copies; file sources are checked by their write time
    /// instead.
    /// </summary>
    public static readonly TimeSpan SqlCacheLifetime = TimeSpan.FromMinutes(5);
    private static readonly Regex CodeParameter = new(@"@code\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly Func<DataSourceDefinition, Task<DataTable>> _loadAll;
    private readonly Func<DataSourceDefinition, string, Task<DataTable>> _queryByCode;
    private readonly Func<DateTime> _now;
    private DataTable? _table;
    private string? _tableKey;
    private DateTime _loadedAt;
    private DateTime? _fileStamp;

    /// <param name="loadAll">
    /// Loads the whole source.
    /// </param>
    public ScanCatalog(
        Func<DataSourceDefinition, Task<DataTable>> loadAll,
        Func<DataSourceDefinition, string, Task<DataTable>> queryByCode,
        Func<DateTime>? now = null)
    {
        _loadAll = loadAll;
        _queryByCode = queryByCode;
        // Injectable so the SQL age check can be driven by a fixed clock.
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>
    /// When the cached table was loaded. Null before the first load and after <see cref="Invalidate"/>, but
    /// survives a failed reload, so the operator can tell the data on screen is from before whatever went wrong.
    /// </summary>
    public DateTime? LoadedAt => _table is null ? null : _loadedAt;

    /// <summary>The cached table, for previewing a source before enabling the scanner. Null until the first scan.</summary>
    public DataTable? Table => _table;

    /// <summary>
    /// Builds a result around a row the caller already holds, for listing them. It goes through the same
    /// code mapping, value trimming and column-order logic as a scan, so what the operator sees and what
    /// selecting one bakes into the label cannot diverge.
    /// </summary>
    public static ScanLookup FromRow(DataTable table, DataRow row, string code) =>
        FromRows(code, table, new() { row }, null);

    /// <summary>Records in the cached table. Zero until the first successful load, and while cleared.</summary>
    public int RecordCount => _table?.Rows.Count ?? 0;

    /// <summary>
    /// Field names of the cached table, in column order, for the operator to browse. Empty until the first
    /// load, and while cleared.
    /// </summary>
    public IReadOnlyList<string> Columns => _table?.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList() ?? new();

    /// <summary>True where each scan asks the source for one record rather than searching a table held here.</summary>
    public static bool QueriesPerScan(DataSourceDefinition source) =>
        source.Type == DataSourceType.Sql && CodeParameter.IsMatch(source.Query ?? "");

    /// <summary>
    /// Clearing the key as well as the table forces the next refresh to load, whatever the source
    /// is.
    /// </summary>
    public void Invalidate()
    {
        _table = null;
        _tableKey = null;
    }

    /// <summary>
    /// Reloads the source when its configuration has changed, a file was rewritten on disk, or a SQL copy
    /// is older than <see cref="SqlCacheLifetime"/>.
    /// </summary>
    /// <returns>The reason a new copy could not be read, or null when there is nothing to report.</returns>
    public async Task<string?> RefreshAsync(DataSourceDefinition source)
    {
        // Per-scan sources keep no table, so there is nothing to refresh and no warning to give.
        if (QueriesPerScan(source)) return null;

        var key = KeyOf(source);
        // Null for SQL sources and for files that are missing or unreadable, so a file that
        // vanishes also counts as changed.
        var stamp = FileStamp(source);
        var stale = _table is null || _tableKey != key
            || (IsFile(source) && stamp != _fileStamp)
            // A SQL copy can fall out of date with nothing to indicate it, so it is re-read once it has aged.
            || (source.Type == DataSourceType.Sql && _now() - _loadedAt > SqlCacheLifetime);
        if (!stale) return null;

        try
        {
            _table = await _loadAll(source);
            _tableKey = key;
            _loadedAt = _now();
            // The stamp is taken before loading, so a write during the load is picked up by the
            // next refresh.
            _fileStamp = stamp;
            return null;
        }
        catch (Exception ex) when (_table is not null && _tableKey == key)
        {
            // Keep the last good copy: a database briefly away should not stop labels the data was
            // loaded for. The operator is told instead of the data being silently left in the past.
            return ex.Message;
        }
    }

    public async Task<ScanLookup> FindAsync(DataSourceDefinition source, string? codeColumn, string code)
    {
        // Scanners often append whitespace or a newline, so the code is trimmed before matching.
        code = (code ?? "").Trim();
        if (code.Length == 0) return ScanLookup.NotFound(code, null);

        if (QueriesPerScan(source))
        {
            // Matching is left to the query, so the code column is not consulted here.
            var result = await _queryByCode(source, code);
            return FromRows(code, result, result.Rows.Cast<DataRow>().ToList(), null);
        }

        var warning = await RefreshAsync(source);
        // Not null here: a failed load with no usable copy has already thrown out of RefreshAsync.
        var table = _table!;
        if (string.IsNullOrWhiteSpace(codeColumn) || !table.Columns.Contains(codeColumn))
            return ScanLookup.ColumnMissing(code, codeColumn ?? "", warning);

        var column = table.Columns[codeColumn]!;
        var rows = table.Rows.Cast<DataRow>()
            .Where(r => string.Equals(Cell(r, column).Trim(), code, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Only tried after an exact match fails, so "00123" still prefers a cell holding exactly
        // "00123".
        if (rows.Count == 0 && IsDigits(code))
        {
            // Scanners that drop leading zeros otherwise report not-found rather than ambiguous.
            var bare = code.TrimStart('0');
            rows = table.Rows.Cast<DataRow>()
                .Where(r => { var v = Cell(r, column).Trim(); return IsDigits(v) && v.TrimStart('0') == bare; })
                .ToList();
        }

        return FromRows(code, table, rows, warning);
    }

    private static ScanLookup FromRows(string code, DataTable table, List<DataRow> rows, string? warning)
    {
        if (rows.Count == 0) return ScanLookup.NotFound(code, warning);
        // Ambiguity is reported rather than resolved — arbitrarily printing whichever record came first
        // would label the wrong item with no sign anything happened.
        if (rows.Count > 1) return ScanLookup.Ambiguous(code, rows.Count, warning);

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Names are trimmed and compared case-insensitively, so columns differing only in case or
        // padding collapse to one entry, the later one winning.
        foreach (DataColumn c in table.Columns) values[c.ColumnName.Trim()] = Cell(rows[0], c).Trim();
        var columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName.Trim()).ToList();
        return ScanLookup.Found(code, values, columns, warning);
    }

    /// <summary>
    /// DBNull renders as an empty string, so empty cells match and display as empty.
    /// </summary>
    private static string Cell(DataRow row, DataColumn column) => row[column]?.ToString() ?? "";

    /// <summary>
    /// Only ASCII digits count, so other numeral scripts never take the leading-zero path.
    /// </summary>
    private static bool IsDigits(string s) => s.Length > 0 && s.All(char.IsAsciiDigit);

    private static bool IsFile(DataSourceDefinition s) =>
        s.Type is DataSourceType.Csv or DataSourceType.Excel;

    private static DateTime? FileStamp(DataSourceDefinition s)
    {
        if (!IsFile(s) || string.IsNullOrWhiteSpace(s.FilePath)) return null;
        try { return File.Exists(s.FilePath) ? File.GetLastWriteTimeUtc(s.FilePath) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    private static string KeyOf(DataSourceDefinition s) =>
        string.Join('\u001F', s.Type, s.FilePath, s.SheetName, s.HasHeaderRow, s.Encoding, s.CsvDelimiter,
            s.ConnectionString, s.Query);
}
