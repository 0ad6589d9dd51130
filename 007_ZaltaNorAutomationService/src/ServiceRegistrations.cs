using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Service.Diagnostics;
using ZaltaNor.Automation.Service.Heartbeat;
using ZaltaNor.Engine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ZaltaNor.Automation.Service;

/// <summary>
/// Wires <see cref="AutomationHostedService"/>, <see cref="LedgerMaintenanceService"/> and <see cref="LicenceWatchService"/> to the host.
/// The ledger, automation, profile store, heartbeat writer and event log are built by the caller and handed in.
/// </summary>
public static class ServiceRegistrations
{
	public static IServiceCollection AddAutomationHost(
		this IServiceCollection services,
		SqliteJobLedger ledger,
		AutomationService automation,
		ProfileStore profiles,
		HeartbeatWriter heartbeat,
		IServiceEventLog eventLog,
		AutomationHostOptions options,
		LicenceCheck? licenceCheck = null)
	{
		ArgumentNullException.ThrowIfNull(services);

		// Registered both as the concrete type and as IJobLedger so either can be resolved, and
		// both resolve to this one instance.
		services.AddSingleton(ledger);
		services.AddSingleton<IJobLedger>(ledger);
		services.AddSingleton(automation);
		services.AddSingleton(profiles);
		services.AddSingleton(heartbeat);
		services.AddSingleton(eventLog);
		services.AddSingleton(options);

		// Without a check the licence always counts as valid.
		services.AddSingleton(licenceCheck ?? (() => null));

		// Hosted services are started in registration order, so the automation service starts
		// before maintenance and licence watch.
		services.AddHostedService<AutomationHostedService>();
		services.AddHostedService<LedgerMaintenanceService>();
		services.AddHostedService<LicenceWatchService>();
		return services;
	}
}
