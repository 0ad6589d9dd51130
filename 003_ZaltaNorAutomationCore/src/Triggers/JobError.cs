namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>
/// Typed error a per-job action raises so the profile runner can pick the right circuit:
/// transient conditions retry, permanent conditions (template gone, no design entry for the
/// printer's route) quarantine immediately.
/// </summary>
/// <param name="Code">Stable machine code for the mandatory log field.</param>
/// <param name="Message">Human-readable detail.</param>
/// <param name="Permanent"><c>true</c> to quarantine immediately, <c>false</c> to retry.</param>
public sealed record JobError(string Code, string Message, bool Permanent);
