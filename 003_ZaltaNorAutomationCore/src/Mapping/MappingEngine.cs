using System.Globalization;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Automation.Core.Mapping;

/// <summary>
/// Turns one trigger row into a print job through a profile's <see cref="JobMapping"/>. A row the
/// filter leaves out, or that asks for no label, is skipped; a row whose values cannot be had
/// (a missing column, copies that are no number or over the limit) fails for review.
/// </summary>
public static class MappingEngine
{
    /// <summary>A binding names a column the row lacks or cannot resolve.</summary>
    public const string UnresolvedCode = "LP-2001";

    /// <summary>A resolved value is unusable: blank template or printer, copies or counter not a number.</summary>
    public const string InvalidValueCode = "LP-2002";

    /// <summary>The row asks for more labels than the mapping allows.</summary>
    public const string TooManyCopiesCode = "LP-2003";

    public static MappingResult Map(JobMapping mapping, TriggerRow row)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        ArgumentNullException.ThrowIfNull(row);

        try
        {
            if (!string.IsNullOrWhiteSpace(mapping.Filter) && !Condition.Parse(mapping.Filter).Matches(row))
            {
                return MappingResult.Skipped(CoreText.Format("Mapping_FilteredOut", mapping.Filter));
            }

            var template = mapping.Template.Resolve(row).Trim();
            if (template.Length == 0)
            {
                return Fail(InvalidValueCode, CoreText.Get("Mapping_TemplateBlank"));
            }

            var printer = mapping.Printer.Resolve(row).Trim();
            if (printer.Length == 0)
            {
                return Fail(InvalidValueCode, CoreText.Get("Mapping_PrinterBlank"));
            }

            var copiesText = mapping.Copies.Resolve(row);
            if (!TryNumber(copiesText, out var copies))
            {
                return Fail(InvalidValueCode, CoreText.Format("Mapping_NotANumber", nameof(JobMapping.Copies), copiesText));
            }

            // Labels the row asks for: the copies, or one per counter value of a range.
            var labels = copies;
            int? counterFrom = null;
            int? counterTo = null;
            if (mapping.CounterFrom is { IsEmpty: false } && mapping.CounterTo is { IsEmpty: false })
            {
                var fromText = mapping.CounterFrom.Resolve(row);
                var toText = mapping.CounterTo.Resolve(row);
                if (!TryNumber(fromText, out var from))
                {
                    return Fail(InvalidValueCode, CoreText.Format("Mapping_NotANumber", nameof(JobMapping.CounterFrom), fromText));
                }

                if (!TryNumber(toText, out var to) || to < from)
                {
                    return Fail(InvalidValueCode, CoreText.Format("Mapping_NotANumber", nameof(JobMapping.CounterTo), toText));
                }

                counterFrom = from;
                counterTo = to;
                labels = (int)Math.Min(int.MaxValue, (long)to - from + 1);
            }

            if (labels < 1)
            {
                return MappingResult.Skipped(CoreText.Get("Mapping_NoCopies"));
            }

            if (labels > mapping.MaxCopies)
            {
                return Fail(TooManyCopiesCode, CoreText.Format("Mapping_TooManyCopies", labels, mapping.MaxCopies));
            }

            var data = mapping.Data == DataMode.Listed ? Listed(mapping, row) : Remaining(mapping, row);
            return MappingResult.Mapped(new PrintJob(
                template,
                mapping.TemplateRoot,
                printer,
                copies,
                counterFrom,
                counterTo,
                data));
        }
        catch (InvalidOperationException ex)
        {
            return Fail(UnresolvedCode, ex.Message);
        }
        catch (FormatException ex)
        {
            return Fail(UnresolvedCode, ex.Message);
        }
    }

    /// <summary>Every field of the row (system columns included) except those a column binding takes.</summary>
    private static Dictionary<string, string> Remaining(JobMapping mapping, TriggerRow row)
    {
        var taken = new[] { mapping.Template, mapping.Printer, mapping.Copies, mapping.CounterFrom, mapping.CounterTo }
            .Select(binding => binding?.Column)
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return row.FieldsForPlaceholders
            .Where(field => !taken.Contains(field.Key))
            .ToDictionary(field => field.Key, field => field.Value, StringComparer.OrdinalIgnoreCase);
    }

    private static Dictionary<string, string> Listed(JobMapping mapping, TriggerRow row)
    {
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (placeholder, column) in mapping.DataColumns ?? [])
        {
            data[placeholder] = Binding.FieldOf(row, column);
        }

        return data;
    }

    private static bool TryNumber(string text, out int value) =>
        int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    private static MappingResult Fail(string code, string message) =>
        MappingResult.Failed(new JobError(code, message, Permanent: true));
}
