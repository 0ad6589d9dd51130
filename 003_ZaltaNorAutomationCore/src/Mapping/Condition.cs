/*
 * Reads a single field test from text with a hand-written cursor parser and checks rows against
 * it. Parse moves one position index forward through the text: the column name, then a symbolic or
 * word operator, then either the empty-check words or one single-quoted value. It throws
 * FormatException if any part is missing or anything is left over. Matches reads the row's field
 * once and applies the operator to it.
 */
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Automation.Core.Mapping;

/// <summary>
/// One test of a row's field, read from its text form: <c>Column == 'value'</c>, <c>!=</c>,
/// <c>contains</c>, <c>starts</c>, <c>ends</c>, or <c>Column is empty</c> / <c>is not empty</c>.
/// A quote inside the value is doubled: <c>'O''Neil'</c>.
/// </summary>
public sealed class Condition
{
    private Condition(string column, ConditionOperator @operator, string operand)
    {
        Column = column;
        Operator = @operator;
        Operand = operand;
    }

    public string Column { get; }

    public ConditionOperator Operator { get; }

    /// <summary>The value tested against; empty for the empty-checks.</summary>
    public string Operand { get; }

    /// <summary>Reads the text; a text that is not one whole condition throws <see cref="FormatException"/>.</summary>
    public static Condition Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var position = 0;
        SkipSpaces(text, ref position);

        var start = position;
        // The column ends at whitespace or at any of ! ' < = >, so Status=='A' gives the column
        // Status with no spaces needed.
        while (position < text.Length && !char.IsWhiteSpace(text[position]) && text[position] is not ('!' or '\'' or '<' or '=' or '>'))
        {
            position++;
        }

        var column = text[start..position];
        // Text that is blank or starts with an operator or quote has no column name.
        if (column.Length == 0)
        {
            throw Malformed(text);
        }

        SkipSpaces(text, ref position);
        ConditionOperator @operator;
        if (text.AsSpan(position).StartsWith("=="))
        {
            @operator = ConditionOperator.Equals;
            position += 2;
        }
        else if (text.AsSpan(position).StartsWith("!="))
        {
            @operator = ConditionOperator.NotEquals;
            position += 2;
        }
        else
        {
            // Word operators are read as letters only and lower-cased, so CONTAINS works too; an
            // unknown or empty word is malformed.
            switch (ReadWord(text, ref position))
            {
                case "contains":
                    @operator = ConditionOperator.Contains;
                    break;
                case "starts":
                    @operator = ConditionOperator.StartsWith;
                    break;
                case "ends":
                    @operator = ConditionOperator.EndsWith;
                    break;
                case "is":
                    // After is, the next word must be empty, optionally preceded by not; for
                    // example, Note is not empty gives IsNotEmpty.
                    var word = ReadWord(text, ref position);
                    @operator = ConditionOperator.IsEmpty;
                    if (word == "not")
                    {
                        @operator = ConditionOperator.IsNotEmpty;
                        word = ReadWord(text, ref position);
                    }

                    SkipSpaces(text, ref position);
                    // Empty-checks take no value, so any trailing text makes them malformed.
                    if (word != "empty" || position != text.Length)
                    {
                        throw Malformed(text);
                    }

                    return new Condition(column, @operator, string.Empty);
                default:
                    throw Malformed(text);
            }
        }

        // A binary operator takes one quoted value and nothing after it.
        SkipSpaces(text, ref position);
        if (position >= text.Length || text[position] != '\'')
        {
            throw Malformed(text);
        }

        position++;
        var operand = new System.Text.StringBuilder();
        while (true)
        {
            if (position >= text.Length)
            {
                // Reaching the end of the text before a closing quote means the value was never
                // closed.
                throw Malformed(text);
            }

            if (text[position] == '\'')
            {
                // Two quotes in a row stand for one literal quote and do not close the value:
                // 'O''Neil' reads as O'Neil.
                if (position + 1 < text.Length && text[position + 1] == '\'')
                {
                    operand.Append('\'');
                    position += 2;
                    continue;
                }

                position++;
                break;
            }

            operand.Append(text[position++]);
        }

        SkipSpaces(text, ref position);
        // Text after the closing quote, such as a second condition, is rejected rather than
        // ignored.
        if (position != text.Length)
        {
            throw Malformed(text);
        }

        return new Condition(column, @operator, operand.ToString());
    }

    /// <summary>Whether the row passes; a missing field reads as empty.</summary>
    public bool Matches(TriggerRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var value = row.Field(Column);
        // Equals and NotEquals trim both sides and ignore case, so ' abc ' equals 'ABC'; contains,
        // starts and ends match exactly, with case and spaces kept.
        return Operator switch
        {
            ConditionOperator.Equals => string.Equals(value.Trim(), Operand.Trim(), StringComparison.OrdinalIgnoreCase),
            ConditionOperator.NotEquals => !string.Equals(value.Trim(), Operand.Trim(), StringComparison.OrdinalIgnoreCase),
            ConditionOperator.Contains => value.Contains(Operand, StringComparison.Ordinal),
            ConditionOperator.StartsWith => value.StartsWith(Operand, StringComparison.Ordinal),
            ConditionOperator.EndsWith => value.EndsWith(Operand, StringComparison.Ordinal),
            ConditionOperator.IsEmpty => string.IsNullOrWhiteSpace(value),
            _ => !string.IsNullOrWhiteSpace(value),
        };
    }

    private static void SkipSpaces(string text, ref int position)
    {
        while (position < text.Length && char.IsWhiteSpace(text[position]))
        {
            position++;
        }
    }

    /// <summary>
    /// Skips leading spaces and then takes letters only, so it returns an empty string at a symbol
    /// or at the end of the text.
    /// </summary>
    private static string ReadWord(string text, ref int position)
    {
        SkipSpaces(text, ref position);
        var start = position;
        while (position < text.Length && char.IsLetter(text[position]))
        {
            position++;
        }

        return text[start..position].ToLowerInvariant();
    }

    private static FormatException Malformed(string text) =>
        new(CoreText.Format("Condition_Malformed", text));
}
