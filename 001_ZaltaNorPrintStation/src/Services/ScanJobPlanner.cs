using System.Globalization;
using ZaltaNor.PrintStation.Models;

namespace ZaltaNor.PrintStation.Services;

/// <summary>
/// Resolves, from one scanned row, everything the print job needs: the template, the copy
/// count and the printer. Each piece either comes from a fixed value typed into Settings or
/// from a column of the row.
/// </summary>
/// <remarks>
/// Pure logic: it touches neither the view nor the printer, so tests can run it with a plain
/// dictionary in hand. The strings it returns are localization KEYS rather than final text,
/// which keeps this class unaware of the UI language.
/// </remarks>
public static class ScanJobPlanner
{
    /// <summary>Locates the template file for this row.</summary>
    public static ScanPlan<string> Template(ScanSettings scan,
        IReadOnlyDictionary<string, string> record, string? templateFolder)
    {
        string? reference;
        if (scan.TemplateMode == ScanTemplateMode.FromColumn)
        {
            if (!TryColumn(record, scan.TemplateColumn, out reference))
                return ScanPlan<string>.Fail("Scan_ErrorColumnMissing", scan.TemplateColumn ?? "");
            if (string.IsNullOrWhiteSpace(reference))
                return ScanPlan<string>.Fail("Scan_ErrorTemplateEmpty", scan.TemplateColumn);
        }
        else
        {
            reference = scan.TemplateFile;
            if (string.IsNullOrWhiteSpace(reference))
                return ScanPlan<string>.Fail("Scan_ErrorTemplateNotSet");
        }

        var path = TemplateLocator.Find(reference, templateFolder);
        return path == null
            ? ScanPlan<string>.Fail("Scan_ErrorTemplateNotFound", reference)
            : ScanPlan<string>.Ok(path);
    }

    /// <summary>
    /// Decides how many copies are printed, either from a column of the row or from the
    /// typed count, and checks it against the configured maximum.
    /// </summary>
    /// <param name="typed">The typed copy count, used when the count is not read from a column.</param>
    public static ScanPlan<int> Copies(ScanSettings scan,
        IReadOnlyDictionary<string, string> record, string? typed)
    {
        string? raw;
        if (scan.CopiesMode == ScanCopiesMode.FromColumn)
        {
            if (!TryColumn(record, scan.CopiesColumn, out raw))
                return ScanPlan<int>.Fail("Scan_ErrorColumnMissing", scan.CopiesColumn ?? "");
        }
        else
        {
            raw = typed;
        }

        var max = Math.Max(1, scan.MaxCopies);
        if (!TryWholeNumber(raw, out var value))
            return ScanPlan<int>.Fail("Scan_ErrorCopiesInvalid", (raw ?? "").Trim(), max);
        if (value < 1 || value > max)
            return ScanPlan<int>.Fail("Scan_ErrorCopiesRange", value, max);
        return ScanPlan<int>.Ok(value);
    }

    /// <summary>
    /// Null means no printer is named for the job; otherwise the named printer is used.
    /// </summary>
    public static ScanPlan<string?> Printer(ScanSettings scan,
        IReadOnlyDictionary<string, string> record, string stationPrinter)
    {
        if (scan.PrinterMode != ScanPrinterMode.FromColumn)
            return ScanPlan<string?>.Ok(string.IsNullOrWhiteSpace(stationPrinter) ? null : stationPrinter);
        if (!TryColumn(record, scan.PrinterColumn, out var raw))
            return ScanPlan<string?>.Fail("Scan_ErrorColumnMissing", scan.PrinterColumn ?? "");
        if (string.IsNullOrWhiteSpace(raw))
            return ScanPlan<string?>.Fail("Scan_ErrorPrinterEmpty", scan.PrinterColumn);
        return ScanPlan<string?>.Ok(raw.Trim());
    }

    private static bool TryColumn(IReadOnlyDictionary<string, string> record, string? column, out string? value)
    {
        value = null;
        return !string.IsNullOrWhiteSpace(column) && record.TryGetValue(column.Trim(), out value);
    }

    /// <summary>Parsed with <c>InvariantCulture</c>, a comma read as a decimal point; only whole numbers pass.</summary>
    private static bool TryWholeNumber(string? text, out int value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (!decimal.TryParse(text.Trim().Replace(',', '.'),
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out var decimalValue))
            return false;
        if (decimalValue != decimal.Truncate(decimalValue) ||
            decimalValue > int.MaxValue || decimalValue < int.MinValue)
            return false;
        value = (int)decimalValue;
        return true;
    }
}

/// <summary>
/// A planning step either produces a value or a localization key for its error.
/// The arguments fill in the message.
/// </summary>
public sealed record ScanPlan<T>(bool Success, T? Value, string? ErrorKey, object[] ErrorArgs)
{
    public static ScanPlan<T> Ok(T value) => new(true, value, null, Array.Empty<object>());
    public static ScanPlan<T> Fail(string key, params object[] args) => new(false, default, key, args);
}
