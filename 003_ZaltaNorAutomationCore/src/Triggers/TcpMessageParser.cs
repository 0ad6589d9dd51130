namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>
/// Parses one TCP message (a single <c>\n</c>-terminated line or a
/// <c>\n</c>-separated burst) into <see cref="TriggerRow"/>s.
/// </summary>
/// <remarks>
/// The separator is sniffed per message - <c>;</c>, <c>,</c>, <c>\t</c>, or
/// <c>|</c>, whichever appears most often outside quotes in the first line.
/// In a multi-line message the first line is treated as a header when every
/// field of it is non-blank and non-numeric.
/// </remarks>
internal static class TcpMessageParser
{
    private const string RawColumn = "Column1";

    /// <summary>
    /// Parses the burst. <c>systemColumns</c> is added to every row verbatim
    /// on top of the payload's own fields.
    /// </summary>
    public static IReadOnlyList<TriggerRow> Parse(
        string message,
        IReadOnlyDictionary<string, string> systemColumns)
    {
        // Blank lines are dropped, so a trailing "\n" does not turn a single line into a burst.
        string[] lines = SplitLines(message);
        if (lines.Length == 0)
        {
            return Array.Empty<TriggerRow>();
        }

        // The separator comes from the first line alone and is then applied to every line of the
        // message.
        char separator = DetectSeparator(lines[0]);
        IReadOnlyList<string> firstFields = ParseCsvLine(lines[0], separator);
        // A header needs at least one data line below it; a lone line of words stays a positional
        // row.
        if (lines.Length > 1 && LooksLikeHeader(firstFields))
        {
            return ParseWithHeader(lines, firstFields, separator, systemColumns);
        }

        // A single data line stays a positionally-named row.
        if (lines.Length == 1)
        {
            return new[] { ParseSingleLine(firstFields, systemColumns) };
        }

        // Several data lines (no header) - one row holding the raw message
        // verbatim in Column1, never split into positional columns.
        return [ParseRawPayload(message, systemColumns)];
    }

    /// <summary>
    /// The TrimEnd handles a stray "\r" that was not part of a "\r\n" pair.
    /// </summary>
    private static string[] SplitLines(string message) =>
        message.Replace("\r\n", "\n").Split('\n')
            .Select(line => line.TrimEnd('\r'))
            .Where(line => line.Length > 0)
            .ToArray();

    private static IReadOnlyList<TriggerRow> ParseWithHeader(
        string[] lines,
        IReadOnlyList<string> headerFields,
        char separator,
        IReadOnlyDictionary<string, string> systemColumns)
    {
        // Header names are trimmed but values are not; a duplicate header name keeps the value of
        // its last column because keys compare case-insensitively.
        string[] header = headerFields.Select(h => h.Trim()).ToArray();
        // Row keys start at "1" for the first data line, because the header takes index 0.
        var rows = new List<TriggerRow>(lines.Length - 1);

        for (int index = 1; index < lines.Length; index++)
        {
            IReadOnlyList<string> values = ParseCsvLine(lines[index], separator);
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Values beyond the header's width are dropped, and missing trailing values become
            // empty strings.
            for (int column = 0; column < header.Length; column++)
            {
                fields[header[column]] = column < values.Count ? values[column] : string.Empty;
            }

            AddSystemColumns(fields, systemColumns);
            // The row key is the 1-based data line number, formatted with the invariant culture so
            // it is always plain digits.
            rows.Add(new TriggerRow(index.ToString(System.Globalization.CultureInfo.InvariantCulture), fields));
        }

        return rows;
    }

    private static TriggerRow ParseSingleLine(
        IReadOnlyList<string> values,
        IReadOnlyDictionary<string, string> systemColumns)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int column = 0; column < values.Count; column++)
        {
            // Example: "a;b" gives Column1="a" and Column2="b".
            fields["Column" + (column + 1)] = values[column];
        }

        AddSystemColumns(fields, systemColumns);
        return new TriggerRow("1", fields);
    }

    private static TriggerRow ParseRawPayload(
        string message,
        IReadOnlyDictionary<string, string> systemColumns)
    {
        // The untouched message is kept, including its line breaks and any "\r\n".
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [RawColumn] = message,
        };

        AddSystemColumns(fields, systemColumns);
        return new TriggerRow("1", fields);
    }

    /// <summary>
    /// Adds the caller's system columns to one row, overwriting payload
    /// fields of the same name.
    /// </summary>
    private static void AddSystemColumns(
        Dictionary<string, string> fields,
        IReadOnlyDictionary<string, string> systemColumns)
    {
        foreach (KeyValuePair<string, string> pair in systemColumns)
        {
            // System values overwrite payload fields of the same name, so a payload cannot spoof
            // "_File" and similar columns.
            fields[pair.Key] = pair.Value;
        }
    }

    // ---- header / separator sniffing ----

    /// <summary>The first line is a header when every of its fields is non-blank and non-numeric.</summary>
    private static bool LooksLikeHeader(IReadOnlyList<string> candidate)
    {
        if (candidate.Count == 0)
        {
            return false;
        }

        foreach (string field in candidate)
        {
            string value = field.Trim();
            // NumberStyles.Any with the invariant culture also treats "1,000", "$5" and "1e3" as
            // numeric, so a line containing any of these is not a header.
            if (value.Length == 0 || double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The separator with the highest occurrence count in the line (outside quotes); the earliest candidate on a tie, <c>,</c> when none occurs.</summary>
    private static char DetectSeparator(string firstLine)
    {
        ReadOnlySpan<char> candidates = [';', ',', '\t', '|'];
        Span<int> counts = stackalloc int[4];
        bool inQuotes = false;

        foreach (char ch in firstLine)
        {
            // An unbalanced quote hides the rest of the line from counting.
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (inQuotes)
            {
                continue;
            }

            for (int index = 0; index < candidates.Length; index++)
            {
                if (ch == candidates[index])
                {
                    counts[index]++;
                    break;
                }
            }
        }

        // Highest count wins; on a tie the earliest candidate is kept, and
        // with no separator at all the line is treated as comma-separated.
        int bestIndex = 0;
        int bestCount = counts[0];
        for (int index = 1; index < candidates.Length; index++)
        {
            // A strict > keeps the earlier candidate on a tie: "a;b,c" gives ';'.
            if (counts[index] > bestCount)
            {
                bestCount = counts[index];
                bestIndex = index;
            }
        }

        return bestCount == 0 ? ',' : candidates[bestIndex];
    }

    /// <summary>RFC-4180-style field split: a <c>"</c> toggles quotes; inside quotes a doubled <c>""</c> is a literal <c>"</c>.</summary>
    private static IReadOnlyList<string> ParseCsvLine(string line, char separator)
    {
        var fields = new List<string>();
        var current = new System.Text.StringBuilder();
        bool inQuotes = false;
        int index = 0;

        while (index < line.Length)
        {
            char ch = line[index];

            if (inQuotes)
            {
                if (ch == '"')
                {
                    // Inside quotes, "" becomes one literal quote: "a""b" gives a"b.
                    if (index + 1 < line.Length && line[index + 1] == '"')
                    {
                        current.Append('"');
                        index += 2;
                        continue;
                    }

                    inQuotes = false;
                }
                else
                {
                    current.Append(ch);
                }
            }
            else if (ch == '"')
            {
                // A quote also opens mid-field: x"y;z"w gives the single field xy;zw.
                inQuotes = true;
            }
            else if (ch == separator)
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }

            index++;
        }

        // The last field is always added, so "a;" gives two fields and "" gives one empty field.
        fields.Add(current.ToString());
        return fields;
    }
}
