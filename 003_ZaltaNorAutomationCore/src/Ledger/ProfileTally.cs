namespace ZaltaNor.Automation.Core.Ledger;

/// <summary>Per-profile aggregation of ledger counts.</summary>
public sealed record ProfileTally(
    string ProfileId,
    int Printed,
    int Failed,
    int Skipped,
    int Quarantined,
    int InProgress,
    DateTimeOffset? LastActivityUtc)
{
    /// <summary>
    /// All counts zero and LastActivityUtc null, meaning the profile has no recorded activity yet.
    /// </summary>
    public static ProfileTally Empty(string profileId) =>
        new(profileId, 0, 0, 0, 0, 0, null);
}
