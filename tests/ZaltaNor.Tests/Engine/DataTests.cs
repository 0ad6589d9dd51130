/*
 * Exercises the engine's data side. The factory's CSV, Excel and SQL providers read real files and
 * a SQLite database into DataTables. A completeness check tells a finished CSV from one still
 * being written. Content-source evaluation runs segments through their transformations and
 * advances counters. Placeholder helpers merge and resolve values, and counter previews cover
 * numeric, letter and hex sequences. WriteWorkbook builds the .xlsx the Excel test reads.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Tests.TestSupport;

namespace ZaltaNor.Tests.Engine;

public class DataTests
{
    /// <summary>
    /// .NET does not ship code page 1250 by default, so it is taken from the CodePages provider to
    /// write the file in that encoding.
    /// </summary>
    private static readonly Encoding Windows1250 = CodePagesEncodingProvider.Instance.GetEncoding(1250)!;

    [Fact]
    public async Task Csv_reads_quotes_the_detected_delimiter_a_header_and_the_given_encoding()
    {
        var path = Path.Combine(TestEnvironment.NewTempFolder("csv"), "parts.csv");
        // The file holds a header, a quoted field with the delimiter inside, a blank line and a
        // doubled quote. The expected result is two rows, without the blank line, with "" read as
        // one quote.
        File.WriteAllText(path, "Název;Množství\r\n\"Šroub; M6\";10\r\n\r\nMatice;\"2\"\"\"\r\n", Windows1250);
        // No delimiter is set, so the semicolon has to be detected.
        var definition = new DataSourceDefinition { Type = DataSourceType.Csv, FilePath = path, Encoding = "windows-1250" };

        var table = await new DataProviderFactory().CreateProvider(DataSourceType.Csv).GetDataAsync(definition);
        Assert.Equal(["Název", "Množství"], table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal("Šroub; M6", table.Rows[0][0]);
        Assert.Equal("2\"", table.Rows[1][1]);

        definition.HasHeaderRow = false;
        definition.CsvDelimiter = ",";
        definition.Encoding = "1250";
        // The second read has no header and uses a comma delimiter, so each whole line becomes one
        // Column1 value. The encoding is given by number this time, and the preview stops after 2
        // rows.
        table = CsvDataProvider.PreviewData(definition, 2);
        Assert.Equal("Column1", table.Columns[0].ColumnName);
        Assert.Equal("Název;Množství", table.Rows[0][0]);
        Assert.Equal(2, table.Rows.Count);
    }

    [Fact]
    public void Csv_completeness_tells_a_finished_file_from_one_still_being_written()
    {
        static CsvCompleteness Check(string text, bool header = true) => CsvDataProvider.CheckCompleteness(Encoding.UTF8.GetBytes(text), null, header);

        // A line break inside quotes belongs to the field, so this file still ends cleanly and
        // counts as Complete.
        Assert.Equal(CsvCompleteness.Complete, Check("a;b\n1;2\n"));
        Assert.Equal(CsvCompleteness.Complete, Check("a;b\r\n\"x\ny\";2\r\n"));
        // Every field of the last row is there, but the final line break is missing.
        Assert.Equal(CsvCompleteness.CompleteWithoutLineBreak, Check("a;b\n1;2"));
        // The last row has fewer fields than the header.
        Assert.Equal(CsvCompleteness.Incomplete, Check("a;b\n1"));
        // An unclosed quote counts as Incomplete.
        Assert.Equal(CsvCompleteness.Incomplete, Check("a;b\n\"1;2\n"));
        // A header with no data row counts as Incomplete, while the same line without a header
        // counts as a data row.
        Assert.Equal(CsvCompleteness.Incomplete, Check("a;b"));
        Assert.Equal(CsvCompleteness.CompleteWithoutLineBreak, Check("1;2", header: false));
        // Empty input counts as Incomplete.
        Assert.Equal(CsvCompleteness.Incomplete, Check(""));
    }

    [Fact]
    public async Task Excel_reads_the_named_sheet_of_a_workbook()
    {
        var path = Path.Combine(TestEnvironment.NewTempFolder("xlsx"), "book.xlsx");
        // The Parts sheet holds an empty row between two data rows, and 3.5 is written as a number
        // cell.
        WriteWorkbook(path, ("First", [["Other"], ["x"]]), ("Parts", [["Code", "Qty"], ["A-1", "12"], [], ["B-2", "3.5"]]));
        // Asking for "parts" must still find the sheet named Parts.
        var definition = new DataSourceDefinition { Type = DataSourceType.Excel, FilePath = path, SheetName = "parts" };
        var provider = new DataProviderFactory().CreateProvider(DataSourceType.Excel);

        var table = await provider.GetDataAsync(definition);

        Assert.Equal(["Code", "Qty"], await provider.GetColumnNamesAsync(definition));
        // The empty row is skipped, leaving two rows.
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal("A-1", table.Rows[0]["Code"]);
        // The number cell comes back as text in the current culture, so the expected value is
        // built the same way.
        Assert.Equal(3.5.ToString(CultureInfo.CurrentCulture), table.Rows[1]["Qty"]);
        definition.SheetName = "Missing";
        // A sheet name that matches no sheet throws instead of returning an empty table.
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.GetDataAsync(definition));
    }

    [Fact]
    public async Task Sql_binds_the_parameter_and_a_faulty_query_surfaces()
    {
        EngineTestKit.OpenTrial();
        var connection = "Data Source=" + Path.Combine(TestEnvironment.NewTempFolder("sql"), "items.db");
        // The database is created and closed before the provider opens its own connection from the
        // same string.
        await using (var db = new SqliteConnection(connection))
        {
            await db.OpenAsync();
            var create = db.CreateCommand();
            create.CommandText = "CREATE TABLE Items (Code TEXT, Name TEXT, Qty INTEGER); INSERT INTO Items VALUES ('A1', 'Bolt', 5), ('B2', 'Nut', NULL);";
            await create.ExecuteNonQueryAsync();
        }
        var definition = new DataSourceDefinition { Type = DataSourceType.Sql, ConnectionString = connection, Query = "SELECT Name, Qty FROM Items WHERE Code = @code" };

        // The @code value is bound as a parameter, so only row B2 comes back.
        var table = await new SqlDataProvider(SqliteFactory.Instance).GetDataAsync(definition, new Dictionary<string, object?> { ["@code"] = "B2" });

        Assert.Single(table.Rows.Cast<DataRow>());
        Assert.Equal("Nut", table.Rows[0]["Name"]);
        // A NULL column reads back as an empty string.
        Assert.Equal(string.Empty, table.Rows[0]["Qty"]);
        definition.Query = "SELECT Nothing FROM Missing";
        // A query on a missing table surfaces as a DbException. This time the SQL provider comes
        // from the factory built with the SQLite factory.
        await Assert.ThrowsAnyAsync<DbException>(() => new DataProviderFactory(SqliteFactory.Instance).CreateProvider(DataSourceType.Sql).GetDataAsync(definition));
    }

    [Fact]
    public void A_content_chain_joins_its_segments_through_their_transformations_and_counts_on()
    {
        var counter = new CounterSerialization { InitialValue = "0098", CurrentValue = "0098" };
        var source = new ContentSource
        {
            Segments =
            {
                new() { Kind = ContentSegmentKind.Static, StaticText = "7", Transformations = { CharacterCount = new() { Minimum = 3 } } },
                new() { Kind = ContentSegmentKind.DataField, FieldName = "Batch", Transformations = { SearchReplace = { new() { Search = " ", Replacement = "" } }, Truncation = new() { Count = 2 } } },
                new() { Kind = ContentSegmentKind.Counter, Counter = counter },
                new() { Kind = ContentSegmentKind.SystemVariable, DateTime = new() { Format = "yyyyMMdd", OffsetDays = 1 } },
                new() { Kind = ContentSegmentKind.PromptField, FieldName = "Note", Transformations = { Suppression = new() { CompareTo = "none" } } },
                new() { Kind = ContentSegmentKind.DataField, FieldName = "Qty", Transformations = { Offset = new() { Amount = -10 }, PrefixSuffix = new() { Prefix = "/" } } },
            },
        };
        var values = new Dictionary<string, string> { ["Batch"] = "AB 12 34", ["Note"] = "NONE", ["Qty"] = "003" };
        var tomorrow = DateTime.Now.AddDays(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        // The chain is evaluated as follows. "7" is padded to at least 3 characters, giving 007.
        // "AB 12 34" loses its spaces and Count 2 trims "AB1234" to AB12. The counter gives 0098
        // and the date gives tomorrow. "NONE" is suppressed because it matches "none" regardless
        // of case. "003" − 10 gives -07, and the prefix makes it /-07.
        Assert.Equal($"007AB120098{tomorrow}/-07", ContentSourceEvaluator.Evaluate(source, values));
        // AdvanceCounters moves CurrentValue from 0098 to 0099, keeping the four-digit width.
        ContentSourceEvaluator.AdvanceCounters(source);
        Assert.Equal("0099", counter.CurrentValue);
        // With no values, Batch and Note yield nothing and Qty yields only its prefix "/".
        Assert.Equal("007" + "0099" + tomorrow + "/", ContentSourceEvaluator.Evaluate(source, null));

        // A date offset keeps a date-only field in its ISO form.
        var due = new ContentSource { Segments = { new() { Kind = ContentSegmentKind.DataField, FieldName = "Due", Transformations = { Offset = new() { Amount = 1, Unit = OffsetUnit.Days } } } } };
        // 2024-01-31 plus one day rolls into February: 2024-02-01.
        Assert.Equal("2024-02-01", ContentSourceEvaluator.Evaluate(due, new Dictionary<string, string> { ["Due"] = "2024-01-31" }));
    }

    [Fact]
    public void Placeholders_fill_values_counters_and_element_names()
    {
        var document = new LabelDocument
        {
            PromptFields = { new PromptField { Name = "Shift", DefaultValue = "B" } },
            Elements = { new TextElement { Name = "Title", Content = "Lot {Lot}/{Shift}" } },
        };

        // The lower-case key "lot" fills {Lot}, and Shift, absent from the values, takes its
        // prompt default B. The result is keyed by element name.
        var merged = PlaceholderHelper.MergePlaceholders(document, new Dictionary<string, string> { ["lot"] = "A17" });

        Assert.Equal("Lot A17/B", merged["Title"]);
        // Double and single braces both resolve to the value. The counter value 7 is padded to 3
        // digits between N and x, and an unknown name stays as written.
        Assert.Equal("A17 A17 N007x {Unknown}", PlaceholderHelper.Resolve("{{Lot}} {Lot} {_Counter} {Unknown}", merged,
            counterValue: 7, counterPrefix: "N", counterSuffix: "x", counterPadding: 3));
        // {_DatumCas} resolves to the date, here shifted one year ahead and formatted as yyyy.
        Assert.Equal(DateTime.Now.AddYears(1).ToString("yyyy", CultureInfo.InvariantCulture),
            PlaceholderHelper.Resolve("{_DatumCas}", null, dateEnabled: true, dateOffsetYears: 1, dateFormat: "yyyy"));
    }

    [Fact]
    public void Counters_preview_numeric_and_letter_sequences()
    {
        // The numeric counter 08 counts up while keeping two digits, and the prefix goes in front:
        // S-08, S-09, S-10.
        Assert.Equal(["S-08", "S-09", "S-10"], CounterSerializer.Preview(new CounterSerialization { CurrentValue = "08", Prefix = "S-" }, 3));
        // Alphabetic counting carries like digits, so AZ is followed by BA.
        Assert.Equal(["AY", "AZ", "BA"], CounterSerializer.Preview(new CounterSerialization { CurrentValue = "AY", Method = SerializationMethod.Alphabetic }, 3));
        // Hexadecimal steps of 2 take 0x0f to 0x11, written in lower case.
        Assert.Equal(["0f", "11"], CounterSerializer.Preview(new CounterSerialization { CurrentValue = "0f", IncrementBy = 2, Method = SerializationMethod.Hexadecimal, Letters = SerializationLetterSet.Lowercase }, 2));
        // Counting down from 3, the step past the limit 1 wraps back to the initial value 3.
        Assert.Equal(["3", "2", "1", "3"], CounterSerializer.Preview(new CounterSerialization { InitialValue = "3", CurrentValue = "3", Direction = SerializationDirection.Decrement, ResetLimit = "1" }, 4));

        var letters = new CounterSerialization { Method = SerializationMethod.Alphabetic, Letters = SerializationLetterSet.Lowercase };
        // With the lower-case letter set, capitals are not valid values, and the default start
        // value is "a".
        Assert.False(CounterSerializer.IsValueValidForMethod("AB", letters));
        Assert.True(CounterSerializer.IsValueValidForMethod("ab", letters));
        Assert.Equal("a", CounterSerializer.GetDefaultStartValue(letters));
    }

    /// <summary>A minimal .xlsx: each sheet's rows as inline strings, numbers as numbers.</summary>
    private static void WriteWorkbook(string path, params (string Name, string[][] Rows)[] sheets)
    {
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Part(string name, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }
        // Sheets are numbered from 1. Sheet i gets relationship rId{i} and part
        // worksheets/sheet{i}.xml in every part below.
        var range = Enumerable.Range(1, sheets.Length).ToList();
        // The content types, the package relationships, the workbook listing each sheet's name,
        // and the workbook relationships tie each named sheet to its part.
        Part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
            + string.Concat(range.Select(i => $"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) + "</Types>");
        Part("_rels/.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Part("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets>" + string.Concat(range.Select(i => $"<sheet name=\"{sheets[i - 1].Name}\" sheetId=\"{i}\" r:id=\"rId{i}\"/>")) + "</sheets></workbook>");
        Part("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + string.Concat(range.Select(i => $"<Relationship Id=\"rId{i}\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>")) + "</Relationships>");
        foreach (var i in range)
        {
            // A cell reference is a column letter counted from A plus the row number, so each row
            // may hold at most 26 cells. A value that parses as an invariant-culture number goes
            // into <v>, and anything else becomes an inline string. An empty row becomes an empty
            // <row> element.
            var rows = sheets[i - 1].Rows.Select((cells, r) => $"<row r=\"{r + 1}\">" + string.Concat(cells.Select((v, c) =>
                double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    ? $"<c r=\"{(char)('A' + c)}{r + 1}\"><v>{v}</v></c>"
                    : $"<c r=\"{(char)('A' + c)}{r + 1}\" t=\"inlineStr\"><is><t>{v}</t></is></c>")) + "</row>");
            Part($"xl/worksheets/sheet{i}.xml", $"<worksheet xmlns=\"{main}\"><sheetData>{string.Concat(rows)}</sheetData></worksheet>");
        }
    }
}
