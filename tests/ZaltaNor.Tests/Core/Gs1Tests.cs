/*
 * Checks GS1 element-string handling. The parenthesised form and the raw FNC1-separated form must
 * parse to the same (AI, value) pairs, and the raw form must build back from them. It also checks
 * per-AI validation and that Gs1CheckDigit and BarcodeChecksums agree on GTIN check digits.
 */
using ZaltaNor.Core.GS1;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Tests.Core;

public class Gs1Tests
{
    [Fact]
    public void Parses_parenthesised_and_raw_strings_into_the_same_fields()
    {
        var expected = new List<(string, string)> { ("01", "04012345678901"), ("10", "LOT7"), ("15", "261231") };

        Assert.Equal(expected, Gs1Parser.Parse("(01)04012345678901(10)LOT7(15)261231"));
        // AI 01 has a fixed 14 digits, so no separator follows it. AI 10 varies in length, so Fnc1
        // marks where LOT7 ends and AI 15 begins.
        Assert.Equal(expected, Gs1Parser.Parse("0104012345678901" + "10LOT7" + Gs1Parser.Fnc1 + "15261231"));
    }

    [Fact]
    public void Builds_raw_content_with_fnc1_only_after_variable_fields_and_formats_readable_text()
    {
        var fields = new List<(string, string)> { ("01", "04012345678901"), ("10", "LOT7"), ("21", "S1") };

        // FNC1 follows 10 but not the fixed-length 01, and none trails the last field.
        Assert.Equal("0104012345678901" + "10LOT7" + Gs1Parser.Fnc1 + "21S1", Gs1Parser.BuildRawContent(fields));
        Assert.Equal("(01)04012345678901(10)LOT7(21)S1", Gs1Parser.FormatHumanReadable(fields));
    }

    [Fact]
    public void Validate_refuses_a_wrong_check_digit_a_wrong_length_and_letters_in_numeric_fields()
    {
        // By the GS1 mod-10 rule, the first 13 digits weighted 3,1,3,… sum to 89, which gives
        // check digit 1, so a final 2 fails.
        Assert.True(Gs1Parser.Validate("01", "04012345678901").IsValid);
        Assert.False(Gs1Parser.Validate("01", "04012345678902").IsValid);
        // AI 15 is a six-digit date, so seven digits fail on length and a letter fails as
        // non-numeric.
        Assert.False(Gs1Parser.Validate("15", "2612311").IsValid);
        Assert.False(Gs1Parser.Validate("15", "26123A").IsValid);
        Assert.False(Gs1Parser.Validate("99", "X").IsValid);
    }

    [Fact]
    public void Gtin_check_digits_agree_between_the_gs1_and_barcode_helpers()
    {
        Assert.Equal(1, Gs1CheckDigit.Calculate("04012345678901"));
        // Weights 1,3,1,… on the 12 digits sum to 89, so the appended digit is 1.
        Assert.Equal("4006381333931", Gs1CheckDigit.Append("400638133393"));
        Assert.True(Gs1CheckDigit.Validate("4006381333931"));
        Assert.False(Gs1CheckDigit.Validate("4006381333932"));
        Assert.Equal("4006381333931", BarcodeChecksums.AppendCheckDigitIfMissing("400638133393", BarcodeType.EAN13));
        // A 13-character value already fills the check position, even with a non-digit, and comes
        // back unchanged.
        Assert.Equal("400638133393X", BarcodeChecksums.AppendCheckDigitIfMissing("400638133393X", BarcodeType.EAN13));
    }
}
