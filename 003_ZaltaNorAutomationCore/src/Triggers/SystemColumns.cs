namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>
/// System columns injected into every <see cref="TriggerRow"/>, on top of the
/// payload's own fields. Names are the English constants; historical names
/// are kept as aliases.
/// </summary>
public static class SystemColumns
{
    /// <summary>Prefix identifying a system column inside <see cref="TriggerRow.Fields"/>.</summary>
    public const string Prefix = "_";

    /// <summary>Name of the source file column.</summary>
    public const string File = "_File";

    /// <summary>Name of the sub-folder column.</summary>
    public const string Subfolder = "_Subfolder";

    /// <summary>Name of the receipt timestamp column.</summary>
    public const string Received = "_Received";

    /// <summary>Name of the profile column - which profile routed the row.</summary>
    public const string Profile = "_Profile";

    /// <summary>Name of the sender column.</summary>
    public const string Sender = "_Sender";

    /// <summary>Name of the payload content column.</summary>
    public const string Content = "_Content";

    /// <summary>Name of the payload length column, in bytes.</summary>
    public const string Bytes = "_Bytes";

    /// <summary>
    /// Canonical column written by the current version for a
    /// backward-compatibility alias, or <c>null</c> when the name is not an alias.
    /// </summary>
    public static string? Canonical(string column) =>
        Legacy.TryGetValue(column, out string? canonical) ? canonical : null;

    /// <summary>
    /// One (legacy, canonical) pair per historical alias whose canonical
    /// column is among the given columns.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> LegacyAliasesFor(
        IEnumerable<string> columns)
    {
        // Built with OrdinalIgnoreCase so that "_file" in the payload still matches the canonical
        // "_File".
        var present = new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
        // Yields pairs in the dictionary's enumeration order; when no canonical column is present,
        // nothing is yielded.
        foreach (KeyValuePair<string, string> pair in Legacy)
        {
            if (present.Contains(pair.Value))
            {
                yield return pair;
            }
        }
    }

    /// <summary>
    /// Historical Czech name for a system column -> the column written by the
    /// current version.
    /// </summary>
    private static readonly Dictionary<string, string> Legacy = new(StringComparer.OrdinalIgnoreCase)
    {
        ["_Soubor"] = File,
        ["_Podslozka"] = Subfolder,
        ["_Prijato"] = Received,
        ["_Profil"] = Profile,
        ["_Odesilatel"] = Sender,
        ["_Obsah"] = Content,
        ["_Bajty"] = Bytes,
    };
}
