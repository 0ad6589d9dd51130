using System;

namespace ZaltaNor.Automation.Core.Running;

/// <summary>
/// UI-visible state of one profile's run loop.
/// </summary>
public sealed record ProfileStatus(
    string ProfileId,
    string Name,
    ProfileState State,
    DateTimeOffset? LastBatchUtc,
    int Printed,
    int Failed,
    string? LastError,
    DateTimeOffset? StartedUtc = null,
    // Rows this session that produced no document at all — met an Ignore rule or a panel
    // Skip decision. Unlike Printed / Failed this is not a print outcome.
    int Events = 0);
