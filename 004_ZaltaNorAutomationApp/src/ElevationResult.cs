namespace ZaltaNor.Automation.App;

/// <summary>
/// What came of a service verb handed to an elevated copy of this program.
/// <paramref name="FailureKind"/> names a failure: <c>missing-host</c>, <c>exit-code</c>,
/// <c>account-failed</c>, <c>no-credentials</c> or <c>start-failed</c>.
/// </summary>
public sealed record ElevationResult(ElevationOutcome Outcome, string FailureKind = "", string? Detail = null, int? ExitCode = null)
{
    public static ElevationResult Succeeded { get; } = new(ElevationOutcome.Succeeded);

    public static ElevationResult Cancelled { get; } = new(ElevationOutcome.Cancelled);

    public static ElevationResult Failed(string kind, string? detail = null, int? exitCode = null) =>
        new(ElevationOutcome.Failed, kind, detail, exitCode);
}
