using System.Data;
using System.Globalization;
using System.Text;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Data;

/// <summary>
/// Reads delimited text files: quoted fields with doubled quotes and line breaks inside them,
/// the delimiter given or detected from the first line, a header row or Column1..n names, and
/// the encoding given by name or code page (UTF-8, with byte order marks honoured, when none).
/// </summary>
public sealed class CsvDataProvider : IDataProvider
{
    private static readonly char[] CandidateDelimiters = [';', ',', '\t', '|'];

    public Task<DataTable> GetDataAsync(DataSourceDefinition definition) =>
        Task.FromResult(PreviewData(definition, int.MaxValue));

    public Task<IReadOnlyList<string>> GetColumnNamesAsync(DataSourceDefinition definition) =>
        Task.FromResult<IReadOnlyList<string>>(PreviewData(definition, 0).Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList());

    /// <summary>The file's columns and at most <paramref name="maxRows"/> of its rows, every value a string.</summary>
    public static DataTable PreviewData(DataSourceDefinition definition, int maxRows)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (string.IsNullOrWhiteSpace(definition.FilePath))
            throw new InvalidOperationException("The CSV data source has no file path.");

        string text;
        using (var reader = new StreamReader(definition.FilePath, ResolveEncoding(definition.Encoding), detectEncodingFromByteOrderMarks: true))
        {
            text = reader.ReadToEnd();
        }

        var delimiter = ResolveDelimiter(definition.CsvDelimiter, text);
        var records = ParseRecords(text, delimiter, out _).Where(r => !(r.Count == 1 && r[0].Length == 0)).ToList();

        var table = new DataTable();
        var first = 0;
        if (definition.HasHeaderRow && records.Count > 0)
        {
            foreach (var name in records[0]) AddColumn(table, name.Trim());
            first = 1;
        }

        for (var i = first; i < records.Count && table.Rows.Count < maxRows; i++)
        {
            var record = records[i];
            while (table.Columns.Count < record.Count) AddColumn(table, string.Empty);
            var row = table.NewRow();
            for (var c = 0; c < table.Columns.Count; c++)
            {
                row[c] = c < record.Count ? record[c] : string.Empty;
            }
            table.Rows.Add(row);
        }

        // A file without a header still shows its columns when no row is read.
        if (!definition.HasHeaderRow && table.Columns.Count == 0 && records.Count > 0)
        {
            while (table.Columns.Count < records[0].Count) AddColumn(table, string.Empty);
        }
        return table;
    }

    /// <summary>
    /// Whether an exporter has finished writing the file: <see cref="CsvCompleteness.Complete"/>
    /// when it ends with a line break outside quotes; <see cref="CsvCompleteness.CompleteWithoutLineBreak"/>
    /// when the last row has as many fields as the first (it may still be cut inside its last
    /// field, which can't be told); otherwise <see cref="CsvCompleteness.Incomplete"/>.
    /// </summary>
    public static CsvCompleteness CheckCompleteness(byte[] content, string? delimiter, bool hasHeader)
    {
        ArgumentNullException.ThrowIfNull(content);
        string text;
        using (var reader = new StreamReader(new MemoryStream(content), Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
        {
            text = reader.ReadToEnd();
        }
        if (text.Length == 0) return CsvCompleteness.Incomplete;

        var records = ParseRecords(text, ResolveDelimiter(delimiter, text), out var openQuote);
        if (openQuote) return CsvCompleteness.Incomplete;
        if (text[^1] is '\n' or '\r') return CsvCompleteness.Complete;

        // A lone header without a line break may be cut; a lone data row has nothing to compare with.
        if (records.Count == 1) return hasHeader ? CsvCompleteness.Incomplete : CsvCompleteness.CompleteWithoutLineBreak;
        return records[^1].Count == records[0].Count ? CsvCompleteness.CompleteWithoutLineBreak : CsvCompleteness.Incomplete;
    }

    /// <summary>Adds a string column; a blank name becomes "Column{n}", a repeated one gets "_2", "_3"...</summary>
    internal static void AddColumn(DataTable table, string name)
    {
        if (name.Length == 0) name = "Column" + (table.Columns.Count + 1).ToString(CultureInfo.InvariantCulture);
        var unique = name;
        for (var n = 2; table.Columns.Contains(unique); n++) unique = name + "_" + n.ToString(CultureInfo.InvariantCulture);
        table.Columns.Add(unique, typeof(string));
    }

    internal static Encoding ResolveEncoding(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return new UTF8Encoding(false);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return int.TryParse(name.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var codePage)
            ? Encoding.GetEncoding(codePage)
            : Encoding.GetEncoding(name.Trim());
    }

    /// <summary>The given delimiter ("\t" written out means a tab), or the candidate most frequent in the first line.</summary>
    private static char ResolveDelimiter(string? delimiter, string text)
    {
        if (!string.IsNullOrEmpty(delimiter)) return delimiter == "\\t" ? '\t' : delimiter[0];
        var end = text.IndexOfAny(['\r', '\n']);
        var firstLine = end < 0 ? text : text[..end];
        var best = CandidateDelimiters.MaxBy(c => firstLine.Count(ch => ch == c));
        return firstLine.Contains(best) ? best : ',';
    }

    /// <summary>Splits the text into records of fields; <paramref name="openQuote"/> tells whether it ends inside quotes.</summary>
    private static List<List<string>> ParseRecords(string text, char delimiter, out bool openQuote)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        var pending = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            pending = true;
            if (inQuotes)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else inQuotes = false;
            }
            else if (c == '"' && field.Length == 0) inQuotes = true;
            else if (c == delimiter) { record.Add(field.ToString()); field.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                record.Add(field.ToString());
                field.Clear();
                records.Add(record);
                record = new List<string>();
                pending = false;
            }
            else field.Append(c);
        }

        if (pending)
        {
            record.Add(field.ToString());
            records.Add(record);
        }
        openQuote = inQuotes;
        return records;
    }
}
