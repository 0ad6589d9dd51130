namespace ZaltaNor.Core.Interfaces;

/// <summary>Signs canonical label JSON into a provenance stamp, or returns null if this build
/// cannot sign.</summary>
public delegate string? IntegritySigner(byte[] canonicalLabelJson);
