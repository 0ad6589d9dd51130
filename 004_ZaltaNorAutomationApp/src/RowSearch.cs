namespace ZaltaNor.Automation.App;

/// <summary>
/// The search box of the history and log lists: every term typed must appear, case-insensitively,
/// in at least one of the row's fields.
/// </summary>
public static class RowSearch
{
    /// <summary>An empty search matches every row.</summary>
    public static bool Matches(string? search, params string?[] fields)
    {
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        return search.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .All(term => fields.Any(field => field?.Contains(term, StringComparison.CurrentCultureIgnoreCase) == true));
    }
}
