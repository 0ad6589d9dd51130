namespace ZaltaNor.Automation.Service;

/// <summary>Tuning, not identity, so it lives in code rather than in the database.</summary>
public sealed record AutomationHostOptions(
	string ProfilesDirectory,
	string HeartbeatFilePath,
	TimeSpan HeartbeatInterval,
	TimeSpan ProfileReloadDebounce)
{
	/// <summary>How long after start-up the first ledger sweep waits.</summary>
	public TimeSpan LedgerMaintenanceStartDelay { get; init; } = TimeSpan.FromMinutes(5);

	/// <summary>Pruning in the hot path would be heat for no gain, and it has nothing to gain from running often.</summary>
	public TimeSpan LedgerMaintenanceInterval { get; init; } = TimeSpan.FromHours(12);

	/// <summary>Attempt rows are log lines; keeping a few months is enough to answer "did that even arrive".</summary>
	public TimeSpan LedgerDetailRetention { get; init; } = TimeSpan.FromDays(90);

	/// <summary>Job keys are what stop a folder sweep from printing the same file again and again. Dropping one makes an old
	/// file eligible again, so the window is years, not months.</summary>
	public TimeSpan LedgerKeyRetention { get; init; } = TimeSpan.FromDays(730);

	/// <summary>How often the running host asks again whether the licence is still valid.</summary>
	public TimeSpan LicenceCheckInterval { get; init; } = TimeSpan.FromHours(1);

	/// <summary>
	/// Five seconds between heartbeats and one second to let a burst of profile-file changes settle
	/// before reloading; the ledger and licence timings keep their property defaults.
	/// </summary>
	public static AutomationHostOptions Default() =>
		new(AutomationPaths.ProfilesDirectory, AutomationPaths.HeartbeatPath, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1));
}
