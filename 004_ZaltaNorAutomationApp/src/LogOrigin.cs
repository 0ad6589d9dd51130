namespace ZaltaNor.Automation.App;

/// <summary>
/// Which process wrote a log entry.
/// </summary>
public enum LogOrigin
{
    Window = 0,
    Service = 1,
}
