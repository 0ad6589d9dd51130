using System.Text.Json;

namespace ZaltaNor.Automation.App;

/// <summary>A readable step for the history dialog — the recorded detail reformatted.</summary>
public sealed record HistoryStepView(DateTime At, string Stage, string Detail);

public static class HistoryDetail
{
    /// <summary>
    /// Flat JSON objects of string values become one "key = value" per line, e.g. {"a":"1","b":"2"}
    /// gives "a = 1" and "b = 2" on separate lines.
    /// </summary>
    public static string? FormatInput(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            var fields = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            return fields is null
                ? json
                : string.Join(Environment.NewLine, fields.Select(f => f.Key + " = " + f.Value));
        }
        catch (JsonException)
        {
            // Invalid JSON, or an object with non-string values, is shown as the raw text rather
            // than failing the dialog.
            return json;
        }
    }
}
