namespace ZaltaNor.Designer.Services;

/// <summary>Outcome of comparing the running build against the latest release.</summary>
public enum UpdateCheckState
{
    UpToDate,
    UpdateAvailable,
    NetworkError
}

/// <summary>Snapshot of an update check.</summary>
public sealed record UpdateCheckResult(
    UpdateCheckState State,
    ReleaseDescriptor? Release,
    bool MaintenanceCoversNewBuild,
    string? ErrorMessage)
{
    /// <summary>
    /// An up-to-date build needs no new licence coverage, so MaintenanceCoversNewBuild is always
    /// true here.
    /// </summary>
    public static UpdateCheckResult UpToDate(ReleaseDescriptor r) =>
        new(UpdateCheckState.UpToDate, r, MaintenanceCoversNewBuild: true, ErrorMessage: null);

    public static UpdateCheckResult UpdateAvailable(ReleaseDescriptor r, bool maintenanceCovers) =>
        new(UpdateCheckState.UpdateAvailable, r, maintenanceCovers, ErrorMessage: null);

    /// <summary>
    /// A failed check carries no release, and MaintenanceCoversNewBuild is false so callers never
    /// treat an unknown release as covered.
    /// </summary>
    public static UpdateCheckResult NetworkError(string message) =>
        new(UpdateCheckState.NetworkError, Release: null, MaintenanceCoversNewBuild: false, ErrorMessage: message);
}
