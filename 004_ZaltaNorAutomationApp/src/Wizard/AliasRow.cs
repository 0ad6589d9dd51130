/*
 * Holds one editable mapping from a source printer name to an installed printer name, and checks
 * the target against the installed list. The check passes whenever that list is empty, so rows are
 * never flagged before any printers are known.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZaltaNor.Automation.App.Wizard;

/// <summary>One editable <c>SourcePrinter → InstalledPrinterName</c> alias row.</summary>
public sealed partial class AliasRow : ObservableObject
{
    /// <summary>True when this row's current value is non-empty and doesn't
    /// match any installed printer (case-insensitive).</summary>
    public bool IsUnknownPrinter =>
        !string.IsNullOrWhiteSpace(To)
        && InstalledPrinters.Count > 0
        && !InstalledPrinters.Contains(To, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The toolkit generates an observable From property from this field.
    /// </summary>
    [ObservablePropertyAttribute]
    private string _from = string.Empty;

    /// <summary>
    /// Setting To also raises change notification for IsUnknownPrinter, so a bound warning
    /// refreshes as the value is edited.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsUnknownPrinter))]
    [ObservablePropertyAttribute]
    private string _to = string.Empty;

    public ObservableCollection<string> InstalledPrinters { get; init; } = new();
}
