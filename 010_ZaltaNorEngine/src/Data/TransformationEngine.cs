/*
 * Turns one field value into its final text by passing it through a fixed chain of optional rules,
 * where each rule receives the previous rule's output. A null value becomes empty, and a matching
 * suppression rule returns empty before any other rule runs. A rule is skipped when it is absent
 * or disabled, and several rules return the value unchanged when the value or their own settings
 * do not parse. Numbers and dates are parsed and printed with the invariant culture. The class
 * keeps no state, so calls are independent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Data;

/// <summary>
/// Applies a <see cref="TransformationSet"/> to a single field value. Transform order is
/// meaningful: each transform feeds its output into the next. The set as a whole is
/// ignored if null.
/// 
/// Order of operations: suppression (short-circuits the whole value) → search/replace →
/// character template → truncation → character filter → offset → range check → compression
/// → character count → prefix/suffix.
/// </summary>
public static class TransformationEngine
{
    public static string Apply(string value, TransformationSet? transforms)
    {
        // With no rule set, the only change made is null to empty.
        if (transforms is null)
        {
            return value ?? string.Empty;
        }

        if (value is null)
        {
            value = string.Empty;
        }

        if (IsSuppressed(value, transforms.Suppression))
        {
            return string.Empty;
        }

        value = ApplySearchReplace(value, transforms.SearchReplace);
        value = ApplyTemplate(value, transforms.CharacterTemplate);
        value = ApplyTruncation(value, transforms.Truncation);
        value = ApplyFilter(value, transforms.CharacterFilter);
        value = ApplyOffset(value, transforms.Offset);
        value = ApplyRangeCheck(value, transforms.RangeChecking);
        value = ApplyCompression(value, transforms.Compression);
        value = ApplyCharCount(value, transforms.CharacterCount);
        value = ApplyPrefixSuffix(value, transforms.PrefixSuffix);

        return value;
    }

    private static bool IsSuppressed(string value, SuppressionRule? r)
    {
        if (r is null || !r.Enabled)
        {
            return false;
        }

        // CaseSensitive only affects the comparing operators; IsNull and IsNotNull just test for
        // empty, because value is never null at this point. An unknown operator never suppresses.
        StringComparison cmp = r.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return r.Operator switch
        {
            SuppressionOperator.Equals      => string.Equals(value, r.CompareTo, cmp),
            SuppressionOperator.NotEquals   => !string.Equals(value, r.CompareTo, cmp),
            SuppressionOperator.Contains    => value.Contains(r.CompareTo, cmp),
            SuppressionOperator.StartsWith  => value.StartsWith(r.CompareTo, cmp),
            SuppressionOperator.EndsWith    => value.EndsWith(r.CompareTo, cmp),
            SuppressionOperator.IsNull      => string.IsNullOrEmpty(value),
            SuppressionOperator.IsNotNull   => !string.IsNullOrEmpty(value),
            _ => false,
        };
    }

    private static string ApplySearchReplace(string value, List<SearchReplaceRule> rules)
    {
        if (rules is null || rules.Count == 0)
        {
            return value;
        }

        foreach (SearchReplaceRule r in rules)
        {
            // Disabled rules are skipped, and so are empty search strings, because string.Replace
            // throws on an empty search. Rules run in list order, so a later rule sees the output
            // of earlier ones.
            if (!r.Enabled || string.IsNullOrEmpty(r.Search))
            {
                continue;
            }

            if (r.UseRegex)
            {
                RegexOptions opts = r.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
                try
                {
                    // The replacement is a regex replacement pattern, so "$1" inserts the first
                    // captured group.
                    value = Regex.Replace(value, r.Search, r.Replacement ?? string.Empty, opts);
                }
                catch (ArgumentException)
                {
                    // Malformed regex – skip this rule rather than failing the whole label.
                }
                continue;
            }

            value = value.Replace(r.Search, r.Replacement ?? string.Empty, r.CaseSensitive
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase);
        }

        return value;
    }

    private static string ApplyTemplate(string value, CharacterTemplateRule? r)
    {
        if (r is null || !r.Enabled || string.IsNullOrEmpty(r.Template))
        {
            return value;
        }

        // Both '#' and '@' take the next value character with no check on its kind, and any other
        // template character is copied as-is. Output stops at the first placeholder with no value
        // left, dropping any literals after it, and value characters beyond the last placeholder
        // are discarded. For example, template "(###) ###" with "12345" gives "(123) 45".
        StringBuilder sb = new StringBuilder(r.Template.Length);
        int valueIdx = 0;
        foreach (char t in r.Template)
        {
            if (t == '#' || t == '@')
            {
                if (valueIdx >= value.Length)
                {
                    break;
                }
                sb.Append(value[valueIdx++]);
            }
            else
            {
                sb.Append(t);
            }
        }

        return sb.ToString();
    }

    private static string ApplyTruncation(string value, TruncationRule? r)
    {
        if (r is null || !r.Enabled)
        {
            return value;
        }

        // UntilCharacter may hold several characters; the value is cut before their first ordinal
        // match and is left whole when there is no match.
        if (!string.IsNullOrEmpty(r.UntilCharacter))
        {
            int idx = value.IndexOf(r.UntilCharacter, StringComparison.Ordinal);
            if (idx >= 0)
            {
                value = value[..idx];
            }
        }

        // A Count equal to or above the length leaves the value unchanged instead of emptying it.
        // Right removes Count characters from the end and any other side removes them from the
        // start, so "ABCDEF" with Count 2 gives "ABCD" or "CDEF".
        if (r.Count > 0 && r.Count < value.Length)
        {
            value = r.Side == TruncationSide.Right
                ? value[..(value.Length - r.Count)]
                : value[r.Count..];
        }

        return value;
    }

    private static string ApplyFilter(string value, CharacterFilterRule? r)
    {
        if (r is null || !r.Enabled)
        {
            return value;
        }

        // The presets are ASCII only, so accented letters fall outside LettersOnly; any other
        // preset uses CustomCharacters.
        string set = r.Preset switch
        {
            CharacterFilterPreset.LettersOnly         => "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ",
            CharacterFilterPreset.DigitsOnly          => "0123456789",
            CharacterFilterPreset.AlphanumericOnly    => "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ",
            CharacterFilterPreset.PrintableAsciiOnly  => BuildPrintableAscii(),
            _ => r.CustomCharacters ?? string.Empty,
        };

        // An empty character set leaves the value unchanged in either mode.
        if (string.IsNullOrEmpty(set))
        {
            return value;
        }

        var setHash = new HashSet<char>(set);
        var sb = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            bool inSet = setHash.Contains(c);
            // Any mode other than KeepOnly removes the characters that are in the set.
            bool keep = r.Mode == CharacterFilterMode.KeepOnly ? inSet : !inSet;
            if (keep)
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    private static string BuildPrintableAscii()
    {
        var sb = new StringBuilder(95);
        // Codes 32 (space) through 126 ('~'), which makes 95 characters.
        for (int i = 32; i < 127; i++)
        {
            sb.Append((char)i);
        }
        return sb.ToString();
    }

    private static string ApplyOffset(string value, OffsetRule? r)
    {
        if (r is null || !r.Enabled || r.Amount == 0)
        {
            return value;
        }

        if (r.Unit == OffsetUnit.None)
        {
            // With no unit the value must parse as a whole integer, leading sign allowed; anything
            // else passes through unchanged.
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n))
            {
                long result = n + r.Amount;
                // The result keeps the input's width by zero padding, with the sign counted, so
                // "0042" plus 5 gives "0047"; a longer result is not cut, so "99" plus 1 gives
                // "100".
                int width = value.Length;
                // The sign stays in front of the zeros: "003" - 10 gives "-07", not "0-7".
                string digits = Math.Abs(result).ToString(CultureInfo.InvariantCulture).PadLeft(width - (result < 0 ? 1 : 0), '0');
                return result < 0 ? "-" + digits : digits;
            }
            return value;
        }

        // Units other than the six date and time units leave the value unchanged.
        if (r.Unit is not (OffsetUnit.Days or OffsetUnit.Months or OffsetUnit.Years
            or OffsetUnit.Hours or OffsetUnit.Minutes or OffsetUnit.Seconds))
        {
            return value;
        }

        // Date offsets are only meaningful in a non-None unit, so reaching here with
        // OffsetUnit.None would have returned above.
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
        {
            return value;
        }

        // Months and years cast the amount to int before adding it; the other units pass it as it
        // is.
        dt = r.Unit switch
        {
            OffsetUnit.Days    => dt.AddDays(r.Amount),
            OffsetUnit.Months  => dt.AddMonths((int)r.Amount),
            OffsetUnit.Years   => dt.AddYears((int)r.Amount),
            OffsetUnit.Hours   => dt.AddHours(r.Amount),
            OffsetUnit.Minutes => dt.AddMinutes(r.Amount),
            OffsetUnit.Seconds => dt.AddSeconds(r.Amount),
            _ => dt,
        };

        // A value written exactly as yyyy-MM-dd is returned in that same form; any other parsed
        // date comes back in the invariant culture's general format, month/day/year followed by
        // the time.
        return DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
            ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : dt.ToString(CultureInfo.InvariantCulture);
    }

    private static string ApplyRangeCheck(string value, RangeCheckRule? r)
    {
        if (r is null || !r.Enabled)
        {
            return value;
        }

        // Try numeric first, then date.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long numericValue))
        {
            // Bounds that do not parse as integers are ignored, so a blank Minimum means no lower
            // limit. The minimum is checked first. An out-of-range value becomes the bound when
            // clamping and empty otherwise, so 150 with Maximum "100" gives "100" or "".
            bool hasMin = long.TryParse(r.Minimum, NumberStyles.Integer, CultureInfo.InvariantCulture, out long min);
            bool hasMax = long.TryParse(r.Maximum, NumberStyles.Integer, CultureInfo.InvariantCulture, out long max);

            if (hasMin && numericValue < min)
            {
                return r.ClampWhenOutOfRange ? min.ToString(CultureInfo.InvariantCulture) : string.Empty;
            }
            if (hasMax && numericValue > max)
            {
                return r.ClampWhenOutOfRange ? max.ToString(CultureInfo.InvariantCulture) : string.Empty;
            }
            return value;
        }

        // Dates follow the same rules, but a clamped date is printed in the invariant general
        // format rather than the input's format. A value that parses as neither a number nor a
        // date is returned unchanged.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateValue))
        {
            bool hasMin = DateTime.TryParse(r.Minimum, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime min);
            bool hasMax = DateTime.TryParse(r.Maximum, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime max);

            if (hasMin && dateValue < min)
            {
                return r.ClampWhenOutOfRange ? min.ToString(CultureInfo.InvariantCulture) : string.Empty;
            }
            if (hasMax && dateValue > max)
            {
                return r.ClampWhenOutOfRange ? max.ToString(CultureInfo.InvariantCulture) : string.Empty;
            }
        }

        return value;
    }

    private static string ApplyCompression(string value, CompressionRule? r)
    {
        if (r is null || !r.Enabled)
        {
            return value;
        }

        // RemoveWhitespace drops every whitespace character; CollapseWhitespace turns each run
        // into a single space and trims the ends, so "  a   b " gives "a b"; Base64Encode encodes
        // the UTF-8 bytes, so "AB" gives "QUI=".
        return r.Mode switch
        {
            CompressionMode.RemoveWhitespace => new string([.. value.Where(c => !char.IsWhiteSpace(c))]),
            CompressionMode.CollapseWhitespace => Regex.Replace(value, @"\s+", " ").Trim(),
            CompressionMode.Base64Encode => Convert.ToBase64String(Encoding.UTF8.GetBytes(value)),
            _ => value,
        };
    }

    private static string ApplyCharCount(string value, CharacterCountRule? r)
    {
        if (r is null || !r.Enabled)
        {
            return value;
        }

        // Zero or negative limits are off. Padding goes on the left unless PadSide is Right, so
        // "7" with Minimum 3 and pad '0' gives "007".
        if (r.Minimum > 0 && value.Length < r.Minimum)
        {
            value = r.PadSide == CharCountPadSide.Right
                ? value.PadRight(r.Minimum, r.PadCharacter)
                : value.PadLeft(r.Minimum, r.PadCharacter);
        }

        // Cutting to Maximum always keeps the leftmost characters, whatever PadSide is.
        if (r.Maximum > 0 && value.Length > r.Maximum)
        {
            value = value[..r.Maximum];
        }

        return value;
    }

    private static string ApplyPrefixSuffix(string value, PrefixSuffixRule? r)
    {
        if (r is null || !r.Enabled)
        {
            return value;
        }

        // Prefix and suffix are added last, so the character count limits and the other rules
        // never see them.
        return (r.Prefix ?? string.Empty) + value + (r.Suffix ?? string.Empty);
    }
}
