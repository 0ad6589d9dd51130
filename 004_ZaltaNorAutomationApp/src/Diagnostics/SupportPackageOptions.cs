namespace ZaltaNor.Automation.App.Diagnostics;

/// <summary>
/// What goes into a support package.
/// </summary>
/// <param name="DataRoot">The automation service's data root.</param>
/// <param name="OutputPath">Where the package is written.</param>
/// <param name="IncludeRowData">
/// Whether the row data is included. It can hold customer data.
/// </param>
/// <param name="ServiceState">The Windows service's current state, if installed.</param>
/// <param name="ServiceAccount">The account the service runs as, if installed.</param>
public sealed record SupportPackageOptions(
    string DataRoot,
    string OutputPath,
    bool IncludeRowData,
    string? ServiceState = null,
    string? ServiceAccount = null)
{
    /// <summary>Days of history covered by the logs.</summary>
    public int LogDays { get; init; } = 7;

    /// <summary>Days of history covered by the printing audit log.</summary>
    public int HistoryDays { get; init; } = 14;
}
