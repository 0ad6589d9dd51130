/*
 * Immutable snapshot of a background profile's status; Events defaults to zero when omitted.
 */
using System;

namespace ZaltaNor.Automation.App.Services;

public sealed record ServiceProfileState(
    string State,
    DateTimeOffset? StartedUtc,
    DateTimeOffset? LastBatchUtc,
    int Printed,
    int Failed,
    string? LastError,
    int Events = 0);
