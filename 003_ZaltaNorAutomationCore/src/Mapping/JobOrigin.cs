namespace ZaltaNor.Automation.Core.Mapping;

/// <summary>Where a print job came from: the profile, its batch and the row in that batch.</summary>
public sealed record JobOrigin(string ProfileId, string BatchId, string RowKey);
