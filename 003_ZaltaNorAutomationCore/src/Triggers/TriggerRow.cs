using System;
using System.Collections.Generic;

namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>
/// One trigger event row. The trigger data is content-free before data binding:
/// every source adapter normalizes its rows to this shape and every column value
/// is bound into the profile's template at print time.
/// </summary>
public sealed class TriggerRow
{
    /// <summary>
    /// Built on first read of FieldsForPlaceholders and then reused; Fields never changes after
    /// construction, so the cached map stays valid.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _forPlaceholders;

    public TriggerRow(string rowKey, IReadOnlyDictionary<string, string> fields)
    {
        // A blank key is rejected because it is the row's identity within its source.
        ArgumentException.ThrowIfNullOrWhiteSpace(rowKey);
        ArgumentNullException.ThrowIfNull(fields);

        RowKey = rowKey;
        // Reuse the same case-insensitive dictionary the SQLite source already built for a row,
        // instead of paying for a second identical copy per row.
        Fields = fields is Dictionary<string, string> d
                 && d.Comparer == StringComparer.OrdinalIgnoreCase
            ? d
            : new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Stable per-source identity of the row (takeoff id, detector serial + timestamp, TSConsole Id, spool token, …).</summary>
    public string RowKey { get; }

    /// <summary>Every extracted column — the system columns, auto-detected driver columns, and SQLite source extras.</summary>
    public IReadOnlyDictionary<string, string> Fields { get; }

    /// <summary>
    /// The fields the placeholders resolve against: <see cref="Fields"/> plus, for each
    /// extracted column that has a configured (possibly custom) name, the engine's stock
    /// system property name — so a template authored against the stock design
    /// (<c>{Barcode}</c>, <c>{Plu}</c>, <c>{Amount}</c>, …, or DelpilavS's legacy
    /// <c>{Tag.Field}</c>) keeps binding when the operator renames a system column. An
    /// alias never overrides a field the row itself carries; exact per-row keys
    /// (<c>{Tag.Plu.7}</c>, a stock token for a custom extra ring such as a role-less
    /// SQLite <c>Plu2</c>) already resolve against <see cref="Fields"/> itself.
    /// </summary>
    public IReadOnlyDictionary<string, string> FieldsForPlaceholders
    {
        get
        {
            // Two threads reading this at once can each build a map; both hold the same entries,
            // so the later write is harmless.
            if (_forPlaceholders is not null)
            {
                return _forPlaceholders;
            }

            // A copy is made so the aliases never land in Fields itself.
            var fields = new Dictionary<string, string>(Fields, StringComparer.OrdinalIgnoreCase);
            foreach (var (alias, canonical) in SystemColumns.LegacyAliasesFor(Fields.Keys))
            {
                // An alias never replaces a key the row already has, so a real column always wins
                // over a stock name.
                if (!fields.ContainsKey(alias))
                {
                    fields[alias] = Fields[canonical];
                }
            }

            // Assignment and return in one step caches the result for later reads.
            return _forPlaceholders = fields;
        }
    }

    /// <summary>Looks up a field by name using ordinal case-insensitive matching; missing fields return the empty string.</summary>
    public string Field(string column) => Fields.TryGetValue(column, out var value)
        ? value
        : SystemColumns.Canonical(column) is { } canonical
          && Fields.TryGetValue(canonical, out value)
            ? value
            : string.Empty;
}
