using System;
using ZaltaNor.PrintStation.Resources;

namespace ZaltaNor.PrintStation.ViewModels;

/// <summary>
/// One scan key/value pair for display in a key-value table.
/// </summary>
public sealed record ScanField(string Name, string Value);

/// <summary>
/// One row in the scan-history table. Stores just enough to show the
/// operator what happened without holding the whole PrintRequest alive.
/// </summary>
public sealed record ScanHistoryEntry(
    DateTime Time, string Code, string Template, int Copies,
    string Printer, bool Ok, string? Error)
{
    /// <summary>
    /// Format "HH:mm:ss" gives a 24-hour clock time with no date, so rows from different days look
    /// alike; e.g. 14:05:09. The culture's time separator replaces ':' unless it is escaped.
    /// </summary>
    public string TimeText => Time.ToString("HH:mm:ss");

    /// <summary>One-line description for the table. Success rows show
    /// the code, template, copies and printer; failure rows show the
    /// code and the error.</summary>
    public string Summary => Ok
        ? Strings.Format("Scan_HistoryOk", Code, Template, Copies, Printer)
        : Strings.Format("Scan_HistoryFailed", Code, Error);
}
