using System.Globalization;
using System.Text.RegularExpressions;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;

namespace ZaltaNor.Engine.Rendering;

/// <summary>
/// Fills the <c>{Name}</c> / <c>{{Name}}</c> tokens of element content: values by name, the
/// counter token <c>{_Counter}</c> and the date and time tokens (<c>{_DatumCas}</c>, <c>{_Date}</c>,
/// <c>{_Time}</c>...). Unknown tokens stay as written.
/// </summary>
public static class PlaceholderHelper
{
    private static readonly Regex Token = new(@"\{\{([^{}]+)\}\}|\{([^{}]+)\}", RegexOptions.Compiled);

    private static readonly string[] CounterTokens = ["_Counter", "_Čítač"];
    private static readonly string[] TimeTokens = ["_Time", "_Cas", "_Čas"];
    private static readonly string[] DateTokens = ["_DateTime", "_DatumCas", "_Date", "_Datum"];

    public static string Resolve(
        string? text,
        IReadOnlyDictionary<string, string>? placeholders,
        long? counterValue = null,
        string? counterPrefix = null,
        string? counterSuffix = null,
        int counterPadding = 0,
        bool dateEnabled = false,
        int dateOffsetDays = 0,
        int dateOffsetMonths = 0,
        int dateOffsetYears = 0,
        string? dateFormat = null)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        return Token.Replace(text, match =>
        {
            var name = (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).Trim();

            // Values handed in win over the built-in tokens.
            if (placeholders is not null && placeholders.TryGetValue(name, out var value)) return value;

            if (counterValue is { } counter && CounterTokens.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                return (counterPrefix ?? string.Empty)
                    + counter.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(0, counterPadding), '0')
                    + (counterSuffix ?? string.Empty);
            }

            var isTime = TimeTokens.Contains(name, StringComparer.OrdinalIgnoreCase);
            if (isTime || DateTokens.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                var now = DateTime.Now;
                if (dateEnabled) now = now.AddDays(dateOffsetDays).AddMonths(dateOffsetMonths).AddYears(dateOffsetYears);
                var format = isTime ? "HH:mm" : string.IsNullOrWhiteSpace(dateFormat) ? "dd.MM.yyyy" : dateFormat;
                return now.ToString(format, CultureInfo.CurrentCulture);
            }

            return match.Value;
        });
    }

    /// <summary>
    /// The values a label is printed with: the prompt fields' defaults, the given values over them,
    /// then the named text and barcode elements' content under their names where no value has that
    /// name. Keys ignore case.
    /// </summary>
    public static Dictionary<string, string> MergePlaceholders(LabelDocument document, IReadOnlyDictionary<string, string>? values)
    {
        ArgumentNullException.ThrowIfNull(document);
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var prompt in document.PromptFields)
        {
            if (!string.IsNullOrEmpty(prompt.Name)) merged[prompt.Name] = prompt.DefaultValue ?? string.Empty;
        }
        if (values is not null)
        {
            foreach (var (key, value) in values) merged[key] = value;
        }
        AddElementValues(document, merged);
        return merged;
    }

    /// <summary>
    /// The content of every named text and barcode element under the element's name, so one element
    /// can show another's value as <c>{Name}</c>.
    /// </summary>
    public static Dictionary<string, string> BuildElementPlaceholders(LabelDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AddElementValues(document, values);
        return values;
    }

    private static void AddElementValues(LabelDocument document, Dictionary<string, string> values)
    {
        foreach (var element in document.Elements)
        {
            if (element is not (TextElement or BarcodeElement)
                || string.IsNullOrWhiteSpace(element.Name) || values.ContainsKey(element.Name)) continue;
            values[element.Name] = ContentOf(element, values) ?? string.Empty;
        }
    }

    /// <summary>
    /// The content a text, barcode or RFID element shows with these values: its content chain when
    /// it has one, else its content with the tokens filled; null for other elements.
    /// </summary>
    internal static string? ContentOf(ElementBase element, IReadOnlyDictionary<string, string>? values) => element switch
    {
        TextElement { DataSource.HasSegments: true } text => ContentSourceEvaluator.Evaluate(text.DataSource, values),
        TextElement text => Resolve(text.Content, values,
            text.CounterEnabled ? text.CounterCurrentValue : null, text.CounterPrefix, text.CounterSuffix, text.CounterPadding,
            text.DateEnabled, text.DateOffsetDays, text.DateOffsetMonths, text.DateOffsetYears, text.DateFormat),
        BarcodeElement { DataSource.HasSegments: true } barcode => ContentSourceEvaluator.Evaluate(barcode.DataSource, values),
        BarcodeElement barcode => Resolve(barcode.Content, values),
        RfidElement { DataSource.HasSegments: true } rfid => ContentSourceEvaluator.Evaluate(rfid.DataSource, values),
        RfidElement rfid => Resolve(rfid.Content, values),
        _ => null,
    };
}
