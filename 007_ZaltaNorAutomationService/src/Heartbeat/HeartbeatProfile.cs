namespace ZaltaNor.Automation.Service.Heartbeat;

/// <summary>Immutable operational state for one profile.</summary>
public sealed record HeartbeatProfile(
    string ProfileId,
    string Name,
    string State,
    DateTimeOffset? LastBatchUtc,
    int Printed,
    int Failed,
    string LastError,
    DateTimeOffset? StartedUtc = null,
    int Events = 0);
