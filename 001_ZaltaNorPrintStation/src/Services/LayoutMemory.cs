using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaNor.PrintStation.Services;

/// <summary>
/// Remembers the operator's pane layout between runs. Each split is remembered under its own key, so
/// different workspaces can keep different arrangements.
/// </summary>
public static class LayoutMemory
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZaltaNor.PrintStation", "layout.json");

    /// <summary>
    /// Loaded lazily on first access, then held for the rest of the process and shared by every
    /// key.
    /// </summary>
    private static Dictionary<string, double>? _values;
    private static Dictionary<string, double> Values
    {
        get
        {
            if (_values is not null) return _values;
            try
            {
                _values = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(FilePath)) ?? new()
                    : new();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // A missing, locked or malformed file starts the layout empty rather than failing
                // the window that asked.
                _values = new();
            }
            return _values;
        }
    }

    public static double? Get(string key) => Values.TryGetValue(key, out var value) ? value : null;

    public static void Set(string key, double value)
    {
        // The in-memory value is updated before the write, so Get returns it even when saving
        // fails.
        Values[key] = value;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The divider is remembered for the session either way; losing it across runs is the worst case.
        }
    }

    /// <summary>The first column gets the canvas, so the second pane's share is what was remembered.</summary>
    public static void RestoreSplit(string key, ColumnDefinition first, ColumnDefinition second)
    {
        // Shares at or beyond the 0.05 and 0.95 bounds are ignored, so neither pane is restored
        // almost hidden.
        if (Get(key) is not { } share || share is <= 0.05 or >= 0.95) return;
        first.Width = new GridLength(1 - share, GridUnitType.Star);
        second.Width = new GridLength(share, GridUnitType.Star);
    }

    public static void SaveSplit(string key, ColumnDefinition first, ColumnDefinition second)
    {
        var total = first.ActualWidth + second.ActualWidth;
        // Before layout both widths are zero, and dividing would store NaN.
        if (total <= 0) return;
        // Example: widths 600 and 200 give a total of 800 and a share of 0.25, so the columns
        // become 0.75* and 0.25*.
        var share = second.ActualWidth / total;
        // Keep the ratio, not the pixels: the window opens at a different width than the operator is left with.
        first.Width = new GridLength(1 - share, GridUnitType.Star);
        second.Width = new GridLength(share, GridUnitType.Star);
        Set(key, share);
    }
}
