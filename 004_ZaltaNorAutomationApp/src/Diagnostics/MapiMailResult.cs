namespace ZaltaNor.Automation.App.Diagnostics;

/// <summary>
/// Outcome of an attempt to send mail through MAPI.
/// </summary>
public enum MapiMailResult
{
    Done = 0,
    Cancelled = 1,
    Unsupported = 2,
}
