using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaNor.Engine.Data;

/// <summary>
/// Per-instance reserved variables injected for every page so the label
/// can show "Page 3 / 12" without the user having to wire up a column.
/// Names use the leading-underscore convention.
///
/// <para>Keep the constants stable: they end up in saved project
/// bindings ("{{_PageIndex}}"). Renaming would break existing
/// templates.</para>
/// </summary>
public static class PageContext
{
    /// <summary>Current instance index, 1-based.</summary>
    public const string KeyIndex = "_PageIndex";

    /// <summary>Total instances on the current run.</summary>
    public const string KeyTotal = "_PageTotal";

    /// <summary>
    /// Returns a copy of the binding dictionary augmented with the two
    /// page keys (case-insensitive).
    /// </summary>
    public static IReadOnlyDictionary<string, string> Augment(
        IReadOnlyDictionary<string, string>? source,
        int pageIndex,
        int pageTotal)
    {
        // The copy uses ordinal case-insensitive keys even when the source compares exactly; if
        // the source has keys differing only by case, this constructor throws.
        var dict = source is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(source, StringComparer.OrdinalIgnoreCase);
        // Invariant culture keeps digits ASCII with no grouping, whatever the user's locale.
        dict[KeyIndex] = pageIndex.ToString(CultureInfo.InvariantCulture);
        dict[KeyTotal] = pageTotal.ToString(CultureInfo.InvariantCulture);
        return dict;
    }

    /// <summary>
    /// Augments the binding dictionary with logical page values derived
    /// from physical ones when several copies share a page:
    /// <c>logical = ceil(physical / cpp)</c>, and
    /// <c>logicalTotal = ceil(physicalTotal / cpp)</c> (at least 1).
    /// When <paramref name="copiesPerPage"/> is 0 or 1 the call collapses
    /// to the same numbers as
    /// <see cref="Augment(IReadOnlyDictionary{string, string}?, int, int)"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Augment(
        IReadOnlyDictionary<string, string>? source,
        int physicalIndex,
        int physicalTotal,
        int copiesPerPage)
    {
        var cpp = Math.Max(1, copiesPerPage);
        // Indices below 1 clamp to page 1. Example: cpp 4, physical 5 gives (5-1)/4+1 = 2.
        var logical = (Math.Max(1, physicalIndex) - 1) / cpp + 1;
        // Ceiling division keeps the total at least 1 even when physicalTotal is 0. Example: 10
        // copies at 4 per page gives (10+3)/4 = 3.
        var logicalTotal = Math.Max(1, (physicalTotal + cpp - 1) / cpp);
        return Augment(source, logical, logicalTotal);
    }
}
