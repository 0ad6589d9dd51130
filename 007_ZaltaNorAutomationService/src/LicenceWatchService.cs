using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Service.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZaltaNor.Automation.Service;

/// <summary>
/// Re-reads the licence for as long as the host lives and stops the host the moment the answer is no.
/// <para>
/// Without this the check is a start-up formality: a licence that lapses while the host runs would never be asked about again,
/// so the computer would keep printing until somebody happens to restart it.
/// </para>
/// </summary>
public sealed class LicenceWatchService : BackgroundService
{
	/// <summary>2, not 1 - a deliberate refusal is not a crash.
	/// Declared here so the UI's exit-code mapping reads the same number rather than carrying a copy of it.</summary>
	public const int RefusedExitCode = 2;

	private readonly LicenceCheck _check;
	private readonly AutomationHostOptions _options;
	private readonly IHostApplicationLifetime _lifetime;
	private readonly IServiceEventLog _eventLog;
	private readonly ILogger<LicenceWatchService> _logger;
	private readonly TimeProvider _time;
	private readonly Action<int> _setExitCode;

	public LicenceWatchService(
		LicenceCheck check,
		AutomationHostOptions options,
		IHostApplicationLifetime lifetime,
		IServiceEventLog eventLog,
		ILogger<LicenceWatchService> logger,
		TimeProvider? timeProvider = null,
		Action<int>? setExitCode = null)
	{
		ArgumentNullException.ThrowIfNull(check);
		ArgumentNullException.ThrowIfNull(options);
		ArgumentNullException.ThrowIfNull(lifetime);
		ArgumentNullException.ThrowIfNull(eventLog);
		ArgumentNullException.ThrowIfNull(logger);

		_check = check;
		_options = options;
		_lifetime = lifetime;
		_eventLog = eventLog;
		_logger = logger;
		_time = timeProvider ?? TimeProvider.System;
		// Defaults to the process exit code; tests can pass a callback to observe the code without
		// touching the real process.
		_setExitCode = setExitCode ?? ((int code) => Environment.ExitCode = code);
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				// The wait comes before the first check, so the first re-check happens one
				// interval after start, by default an hour in.
				await Task.Delay(_options.LicenceCheckInterval, _time, stoppingToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				break;
			}

			if (CheckOnce())
			{
				// Returning here ends the watch for good after a refusal; no further checks run
				// while the host shuts down.
				return;
			}
		}
	}

	/// <summary>One renewal. Returns true when it has stopped the host, which ends this loop with it - the next ticks are for a
	/// host that is still running, and letting them go would write a second exit code over the first one.</summary>
	public bool CheckOnce()
	{
		string? reason;
		try
		{
			reason = _check();
		}
		catch (Exception ex)
		{
			// A broken check must not retire the watch. Nothing was refused, so nothing is stopped either.
			_logger.LogWarning(ex, "{Message}", CoreText.Get("License_CheckFailed"));
			return false;
		}

		// A null reason means the licence is accepted; any non-null string is the refusal text
		// that gets logged and recorded.
		if (reason is null)
		{
			return false;
		}

		_logger.LogError("{Message}", reason);
		_eventLog.Refused(reason);
		// The exit code is set before StopApplication so it is already in place when the host
		// winds down.
		_setExitCode(RefusedExitCode);

		_lifetime.StopApplication();
		return true;
	}
}
