/*
 * Reads one sheet of a workbook into a DataTable whose values are all strings. The file is opened
 * read-only while other processes may keep it open for writing. The reader moves to the sheet
 * whose name matches case-insensitively, or stays on the first sheet. With a header, the first
 * non-blank row names the columns up to its last non-blank cell. Without one, columns are added as
 * wider rows appear and are named through CsvDataProvider.AddColumn.
 */
using System.Data;
using System.Globalization;
using System.Text;
using ExcelDataReader;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Data;

/// <summary>
/// Reads one sheet of an Excel workbook (.xlsx or .xls) through ExcelDataReader: the named sheet
/// or the first, a header row or Column1..n names, every value as a string; empty rows are skipped.
/// </summary>
public sealed class ExcelDataProvider : IDataProvider
{
    public Task<DataTable> GetDataAsync(DataSourceDefinition definition) => Task.FromResult(Read(definition, int.MaxValue));

    public Task<IReadOnlyList<string>> GetColumnNamesAsync(DataSourceDefinition definition) =>
        Task.FromResult<IReadOnlyList<string>>(Read(definition, 0).Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList());

    private static DataTable Read(DataSourceDefinition definition, int maxRows)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (string.IsNullOrWhiteSpace(definition.FilePath))
            throw new InvalidOperationException("The Excel data source has no file path.");

        // Older .xls workbooks name their text in Windows code pages.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var stream = File.Open(definition.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ExcelReaderFactory.CreateReader(stream);

        if (!string.IsNullOrWhiteSpace(definition.SheetName))
        {
            // Each NextResult moves to the next sheet, and running out of sheets throws. Only the
            // requested name is trimmed, not the sheet's own name.
            while (!string.Equals(reader.Name, definition.SheetName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                if (!reader.NextResult())
                    throw new InvalidOperationException($"The workbook has no sheet '{definition.SheetName}'.");
            }
        }

        var table = new DataTable();
        var header = definition.HasHeaderRow;
        while (reader.Read())
        {
            var cells = new string[reader.FieldCount];
            for (var i = 0; i < cells.Length; i++)
            {
                // Numbers and dates are formatted in the current thread culture, and a null cell
                // becomes an empty string.
                cells[i] = Convert.ToString(reader.GetValue(i), CultureInfo.CurrentCulture) ?? string.Empty;
            }
            // Blank rows are skipped before the header as well, so the header is the first
            // non-blank row.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;

            if (header)
            {
                // Columns end at the last named header cell.
                var count = Array.FindLastIndex(cells, c => !string.IsNullOrWhiteSpace(c)) + 1;
                for (var i = 0; i < count; i++) CsvDataProvider.AddColumn(table, cells[i].Trim());
                header = false;
                continue;
            }
            // The limit is checked only after the header, so with maxRows 0 a header still yields
            // its columns. Without a header, the first data row stops the loop before any column
            // is added.
            if (table.Rows.Count >= maxRows) break;

            if (!definition.HasHeaderRow)
            {
                // For example, cells ["a", "", "b", ""] give a count of 3, so the table gets
                // Column1 to Column3.
                var count = Array.FindLastIndex(cells, c => !string.IsNullOrWhiteSpace(c)) + 1;
                while (table.Columns.Count < count) CsvDataProvider.AddColumn(table, string.Empty);
            }
            var row = table.NewRow();
            // Cells past the last column are dropped, which happens with a header, and short rows
            // are padded with empty strings.
            for (var i = 0; i < table.Columns.Count; i++) row[i] = i < cells.Length ? cells[i] : string.Empty;
            table.Rows.Add(row);
        }
        return table;
    }
}
