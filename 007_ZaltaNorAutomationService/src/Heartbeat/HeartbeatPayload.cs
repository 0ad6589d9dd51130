namespace ZaltaNor.Automation.Service.Heartbeat;

/// <summary>The document the heartbeat file holds: when it was written and how every profile stood at that moment.</summary>
public sealed record HeartbeatPayload(DateTimeOffset UpdatedUtc, IReadOnlyList<HeartbeatProfile> Profiles);
