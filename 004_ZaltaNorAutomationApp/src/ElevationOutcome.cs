namespace ZaltaNor.Automation.App;

/// <summary>
/// Result of asking for elevated rights.
/// </summary>
public enum ElevationOutcome
{
    Succeeded = 0,
    Cancelled = 1,
    Failed = 2,
}
