using System.Text.RegularExpressions;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Automation.Core.Mapping;

/// <summary>
/// Where one value of a print job comes from: a column of the row, fixed text, an expression with
/// <c>{Column}</c> slots, or ordered rules with a fallback. The value then passes the transforms
/// (<c>trim</c>, <c>fileName</c>, <c>extension:.ext</c>, <c>upper</c>, <c>lower</c>), takes
/// <see cref="Default"/> when it came out empty, and is renamed by <see cref="Aliases"/>.
/// </summary>
public sealed class Binding
{
    private static readonly Regex Slot = new(@"\{([^{}]+)\}", RegexOptions.CultureInvariant);

    public string? Column { get; set; }

    public string? Const { get; set; }

    public string? Expr { get; set; }

    /// <summary>Tried in order; the first whose condition matches gives the value.</summary>
    public List<BindingRule>? Rules { get; set; }

    /// <summary>The value when no rule matches.</summary>
    public string? Otherwise { get; set; }

    public List<string>? Transform { get; set; }

    public string? Default { get; set; }

    /// <summary>Resolved value to the value used instead, compared without case (printer names).</summary>
    public Dictionary<string, string>? Aliases { get; set; }

    /// <summary>No source is set.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => Column is null && Const is null && Expr is null && Rules is not { Count: > 0 };

    /// <summary>Throws <see cref="InvalidOperationException"/> naming <paramref name="slot"/> when the binding cannot resolve.</summary>
    public void Validate(string slot)
    {
        var sources = (Column is null ? 0 : 1) + (Const is null ? 0 : 1) + (Expr is null ? 0 : 1) + (Rules is { Count: > 0 } ? 1 : 0);
        if (sources == 0)
        {
            throw new InvalidOperationException(CoreText.Format("Mapping_BindingEmpty", slot));
        }

        if (sources > 1)
        {
            throw new InvalidOperationException(CoreText.Format("Mapping_BindingAmbiguous", slot));
        }

        if (Column is not null && string.IsNullOrWhiteSpace(Column))
        {
            throw new InvalidOperationException(CoreText.Format("Mapping_BindingEmpty", slot));
        }

        foreach (var rule in Rules ?? [])
        {
            try
            {
                Condition.Parse(rule.When ?? string.Empty);
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException(slot + ": " + ex.Message, ex);
            }
        }

        foreach (var transform in Transform ?? [])
        {
            var (name, argument) = Split(transform);
            if (name is not ("trim" or "filename" or "upper" or "lower") && !(name == "extension" && argument.Length > 0))
            {
                throw new InvalidOperationException(CoreText.Format("Mapping_UnknownTransform", slot, transform));
            }
        }
    }

    /// <summary>
    /// The value for <paramref name="row"/>. A column the row does not carry throws
    /// <see cref="InvalidOperationException"/>, unless a <see cref="Default"/> stands in for it.
    /// </summary>
    public string Resolve(TriggerRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        string value;
        try
        {
            value = Source(row);
        }
        catch (InvalidOperationException) when (!string.IsNullOrEmpty(Default))
        {
            return Alias(Default);
        }

        foreach (var transform in Transform ?? [])
        {
            value = Apply(transform, value);
        }

        if (value.Length == 0 && !string.IsNullOrEmpty(Default))
        {
            value = Default;
        }

        return Alias(value);
    }

    private string Source(TriggerRow row)
    {
        if (Column is not null)
        {
            return FieldOf(row, Column);
        }

        if (Rules is { Count: > 0 })
        {
            foreach (var rule in Rules)
            {
                try
                {
                    if (Condition.Parse(rule.When ?? string.Empty).Matches(row))
                    {
                        return rule.Then ?? string.Empty;
                    }
                }
                catch (FormatException ex)
                {
                    throw new InvalidOperationException(ex.Message, ex);
                }
            }

            return Otherwise ?? string.Empty;
        }

        if (Expr is not null)
        {
            return Slot.Replace(Expr, match => FieldOf(row, match.Groups[1].Value.Trim()));
        }

        return Const ?? string.Empty;
    }

    /// <summary>The row's value of <paramref name="column"/> (system columns also by their old names); a missing column throws.</summary>
    internal static string FieldOf(TriggerRow row, string column)
    {
        if (row.Fields.ContainsKey(column)
            || (SystemColumns.Canonical(column) is { } canonical && row.Fields.ContainsKey(canonical)))
        {
            return row.Field(column);
        }

        throw new InvalidOperationException(CoreText.Format("Mapping_ColumnMissing", column));
    }

    private static string Apply(string transform, string value)
    {
        var (name, argument) = Split(transform);
        return name switch
        {
            "trim" => value.Trim(),
            "filename" => value[(value.LastIndexOfAny(['/', '\\']) + 1)..],
            "extension" when argument.Length > 0 && value.Length > 0 => Path.ChangeExtension(value, argument),
            "upper" => value.ToUpperInvariant(),
            "lower" => value.ToLowerInvariant(),
            _ => value,
        };
    }

    private static (string Name, string Argument) Split(string transform)
    {
        var colon = transform.IndexOf(':');
        return colon < 0
            ? (transform.Trim().ToLowerInvariant(), string.Empty)
            : (transform[..colon].Trim().ToLowerInvariant(), transform[(colon + 1)..].Trim());
    }

    private string Alias(string value)
    {
        foreach (var (from, to) in Aliases ?? [])
        {
            if (string.Equals(from, value, StringComparison.OrdinalIgnoreCase))
            {
                return to;
            }
        }

        return value;
    }
}

/// <summary>One rule of a <see cref="Binding"/>: when the condition text matches, the value is <see cref="Then"/>.</summary>
public sealed class BindingRule
{
    /// <summary>A condition in the text form <see cref="Condition.Parse"/> reads.</summary>
    public string? When { get; set; }

    public string? Then { get; set; }
}
