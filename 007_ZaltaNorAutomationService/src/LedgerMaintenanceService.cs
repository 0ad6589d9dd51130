using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Localization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZaltaNor.Automation.Service;

/// <summary>
/// Runs the ledger's retention sweep for as long as the host lives.
/// Nothing else calls <see cref="IJobLedger.PruneAsync"/>, so leaving this out would leave the ledger growing forever.
/// <para>
/// <b>One method, shared with the tests</b>: <see cref="PruneOnceAsync"/> is what the background loop calls, so a test that drives it
/// exercises the live path rather than a second copy of it.
/// </para>
/// </summary>
public sealed class LedgerMaintenanceService : BackgroundService
{
	private readonly IJobLedger _ledger;
	private readonly AutomationHostOptions _options;
	private readonly ILogger<LedgerMaintenanceService> _logger;
	private readonly TimeProvider _time;

	public LedgerMaintenanceService(IJobLedger ledger, AutomationHostOptions options, ILogger<LedgerMaintenanceService> logger, TimeProvider? timeProvider = null)
	{
		ArgumentNullException.ThrowIfNull(ledger);
		ArgumentNullException.ThrowIfNull(options);
		ArgumentNullException.ThrowIfNull(logger);

		_ledger = ledger;
		_options = options;
		_logger = logger;
		_time = timeProvider ?? TimeProvider.System;
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		// Not at start-up: every intake is reading its profile then.
		try
		{
			// Cancellation during the start delay means the host stopped before any sweep was due,
			// so it returns without pruning.
			await Task.Delay(_options.LedgerMaintenanceStartDelay, _time, stoppingToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			return;
		}

		// The first sweep runs right after the start delay, then every LedgerMaintenanceInterval;
		// with the defaults that is minute 5, then every 12 hours.
		while (!stoppingToken.IsCancellationRequested)
		{
			await PruneOnceAsync(stoppingToken).ConfigureAwait(false);

			try
			{
				// The interval is counted from the end of a sweep, so a slow prune pushes later
				// sweeps back rather than overlapping them.
				await Task.Delay(_options.LedgerMaintenanceInterval, _time, stoppingToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				break;
			}
		}
	}

	/// <summary>One sweep. A prune error is logged rather than thrown: a maintenance job that kills the host over a disk-space blip
	/// would turn housekeeping into an outage, and the next sweep retries anyway.</summary>
	public async Task PruneOnceAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			await _ledger.PruneAsync(_options.LedgerDetailRetention, _options.LedgerKeyRetention, cancellationToken).ConfigureAwait(false);
			// Days are truncated for the message, so a retention of 36 hours would be reported as
			// 1.
			_logger.LogInformation(CoreText.Get("Service_LedgerPruned"), (int)_options.LedgerDetailRetention.TotalDays, (int)_options.LedgerKeyRetention.TotalDays);
		}
		catch (OperationCanceledException)
		{
			// Cancellation is rethrown so shutdown is not swallowed by the catch-all below and
			// logged as a failed prune.
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, CoreText.Get("Service_LedgerPruneFailed"));
		}
	}
}
