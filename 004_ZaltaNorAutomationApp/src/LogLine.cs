namespace ZaltaNor.Automation.App;

/// <summary>
/// One line of the log tab: a message from this window's engine or from the service's log file.
/// <paramref name="Seq"/> keeps the arrival order of lines with the same time.
/// </summary>
public sealed record LogLine(long Seq, DateTime At, string Message, string Level, LogOrigin Origin);
