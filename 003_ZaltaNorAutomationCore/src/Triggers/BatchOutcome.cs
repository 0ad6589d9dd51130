namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>A batch's per-row result counts, fed to the shared ring recorder.</summary>
public sealed record BatchOutcome(int Printed, int Failed, int Quarantined)
{
    /// <summary>Total rows in the batch; equals the sum of the three outcome buckets.</summary>
    public int Total => Printed + Failed + Quarantined;
}
