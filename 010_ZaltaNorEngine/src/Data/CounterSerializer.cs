using System.Numerics;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Data;

/// <summary>
/// Counts a content-chain counter in its method's digits: decimal, hexadecimal, letters (A = 0)
/// or digits and letters. Values are kept as text, so leading zeros (or A's) survive.
/// </summary>
public static class CounterSerializer
{
    private const string DecimalDigits = "0123456789";
    private const string HexDigits = "0123456789ABCDEF";
    private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string DigitsAndLetters = DecimalDigits + Letters;

    /// <summary>Whether the value is written only in the digits the counter's method and letter set use.</summary>
    public static bool IsValueValidForMethod(string? value, CounterSerialization counter)
    {
        ArgumentNullException.ThrowIfNull(counter);
        if (string.IsNullOrEmpty(value)) return false;
        var digits = Digits(counter);
        // Hexadecimal accepts either case; letter counters take only their own set's case.
        return counter.Method == SerializationMethod.Hexadecimal
            ? value.All(c => digits.Contains(c, StringComparison.OrdinalIgnoreCase))
            : value.All(c => digits.Contains(c));
    }

    /// <summary>The natural first value of the counter's method: "1", or "A" / "a" for letters.</summary>
    public static string GetDefaultStartValue(CounterSerialization counter)
    {
        ArgumentNullException.ThrowIfNull(counter);
        return counter.Method == SerializationMethod.Alphabetic ? Digits(counter)[..1] : "1";
    }

    /// <summary>The next <paramref name="count"/> values the counter prints, from its current value on.</summary>
    public static IReadOnlyList<string> Preview(CounterSerialization counter, int count)
    {
        ArgumentNullException.ThrowIfNull(counter);
        var values = new List<string>(Math.Max(0, count));
        var current = counter.CurrentValue;
        for (var i = 0; i < count; i++)
        {
            values.Add(Format(counter, current));
            current = Next(counter, current);
        }
        return values;
    }

    /// <summary>The value as printed, with the prefix and suffix.</summary>
    internal static string Format(CounterSerialization counter, string value) => counter.Prefix + value + counter.Suffix;

    /// <summary>
    /// The value after <paramref name="value"/>: one step in the counter's direction, back to the
    /// initial value once the reset limit is passed.
    /// </summary>
    internal static string Next(CounterSerialization counter, string value)
    {
        var digits = Digits(counter);
        var radix = digits.Length;
        var current = Parse(value, digits);
        var step = (BigInteger)counter.IncrementBy;
        var next = counter.Direction == SerializationDirection.Decrement ? current - step : current + step;

        if (!string.IsNullOrWhiteSpace(counter.ResetLimit) && IsValueValidForMethod(counter.ResetLimit, counter))
        {
            var limit = Parse(counter.ResetLimit, digits);
            if (counter.Direction == SerializationDirection.Decrement ? next < limit : next > limit)
            {
                return counter.InitialValue;
            }
        }

        var text = new System.Text.StringBuilder();
        var magnitude = BigInteger.Abs(next);
        do
        {
            text.Insert(0, digits[(int)(magnitude % radix)]);
            magnitude /= radix;
        }
        while (magnitude > 0);

        var width = counter.PreserveLength ? value.Length - (value.StartsWith('-') ? 1 : 0) : 0;
        var written = text.ToString().PadLeft(width, digits[0]);
        return next < 0 ? "-" + written : written;
    }

    private static BigInteger Parse(string value, string digits)
    {
        var negative = value.StartsWith('-');
        BigInteger result = 0;
        foreach (var c in negative ? value[1..] : value)
        {
            var digit = digits.IndexOf(c, StringComparison.OrdinalIgnoreCase);
            // A character outside the method's digits counts as its zero.
            result = result * digits.Length + Math.Max(0, digit);
        }
        return negative ? -result : result;
    }

    private static string Digits(CounterSerialization counter)
    {
        var digits = counter.Method switch
        {
            SerializationMethod.Hexadecimal => HexDigits,
            SerializationMethod.Alphabetic => Letters,
            SerializationMethod.Alphanumeric => DigitsAndLetters,
            _ => DecimalDigits,
        };
        return counter.Letters == SerializationLetterSet.Lowercase ? digits.ToLowerInvariant() : digits;
    }
}
