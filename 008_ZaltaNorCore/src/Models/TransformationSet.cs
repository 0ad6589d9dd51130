/*
 * The transformations applied to a segment's value, in the order TransformationEngine runs them.
 * A rule that is null is off; a rule that exists is on unless its Enabled is cleared.
 */
namespace ZaltaNor.Core.Models;

public class TransformationSet
{
    public SuppressionRule? Suppression { get; set; }
    public List<SearchReplaceRule> SearchReplace { get; set; } = new();
    public CharacterTemplateRule? CharacterTemplate { get; set; }
    public TruncationRule? Truncation { get; set; }
    public CharacterFilterRule? CharacterFilter { get; set; }
    public OffsetRule? Offset { get; set; }
    public RangeCheckRule? RangeChecking { get; set; }
    public CompressionRule? Compression { get; set; }
    public CharacterCountRule? CharacterCount { get; set; }
    public PrefixSuffixRule? PrefixSuffix { get; set; }
}

public enum SuppressionOperator { Equals, NotEquals, Contains, StartsWith, EndsWith, IsNull, IsNotNull }

/// <summary>Blanks the whole value when it meets the comparison.</summary>
public class SuppressionRule
{
    public bool Enabled { get; set; } = true;
    public SuppressionOperator Operator { get; set; }
    public string CompareTo { get; set; } = string.Empty;
    public bool CaseSensitive { get; set; }
}

public class SearchReplaceRule
{
    public bool Enabled { get; set; } = true;
    public string Search { get; set; } = string.Empty;
    public string? Replacement { get; set; } = string.Empty;
    public bool UseRegex { get; set; }
    public bool CaseSensitive { get; set; }
}

/// <summary>Lays the value's characters into a template: '#' and '@' take the next character.</summary>
public class CharacterTemplateRule
{
    public bool Enabled { get; set; } = true;
    public string Template { get; set; } = string.Empty;
}

public enum TruncationSide { Left, Right }

/// <summary>Cuts the value at a character, then drops a count of characters from one side.</summary>
public class TruncationRule
{
    public bool Enabled { get; set; } = true;
    public string? UntilCharacter { get; set; }
    public int Count { get; set; }
    public TruncationSide Side { get; set; } = TruncationSide.Right;
}

public enum CharacterFilterPreset { Custom, LettersOnly, DigitsOnly, AlphanumericOnly, PrintableAsciiOnly }

public enum CharacterFilterMode { KeepOnly, Remove }

public class CharacterFilterRule
{
    public bool Enabled { get; set; } = true;
    public CharacterFilterPreset Preset { get; set; } = CharacterFilterPreset.DigitsOnly;
    public string? CustomCharacters { get; set; }
    public CharacterFilterMode Mode { get; set; } = CharacterFilterMode.KeepOnly;
}

public enum OffsetUnit { None, Days, Months, Years, Hours, Minutes, Seconds }

/// <summary>Adds an amount to a number, or to a date in a unit.</summary>
public class OffsetRule
{
    public bool Enabled { get; set; } = true;
    public long Amount { get; set; }
    public OffsetUnit Unit { get; set; } = OffsetUnit.None;
}

/// <summary>Keeps a number or date within bounds: clamps it, or blanks it.</summary>
public class RangeCheckRule
{
    public bool Enabled { get; set; } = true;
    public string? Minimum { get; set; }
    public string? Maximum { get; set; }
    public bool ClampWhenOutOfRange { get; set; } = true;
}

public enum CompressionMode { RemoveWhitespace, CollapseWhitespace, Base64Encode }

public class CompressionRule
{
    public bool Enabled { get; set; } = true;
    public CompressionMode Mode { get; set; } = CompressionMode.RemoveWhitespace;
}

public enum CharCountPadSide { Left, Right }

/// <summary>Pads the value to a minimum length and cuts it at a maximum.</summary>
public class CharacterCountRule
{
    public bool Enabled { get; set; } = true;
    public int Minimum { get; set; }
    public int Maximum { get; set; }
    public CharCountPadSide PadSide { get; set; } = CharCountPadSide.Left;
    public char PadCharacter { get; set; } = '0';
}

public class PrefixSuffixRule
{
    public bool Enabled { get; set; } = true;
    public string? Prefix { get; set; }
    public string? Suffix { get; set; }
}
