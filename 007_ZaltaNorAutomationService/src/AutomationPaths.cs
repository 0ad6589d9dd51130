namespace ZaltaNor.Automation.Service;

/// <summary>
/// Shared with the UI, which is a different account: %ProgramData% already means the machine's everywhere, so it is the only root
/// both accounts resolve to the same place.
/// </summary>
public static class AutomationPaths
{
	/// <summary>Everything the automation keeps, under one root so "look inside this folder" answers "everything it has ever done".</summary>
	public static string DataRoot { get; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZaltaNor", "Automation");

	/// <summary>
	/// Every path below is a fixed child of DataRoot, so moving DataRoot moves all of them together
	/// and the UI must resolve the same root.
	/// </summary>
	public static string ProfilesDirectory => Path.Combine(DataRoot, "Profiles");

	public static string TemplateArchiveDirectory => Path.Combine(DataRoot, "Templates");

	public static string StateDirectory => Path.Combine(DataRoot, "State");

	public static string PdfArchiveDirectory => Path.Combine(DataRoot, "PdfArchive");

	/// <summary>
	/// A single file directly under the root, not a folder like its neighbours.
	/// </summary>
	public static string LedgerPath => Path.Combine(DataRoot, "ledger.db");

	public static string LogsDirectory => Path.Combine(DataRoot, "Logs");

	/// <summary>
	/// The UI reads this exact path, so renaming it here without changing the reader leaves the UI
	/// seeing no heartbeat at all.
	/// </summary>
	public static string HeartbeatPath => Path.Combine(DataRoot, "heartbeat.json");
}
