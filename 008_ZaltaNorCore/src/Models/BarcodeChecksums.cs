namespace ZaltaNor.Core.Models;

/// <summary>
/// GS1 check-digit computation for fixed-length numeric barcodes.
/// </summary>
public static class BarcodeChecksums
{
    /// Modulo-10, weights 3/1 right-to-left starting at the rightmost content
    /// digit; the check digit is (10 - sum % 10) % 10.
    public static int ComputeGtinCheckDigit(string digits)
    {
        // Null or empty content yields 0 rather than throwing; callers reach here only with
        // digit-only input of the right length.
        if (string.IsNullOrEmpty(digits)) return 0;
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            // Index from the right so the weight-3 position is always the digit next to the check
            // digit, whatever the total length.
            var d = digits[digits.Length - 1 - i] - '0';
            sum += (i % 2 == 0) ? d * 3 : d;
        }
        // The outer modulo maps a sum already divisible by 10 to 0 instead of 10, e.g. sum 40
        // gives 0 and sum 37 gives 3.
        return (10 - sum % 10) % 10;
    }

    /// null for barcode types with no fixed-length check-digit rule.
    public static int? GetGtinFullLength(BarcodeType type) => type switch
    {
        BarcodeType.EAN13 => 13,
        BarcodeType.EAN8 => 8,
        BarcodeType.UPCA => 12,
        BarcodeType.ITF14 => 14,
        _ => null
    };

    /// Appends the missing check digit for the fixed-length GS1 types when the
    /// content is exactly one digit short (e.g. an 11-digit UPC-A -> 12).
    /// Non-GS1 types, non-numeric content and content of any other length are
    /// returned unchanged.
    public static string AppendCheckDigitIfMissing(string content, BarcodeType type)
    {
        if (string.IsNullOrEmpty(content)) return content;
        var expectedFull = GetGtinFullLength(type);
        if (expectedFull is null) return content;
        // Content that already carries its check digit (full length) is left alone; nothing here
        // validates an existing digit.
        if (content.Length != expectedFull.Value - 1) return content;
        foreach (var c in content)
            if (c < '0' || c > '9') return content;
        var check = ComputeGtinCheckDigit(content);
        // check is 0..9, so adding it to '0' always yields a single ASCII digit.
        return content + (char)('0' + check);
    }
}
