using System.Diagnostics;
using ZaltaNor.Automation.Core.Localization;

namespace ZaltaNor.Automation.Service.Diagnostics;

/// <summary>Service lifecycle and failure entries for administrators.</summary>
public interface IServiceEventLog
{
    void Started();

    void Stopped();

    void Refused(string message);

    void Warning(string message);

    void Fatal(string message, Exception exception);
}

/// <summary>Windows Event Log writer.</summary>
/// <remarks>
/// Failures to create the event source or to write the entry because of missing rights or the
/// Windows environment are ignored; any other failure propagates.
/// </remarks>
public sealed class WindowsEventLogWriter : IServiceEventLog
{
    private const string SourceName = "ZaltaNorAutomation";
    private const string LogName = "Application";

    /// <summary>
    /// Each entry kind has a fixed event id from 1000 to 1004, so administrators can filter by id;
    /// changing one breaks those filters.
    /// </summary>
    public void Started() => Write(CoreText.Get("Service_EventLogStarted"),
        EventLogEntryType.Information, 1000);

    public void Stopped() => Write(CoreText.Get("Service_EventLogStopped"),
        EventLogEntryType.Information, 1001);

    /// <summary>
    /// The message comes first and the whole exception, including its stack trace, follows on a new
    /// line, so one entry carries both.
    /// </summary>
    public void Fatal(string message, Exception exception) =>
        Write($"{message}{Environment.NewLine}{exception}", EventLogEntryType.Error, 1002);

    public void Refused(string message) => Write(message, EventLogEntryType.Error, 1003);

    public void Warning(string message) => Write(message, EventLogEntryType.Warning, 1004);

    private static void Write(string message, EventLogEntryType type, int eventId)
    {
        try
        {
            // Creating the source needs administrative rights the first time; without them the
            // check or creation fails and the entry is dropped silently rather than stopping the
            // service.
            if (!EventLog.SourceExists(SourceName))
            {
                EventLog.CreateEventSource(SourceName, LogName);
            }

            EventLog.WriteEntry(SourceName, message, type, eventId);
        }
        catch (Exception exception) when (exception
            is System.Security.SecurityException
            or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            // The event log is optional: lacking rights or an unusable event log never blocks
            // the service lifecycle.
        }
    }
}

/// <summary>Silent testable writer.</summary>
public sealed class NullServiceEventLog : IServiceEventLog
{
    /// <summary>
    /// The private constructor leaves this as the only instance, and every method does nothing, so
    /// tests can pass it wherever a writer is required.
    /// </summary>
    public static readonly NullServiceEventLog Instance = new();

    private NullServiceEventLog()
    {
    }

    public void Started()
    {
    }
    public void Stopped()
    {
    }
    public void Refused(string message)
    {
    }
    public void Warning(string message)
    {
    }
    public void Fatal(string message, Exception exception)
    {
    }
}
