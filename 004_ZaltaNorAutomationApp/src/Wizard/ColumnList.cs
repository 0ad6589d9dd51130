namespace ZaltaNor.Automation.App.Wizard;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

/// <summary>Keeps an <see cref="ObservableCollection{T}"/> in step with the column list the database returns.</summary>
/// <remarks>
/// The wizard asks the sampler again on every visit and hands the fresh answer here, so the menu can
/// follow a column that has since been added, dropped, or renamed.
/// </remarks>
public static class ColumnList
{
    /// <summary>Drops the columns that are gone, inserts the ones that are new and moves every stayer to the position the database gave it.</summary>
    /// <param name="target">The list to bring up to date — the one the menus bind, not the database's own.</param>
    /// <param name="columns">The fresh answer, in the database's column order. Each name at most once; the order is the menu's.</param>
    public static void Sync(ObservableCollection<string> target, IReadOnlyList<string> columns)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(columns);

        // Ordinal, like IndexOf, so names differing only in case count as different columns and a
        // renamed casing is dropped and reinserted.
        HashSet<string> fresh = new(columns, StringComparer.Ordinal);

        // Back to front, so a removal never shunts a name the walk has yet to reach.
        for (int i = target.Count - 1; i >= 0; i--)
        {
            if (!fresh.Contains(target[i]))
            {
                target.RemoveAt(i);
            }
        }

        // `Move` rather than clear-and-refill — a cleared `ItemsControl` forgets its scroll position.
        for (int i = 0; i < columns.Count; i++)
        {
            // Searching from i on is enough: slots before i already hold columns[0..i-1] in order.
            // Example: target [B, A], columns [A, B] moves A from 1 to 0.
            int at = IndexOf(target, columns[i], i);
            if (at != i)
            {
                // A name found further on moves up; a name not found (`-1`) is inserted here.
                if (at > i)
                {
                    target.Move(at, i);
                }
                else
                {
                    // After the removal pass every remaining name is in columns, so only a new
                    // name can be missing; it is inserted at i.
                    target.Insert(i, columns[i]);
                }
            }
        }

        // Whatever is left beyond the database's columns is surplus.
        while (target.Count > columns.Count)
        {
            // This only trims when columns repeats a name, since the second copy is inserted while
            // the first stays further on.
            target.RemoveAt(target.Count - 1);
        }
    }

    /// <summary>The index of the first occurrence of <paramref name="value"/> at or after <paramref name="start"/>, or <c>-1</c>.</summary>
    private static int IndexOf(ObservableCollection<string> list, string value, int start)
    {
        for (int i = start; i < list.Count; i++)
        {
            if (string.Equals(list[i], value, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }
}
