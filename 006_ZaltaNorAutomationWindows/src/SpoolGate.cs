/*
 * Reads and cancels jobs in a Windows print queue, and decides whether a spool entry's recorded
 * owner is the account this process runs as. WindowsSpoolMonitor opens the queue's server afresh
 * on every call, splitting a UNC printer name into server and queue. It reduces each job to a
 * SpoolJob whose InError flag merges the spooler's stuck states. SpoolJobOwner builds every
 * spelling of the current account once and compares owners case-insensitively. SpoolWaitOptions
 * holds the polling, error-grace and total timing for the waiting side.
 */
using System.Printing;

namespace ZaltaNor.Automation.Windows;

/// <summary>
/// One live job in a print queue's own spool listing. <see cref="Owner"/> carries what the spooler
/// recorded at submit time, which is what the gate's ownership filter matches against.
/// <see cref="InError"/> folds the spooler's stuck states (in error / offline / out of paper /
/// blocked / needs intervention) into the single question "will this job come off the queue by
/// itself". <see cref="Status"/> is the spooler's own words, for the failure message.
/// </summary>
public sealed record SpoolJob(int Id, string? Owner, bool InError, string Status, bool IsSpooling = false);

/// <summary>Whether a spool entry belongs to an identity after Windows' own impersonation rules.</summary>
public static class SpoolJobOwner
{
	/// <summary>
	/// Built on first use and kept for the life of the process, so the account names are read only
	/// once.
	/// </summary>
	private static readonly Lazy<string[]> Current = new(() => AccountNames(System.Security.Principal.WindowsIdentity.GetCurrent().Name, Environment.UserName));

	/// <summary>True when <paramref name="owner"/> is the account the current process runs as.</summary>
	public static bool IsCurrentAccount(string? owner) => Matches(owner, Current.Value);

	/// <summary>The account spellings a service can impersonate for a print operation.</summary>
	public static string[] AccountNames(string? identityName, string? userName)
	{
		var names = new List<string>();
		foreach (var candidate in new[] { identityName, userName })
		{
			// Blank identity or user names are skipped, so an empty list is possible and then
			// Matches is false for every owner.
			if (string.IsNullOrWhiteSpace(candidate)) continue;
			names.Add(candidate);
			// Adds the bare account after the last backslash: identity CORP\labels with user name
			// labels yields CORP\labels and labels, and Distinct below drops the repeated labels.
			// A trailing backslash, as in CORP\, adds no short name.
			var separator = candidate.LastIndexOf('\\');
			if (separator >= 0 && separator < candidate.Length - 1)
				names.Add(candidate[(separator + 1)..]);
		}
		return names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
	}

	/// <summary>True when <paramref name="owner"/> matches one of <paramref name="accountNames"/>.</summary>
	public static bool Matches(string? owner, IReadOnlyCollection<string> accountNames)
		=> !string.IsNullOrWhiteSpace(owner) && accountNames.Contains(owner, StringComparer.OrdinalIgnoreCase);
}

/// <summary>Timing for the spool wait in <see cref="WindowsJobPrinter"/>.</summary>
/// <param name="Poll">How often the queue's job list is looked at.</param>
/// <param name="ErrorGrace">
/// How long a job must keep reporting an error before the gate reports it. The spooler flags a job
/// "in error" while it is retrying the delivery somewhere — a vanished network route — and the very
/// same job often goes through a second later; calling that a failure then would report rows as
/// failed which then print fine.
/// </param>
/// <param name="Timeout">The whole wait, grace included, before the gate gives up.</param>
public sealed record SpoolWaitOptions(TimeSpan Poll, TimeSpan ErrorGrace, TimeSpan Timeout)
{
	/// <summary>500 ms polling, a 30 s error grace, 10 minutes in all — the production values.</summary>
	public static SpoolWaitOptions Default { get; } = new(
		Poll: TimeSpan.FromMilliseconds(500),
		ErrorGrace: TimeSpan.FromSeconds(30),
		Timeout: TimeSpan.FromMinutes(10));
}

/// <summary>Why <see cref="WindowsJobPrinter"/> does not treat a job as delivered.</summary>
public sealed class SpoolJobFailedException : Exception
{
	/// <summary>Creates the exception with its report.</summary>
	public SpoolJobFailedException(string message) : base(message)
	{
	}
}

/// <summary>The Windows <see cref="ISpoolMonitor"/>, over <see cref="PrintServer"/> and its queues.</summary>
public sealed class WindowsSpoolMonitor : ISpoolMonitor
{
	/// <inheritdoc />
	public IReadOnlyList<SpoolJob> GetJobs(string printerName)
	{
		using var server = OpenServer(printerName, out var queueName);
		using var queue = server.GetPrintQueue(queueName);
		// Refresh synchronises the queue object's properties with the spooler before its jobs are
		// listed.
		queue.Refresh();
		var jobs = new List<SpoolJob>();
		// Disposing the collection, not each info alone: a long-lived watcher would otherwise leak
		// native memory on every poll.
		using var infos = queue.GetPrintJobInfoCollection();
		foreach (var info in infos)
		{
			// Each info is disposed once its values are copied, so the returned SpoolJob list
			// holds no spooler objects.
			using (info)
				jobs.Add(new SpoolJob(
					info.JobIdentifier,
					info.Submitter,
					info.IsInError || info.IsOffline || info.IsPaperOut || info.IsBlocked || info.IsUserInterventionRequired,
					info.JobStatus.ToString(),
					info.IsSpooling));
		}
		return jobs;
	}

	/// <inheritdoc />
	public void Cancel(string printerName, int jobId)
	{
		using var server = OpenServer(printerName, out var queueName);
		using var queue = server.GetPrintQueue(queueName);
		// The job is looked up by the identifier GetJobs reported, on a queue opened anew for this
		// call.
		using var job = queue.GetJob(jobId);
		job.Cancel();
	}

	/// <summary>
	/// The server for a queue name: a UNC name (<c>\\FileServer\LabelPrinter</c>) goes through the
	/// network holder; a plain name asks the local spooler.
	/// </summary>
	private static PrintServer OpenServer(string printerName, out string queueName)
	{
		var (server, queue) = ZaltaNor.Printing.Windows.PrinterPath.Split(printerName);
		// The queue part is handed back through the out parameter, while the returned server
		// decides which spooler is asked: the named server when one was split off, the local one
		// otherwise.
		queueName = queue;
		return server is not null
			? new PrintServer(server)
			: new LocalPrintServer();
	}
}
