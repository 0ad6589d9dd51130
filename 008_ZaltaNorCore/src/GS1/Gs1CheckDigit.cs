using System;

namespace ZaltaNor.Core.GS1;

/// <summary>
/// GS1 modulo-10 check digit calculation and validation.
/// The algorithm alternates weights of 3 and 1 from right to left on the leading digits,
/// then the check digit is chosen so the total is a multiple of 10.
/// </summary>
public static class Gs1CheckDigit
{
    /// <summary>
    /// Computes the GS1 check digit for a string of digits.
    /// </summary>
    /// <param name="value">The digit string whose last character is the check digit position; that character is ignored.</param>
    /// <returns>The check digit (0–9).</returns>
    public static int Calculate(string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(value);

        // The last character is the check digit itself; compute over the rest.
        var digits = value.AsSpan(0, value.Length - 1);

        if (!IsAllDigits(digits))
            throw new ArgumentException("Value must contain only digit characters.", nameof(value));

        int sum = 0;

        // Weights applied right-to-left:
        // rightmost gets weight 3, next gets 1, alternating.
        for (int i = digits.Length - 1; i >= 0; i--)
        {
            int digit = digits[i] - '0';
            // Position from the right (0-based); rightmost = position 0 → weight 3
            int positionFromRight = (digits.Length - 1) - i;
            int weight = positionFromRight % 2 == 0 ? 3 : 1;
            sum += digit * weight;
        }

        return (10 - sum % 10) % 10;
    }

    /// <summary>
    /// Validates that the last character of <paramref name="value"/> is a correct
    /// GS1 check digit for the preceding characters.
    /// </summary>
    /// <param name="value">A complete digit string including the check digit at the end.</param>
    /// <returns><c>true</c> if the check digit is correct.</returns>
    public static bool Validate(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length < 2)
            return false;

        if (!IsAllDigits(value.AsSpan()))
            return false;

        int expected = Calculate(value);
        int actual = value[^1] - '0';

        return expected == actual;
    }

    /// <summary>
    /// Appends the correct GS1 check digit to a digit string that does not yet have one.
    /// </summary>
    /// <param name="valueWithoutCheckDigit">Digit string without the check digit.</param>
    /// <returns>The value with its check digit appended.</returns>
    public static string Append(string valueWithoutCheckDigit)
    {
        ArgumentException.ThrowIfNullOrEmpty(valueWithoutCheckDigit);

        // Treat it exactly like Calculate(): it expects the last char to be the check
        // digit. Instead of requiring the caller to supply a placeholder zero manually,
        // we temporarily append a dummy '0', calculate the real digit, and then replace
        // that dummy with the calculated check digit.
        int checkDigit = Calculate(valueWithoutCheckDigit + "0");

        return valueWithoutCheckDigit + checkDigit;
    }

    private static bool IsAllDigits(ReadOnlySpan<char> span)
    {
        foreach (char c in span)
            if (c is < '0' or > '9') return false;
        return true;
    }
}
