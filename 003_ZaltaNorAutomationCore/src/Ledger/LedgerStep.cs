namespace ZaltaNor.Automation.Core.Ledger;

/// <summary>One stage a job went through.</summary>
/// <param name="Stage">stage</param>
/// <param name="AtUtc">UTC time</param>
/// <param name="Detail">detail (file name, failure reason, counter, ...)</param>
public sealed record LedgerStep(JobStage Stage, DateTimeOffset AtUtc, string? Detail);
