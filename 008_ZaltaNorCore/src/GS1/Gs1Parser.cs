/*
 * Turns barcode data strings into ordered identifier/value pairs and back, and checks each pair
 * against identifier definitions looked up in Gs1Database. Parse picks ParseParenthesized or
 * ParseRaw from the first non-blank character. The raw reader moves a cursor through the string,
 * matching the longest known identifier and then taking either a fixed-width value or the text up
 * to the next Fnc1. FormatHumanReadable and BuildRawContent go the other way, and BuildRawContent
 * asks the same database which fields need a trailing separator. Validate is separate from
 * parsing, so callers parse first and then validate each pair.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZaltaNor.Core.GS1
{
    /// <summary>
    /// Parses and validates GS1-128 barcode data strings.
    ///
    /// Supports two input formats:
    ///   1. Parenthesised: "(01)04670012345671(15)231201"
    ///   2. Raw with FNC1:  "0104670012345671" + FNC1 + "15231201"
    ///
    /// FNC1 is represented by the Unicode separator character '\u001D'.
    ///
    /// GS1 Specification: https://www.gs1.org/docs/barcodes/GS1_General_Specifications.pdf
    /// </summary>
    public static partial class Gs1Parser
    {
        /// <summary>
        /// The FNC1 separator character used between variable-length AI values in raw GS1-128
        /// data strings. Also known as the Group Separator (GS, ASCII 29).
        /// </summary>
        public const char Fnc1 = '\u001D';

        /// <summary>
        /// Bounds of the identifier-length scan in ParseRaw, which tries widths from 4 down to 2.
        /// </summary>
        private const int MaxAiLength = 4;
        private const int MinAiLength = 2;

        /// <summary>
        /// Regex that extracts (AI) value pairs from a parenthesised GS1 string.
        /// </summary>
        [GeneratedRegex(@"\((\d{2,4})\)([^(]*)", RegexOptions.None, 1000)]
        private static partial Regex ParenthesizedPattern();

        /// <summary>
        /// Parses a GS1 barcode string into its constituent (AI, value) pairs.
        ///
        /// Both the parenthesised format "(01)034..." and the raw FNC1-separated
        /// format (without parentheses) are accepted.
        /// </summary>
        /// <param name="gs1String">The raw or parenthesised GS1-128 data string.</param>
        /// <returns>
        /// An ordered list of tuples where Item1 = AI string and Item2 = value string.
        /// </returns>
        /// <exception cref="FormatException">
        /// Thrown when the string cannot be parsed as valid GS1 data.
        /// </exception>
        public static List<(string AI, string Value)> Parse(string gs1String)
        {
            // Leading whitespace is trimmed only to choose the format; the untrimmed string is
            // what gets parsed. An empty string goes to ParseRaw and returns an empty list.
            ArgumentNullException.ThrowIfNull(gs1String);

            // Detect format: parenthesised strings always start with '('
            return gs1String.TrimStart().StartsWith('(')
                ? ParseParenthesized(gs1String)
                : ParseRaw(gs1String);
        }

        /// <summary>
        /// Converts a list of parsed GS1 fields back to a human-readable parenthesised string.
        /// </summary>
        /// <param name="fields">The parsed fields to convert.</param>
        /// <returns>
        /// A string of the form "(01)034...(15)231201" suitable for display or logging.
        /// </returns>
        public static string FormatHumanReadable(IEnumerable<(string AI, string Value)> fields)
        {
            // Writes no separators and escapes nothing, so the output parses back to the same
            // pairs only while no value contains '('.
            ArgumentNullException.ThrowIfNull(fields);

            var sb = new StringBuilder();
            foreach (var (ai, value) in fields)
            {
                sb.Append('(');
                sb.Append(ai);
                sb.Append(')');
                sb.Append(value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Serialises a sequence of parsed GS1 fields back to the raw FNC1-separated format.
        /// </summary>
        /// <param name="fields">The parsed fields to serialise.</param>
        /// <returns>
        /// A raw GS1 data string using FNC1 characters as variable-length separators.
        /// </returns>
        public static string BuildRawContent(IEnumerable<(string AI, string Value)> fields)
        {
            ArgumentNullException.ThrowIfNull(fields);

            // The loop needs Count and indexed access to know whether a field is last, so any
            // other sequence is copied into a list once rather than enumerated twice.
            var list = fields as IList<(string AI, string Value)> ?? fields.ToList();
            var sb = new StringBuilder();

            for (int i = 0; i < list.Count; i++)
            {
                var (ai, value) = list[i];
                sb.Append(ai);
                sb.Append(value);

                // Append FNC1 after variable-length fields when the next AI follows
                bool isLast = i == list.Count - 1;
                // Fixed-length fields need no separator because the reader knows their width. No
                // separator is ever written after the last field. For example, if "10" is
                // variable-length, fields ("10","ABC") and ("21","X") give "10ABC", then Fnc1,
                // then "21X".
                if (!isLast && NeedsFnc1Separator(ai))
                    sb.Append(Fnc1);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Validates a single AI + value pair against the GS1 database rules and,
        /// where applicable, the modulo-10 check digit.
        /// </summary>
        /// <param name="ai">The Application Identifier to validate.</param>
        /// <param name="value">The data content of the AI field.</param>
        /// <returns>A <see cref="Gs1ValidationResult"/> with pass/fail and an error message if applicable.</returns>
        public static Gs1ValidationResult Validate(string ai, string value)
        {
            // Checks run in a fixed order and the first failure is returned, so a result carries
            // at most one error message.
            ArgumentNullException.ThrowIfNull(ai);
            ArgumentNullException.ThrowIfNull(value);

            // def stays null whenever TryGet reports no entry.
            Gs1Database.TryGet(ai, out var def);

            // 1. Unknown AI
            if (def == null)
                return Gs1ValidationResult.Fail(ai, value,
                    $"Unknown Application Identifier: '{ai}'.");

            // 2. Length bounds
            if (value.Length < def.MinLength)
                return Gs1ValidationResult.Fail(ai, value,
                    $"AI {ai} ({def.DataTitle}): value '{value}' is too short " +
                    $"(minimum {def.MinLength} character{(def.MinLength == 1 ? "" : "s")}, " +
                    $"got {value.Length}).");

            // Together with the check above, this keeps the value inside MinLength..MaxLength
            // inclusive. The digit and check-digit tests only see values within these bounds.
            if (value.Length > def.MaxLength)
                return Gs1ValidationResult.Fail(ai, value,
                    $"AI {ai} ({def.DataTitle}): value '{value}' is too long " +
                    $"(maximum {def.MaxLength} character{(def.MaxLength == 1 ? "" : "s")}, " +
                    $"got {value.Length}).");

            // 3. Numeric-only enforcement
            if (def.IsNumericOnly && !IsAllDigits(value.AsSpan()))
                return Gs1ValidationResult.Fail(ai, value,
                    $"AI {ai} ({def.DataTitle}): value must contain only digit characters.");

            // 4. Check digit validation for trade-item identifiers
            if (RequiresCheckDigitValidation(ai) && !Gs1CheckDigit.Validate(value))
                return Gs1ValidationResult.Fail(ai, value,
                    $"AI {ai} ({def.DataTitle}): check digit is invalid. " +
                    $"Expected {Gs1CheckDigit.Calculate(value)}, " +
                    $"got {value[^1] - '0'}.");

            // Reached only after every check that applies to this identifier has passed;
            // identifiers outside "00", "01" and "02" skip the check-digit step.
            return Gs1ValidationResult.Ok(ai, value);
        }

        // ── Private: format-specific parsers ──────────────────────────────────

        private static List<(string AI, string Value)> ParseParenthesized(string input)
        {
            var results = new List<(string AI, string Value)>();
            // Each match is '(', two to four digits, ')', then everything up to the next '('. Text
            // before the first '(' is ignored. "(01)123(15)231201" yields ("01","123") and
            // ("15","231201"). Matching is limited to 1000 ms, after which the regex throws
            // RegexMatchTimeoutException.
            var matches = ParenthesizedPattern().Matches(input);

            // Input such as "(ab)" starts with '(' but has no digit identifier, so no pair matches
            // and parsing fails here.
            if (matches.Count == 0)
                throw new FormatException("Input appears to be in parenthesized format " +
                                          "but no (AI)value pairs were found.");

            foreach (Match match in matches)
            {
                // Values are not checked against the database here; length and content rules are
                // left to Validate.
                var ai = match.Groups[1].Value;
                var value = match.Groups[2].Value;
                results.Add((ai, value));
            }

            return results;
        }

        private static List<(string AI, string Value)> ParseRaw(string input)
        {
            var results = new List<(string AI, string Value)>();
            // pos always points at the next unread character. Every branch below either advances
            // it or throws, so the loop ends.
            int pos = 0;

            while (pos < input.Length)
            {
                // Skip leading FNC1 separators that may appear at the start or
                // after variable-length fields.
                if (input[pos] == Fnc1)
                {
                    // Skips a separator at the start, repeated separators, and one at the very end
                    // without producing an empty field.
                    pos++;
                    continue;
                }

                // Try each AI length from longest to shortest (4 → 3 → 2)
                // Stop at the first match that exists in the database.
                Gs1ApplicationIdentifierDefinition? def = null;
                string? matchedAI = null;

                // Longest first, so when both a 2-character and a 3-character prefix are known
                // identifiers, the 3-character one wins.
                for (int aiLen = MaxAiLength; aiLen >= MinAiLength; aiLen--)
                {
                    // Near the end of the input, widths that would run past it are skipped and
                    // shorter ones are still tried.
                    if (pos + aiLen > input.Length)
                        continue;

                    var candidate = input.Substring(pos, aiLen);
                    if (Gs1Database.TryGet(candidate, out var d) && d != null)
                    {
                        matchedAI = candidate;
                        def = d;
                        break;
                    }
                }

                if (matchedAI == null || def == null)
                {
                    // Shows up to six characters from pos, clipped at the end. At pos 20 in a
                    // 23-character string it shows 3.
                    var context = input[pos..Math.Min(pos + 6, input.Length)];
                    throw new FormatException(
                        $"Cannot determine Application Identifier at position {pos} " +
                        $"(near '{context}'). Ensure the string is a valid GS1-128 sequence.");
                }

                // Moves past the identifier so pos now points at its value.
                pos += matchedAI.Length;

                // Extract value based on AI type
                string value;
                if (def.IsFixedLength)
                {
                    // For fixed-length identifiers, MaxLength is the exact width taken. With
                    // MaxLength 14, identifier "01" at pos 0 is followed by a value read from 2 to
                    // 16, and pos ends at 16.
                    if (pos + def.MaxLength > input.Length)
                        throw new FormatException(
                            $"AI {matchedAI} ({def.DataTitle}) requires {def.MaxLength} characters " +
                            $"but only {input.Length - pos} remain in the string.");

                    // A fixed-width value is taken even if it contains Fnc1; no separator is
                    // expected after it.
                    value = input.Substring(pos, def.MaxLength);
                    pos += def.MaxLength;
                }
                else
                {
                    // Variable length: read until FNC1 or end of string
                    int fnc1Pos = input.IndexOf(Fnc1, pos);
                    // Without a later separator, the value runs to the end of the input and the
                    // loop finishes.
                    if (fnc1Pos == -1)
                    {
                        value = input[pos..];
                        pos = input.Length;
                    }
                    else
                    {
                        value = input[pos..fnc1Pos];
                        // Consumes the separator so the next pass starts directly at an
                        // identifier.
                        pos = fnc1Pos + 1; // skip the FNC1 separator
                    }

                    // Enforce maximum length for variable-length fields
                    if (value.Length > def.MaxLength)
                        throw new FormatException(
                            $"AI {matchedAI} ({def.DataTitle}) value exceeds maximum length " +
                            $"of {def.MaxLength} (got {value.Length}).");
                }

                // Only width and maximum length have been enforced so far; minimum length, digits
                // and check digits are left to Validate.
                results.Add((matchedAI, value));
            }

            return results;
        }

        // ── Private: business logic helpers ───────────────────────────────────

        /// <summary>
        /// Returns true when the AI is variable-length, meaning an FNC1 separator
        /// is required when it appears in the middle of a raw GS1 string.
        /// </summary>
        private static bool NeedsFnc1Separator(string ai)
        {
            if (!Gs1Database.TryGet(ai, out var def) || def == null)
                return true; // safe default: always add separator for unknown AIs

            // Only variable-length fields need the separator, matching how ParseRaw ends such
            // fields at Fnc1.
            return !def.IsFixedLength;
        }

        /// <summary>
        /// Returns true for AIs that carry a trailing check digit as the last character
        /// of their value field.
        /// </summary>
        private static bool RequiresCheckDigitValidation(string ai)
            // AI 00 = SSCC (serialized ship container code)
            // AI 01 = GTIN (global trade item number)
            // AI 02 = GTIN of contained trade items
            => ai is "00" or "01" or "02";

        /// <summary>
        /// Accepts only the ASCII range '0'..'9', so other Unicode digit characters fail. An empty
        /// span returns true.
        /// </summary>
        private static bool IsAllDigits(ReadOnlySpan<char> span)
        {
            foreach (var c in span)
                if (c < '0' || c > '9') return false;
            return true;
        }
    }
}
