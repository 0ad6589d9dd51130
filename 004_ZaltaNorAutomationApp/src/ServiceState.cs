namespace ZaltaNor.Automation.App;

/// <summary>
/// Install and run state of the service.
/// </summary>
public enum ServiceState
{
    NotInstalled = 0,
    Stopped = 1,
    Running = 2,
    Other = 3,
}
