namespace ZaltaNor.Automation.Core.Running;

/// <summary>
/// Where a profile's runner is in its life. Kept separate from "is it
/// printing right now" because it says nothing about the trigger: a stopped
/// profile is perfectly healthy, and a running one may be waiting on a busy
/// legacy system rather than doing anything.
/// </summary>
public enum ProfileState
{
    /// <summary>Not running. The resting state.</summary>
    Stopped,

    /// <summary>Between <see cref="AutomationService.Start"/> and the first batch of the watch loop.</summary>
    Starting,

    /// <summary>Polling its source normally.</summary>
    Running,

    /// <summary>The watch loop ended with a fault; see <see cref="ProfileStatus.LastError"/>.</summary>
    Faulted,

    /// <summary>Running, but the last poll could not reach its source.</summary>
    Waiting,
}
