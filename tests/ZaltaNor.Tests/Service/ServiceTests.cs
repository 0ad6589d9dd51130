/*
 * Runs the automation service's parts outside the Windows host: the size-capped daily log, the
 * licence watch that stops the host, ledger pruning by age, and the hosted service that follows
 * profile files as they are saved, enabled and deleted. The last test registers everything as the
 * service does with container validation on, then starts only the automation hosted service. Tests
 * that depend on timing poll with Wait.UntilAsync rather than sleeping.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Core.Triggers;
using ZaltaNor.Automation.Service;
using ZaltaNor.Automation.Service.Diagnostics;
using ZaltaNor.Automation.Service.Heartbeat;
using ZaltaNor.Automation.Service.Logging;
using ZaltaNor.Automation.Windows;
using ZaltaNor.Core.FileFormat;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Printing.Windows;
using ZaltaNor.Tests.TestSupport;

namespace ZaltaNor.Tests.Service;

/// <summary>The service's own parts, run as its Program joins them (the host itself needs Windows).</summary>
public class ServiceTests
{
    [Fact]
    public void Rolling_log_continues_in_a_numbered_file_once_the_day_file_is_past_its_size()
    {
        var folder = TestEnvironment.NewTempFolder("logs");
        // 300 bytes per file is small enough that six lines of about a hundred characters overflow
        // the day file; the using block ends the provider before the files are read.
        using (var provider = new RollingFileLoggerProvider(folder, 300))
        {
            var log = provider.CreateLogger("Test");
            for (var i = 0; i < 6; i++)
            {
                log.LogInformation("line {Index} {Padding}", i, new string('x', 80));
            }
        }

        // Sorted names put day.1.log first because the digit sorts before the letter l, and all
        // six lines survive across the two files.
        var files = Directory.GetFiles(folder).Select(f => Path.GetFileName(f)!).Order().ToArray();
        var day = $"automation-{DateTime.Now:yyyy-MM-dd}";
        Assert.Equal([$"{day}.1.log", $"{day}.log"], files);
        var lines = Directory.GetFiles(folder).SelectMany(File.ReadAllLines).ToArray();
        Assert.Equal(6, lines.Length);
        Assert.All(lines, line => Assert.Contains("[INFO ] Test: line", line));
        // A size limit of zero is rejected at construction.
        Assert.Throws<ArgumentOutOfRangeException>(() => new RollingFileLoggerProvider(folder, 0));
    }

    [Fact]
    public async Task Licence_watch_stops_the_host_with_exit_code_2_when_the_check_refuses()
    {
        var fast = new AutomationHostOptions("p", "h", TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1))
        {
            LicenceCheckInterval = TimeSpan.FromMilliseconds(20),
        };
        var lifetime = new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance);
        int? exitCode = null;
        var checks = 0;
        // The check returns null on calls one and two and a reason on call three (3 < 3 is false),
        // which the watch treats as a refusal.
        var watch = new LicenceWatchService(
            () => ++checks < 3 ? null! : "licence expired",
            fast, lifetime, NullServiceEventLog.Instance, NullLogger<LicenceWatchService>.Instance,
            setExitCode: code => exitCode = code);

        await watch.StartAsync(CancellationToken.None);
        await Wait.UntilAsync(() => lifetime.ApplicationStopping.IsCancellationRequested);
        await watch.StopAsync(CancellationToken.None);

        Assert.Equal(LicenceWatchService.RefusedExitCode, exitCode);
        // Exactly three checks show the watch stops checking once it has refused.
        Assert.Equal(3, checks);

        // A check that throws refuses nothing and stops nothing.
        var quiet = new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance);
        // A check that throws is not a refusal: CheckOnce returns false, the host keeps running
        // and setExitCode is never called.
        var broken = new LicenceWatchService(() => throw new IOException("disk"), fast, quiet,
            NullServiceEventLog.Instance, NullLogger<LicenceWatchService>.Instance, setExitCode: _ => Assert.Fail("no exit code"));
        Assert.False(broken.CheckOnce());
        Assert.False(quiet.ApplicationStopping.IsCancellationRequested);
    }

    [Fact]
    public async Task Ledger_maintenance_prunes_old_input_and_drops_rows_past_the_key_window()
    {
        var now = DateTimeOffset.UtcNow;
        // The manual clock lets one ledger hold rows claimed 800 days ago, 100 days ago and now.
        var clock = new ManualClock(now.AddDays(-800));
        using var ledger = new SqliteJobLedger(Path.Combine(TestEnvironment.NewTempFolder("ledger"), "ledger.db"), clock);
        var fields = new Dictionary<string, string> { ["SKU"] = "1" };
        await ledger.TryClaimAsync("p", "b", new TriggerRow("old", fields));
        clock.Now = now.AddDays(-100);
        await ledger.TryClaimAsync("p", "b", new TriggerRow("middle", fields));
        clock.Now = now;
        await ledger.TryClaimAsync("p", "b", new TriggerRow("new", fields));

        var options = new AutomationHostOptions("p", "h", TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        await new LedgerMaintenanceService(ledger, options, NullLogger<LedgerMaintenanceService>.Instance).PruneOnceAsync();

        var rows = (await ledger.RecentAsync()).ToDictionary(r => r.RowKey);
        // With default options the 800-day row is deleted and the 100-day row keeps its key but
        // loses its input, so input is kept for less than 100 days and keys for more than 100 but
        // fewer than 800.
        Assert.Equal(["middle", "new"], rows.Keys.Order());
        Assert.Null(rows["middle"].InputJson);
        Assert.NotNull(rows["new"].InputJson);
    }

    [Fact]
    public async Task Hosted_service_starts_the_enabled_profiles_and_restarts_one_whose_file_changes()
    {
        var root = TestEnvironment.NewTempFolder("host");
        var store = new ProfileStore(Path.Combine(root, "Profiles"));
        // Each profile watches its own new input folder and maps every row to a fixed template,
        // printer and one copy; saving with the same id replaces that profile's file.
        AutomationProfile Folder(string id, string name, bool enabled) => new()
        {
            Id = id,
            Name = name,
            Enabled = enabled,
            Trigger = new TriggerSettings { Kind = TriggerKind.Folder, Path = Directory.CreateDirectory(Path.Combine(root, "in-" + id)).FullName, ScanIntervalSeconds = 60 },
            Mapping = new JobMapping { Template = new Binding { Const = "box" }, Printer = new Binding { Const = "Labels" }, Copies = new Binding { Const = "1" } },
        };
        await store.SaveAsync(Folder("shipping", "Shipping", true));
        await store.SaveAsync(Folder("returns", "Returns", false));
        // A file that isn't JSON sits beside the valid profiles and must not keep them from
        // starting.
        await File.WriteAllTextAsync(store.PathFor("broken"), "{ not json");

        using var ledger = new SqliteJobLedger(Path.Combine(root, "ledger.db"));
        var renderer = new LabelRenderer(ElementRenderers.CreateProvider(new InMemoryImageAssetProvider()));
        var printer = new WindowsJobPrinter(new WindowsPrintService(renderer), new LpxFileService(), Path.Combine(root, "Templates"));
        var automation = new AutomationService(ledger, new TriggerFactory(ledger, Path.Combine(root, "State")), printer);
        var heartbeat = Path.Combine(root, "heartbeat.json");
        var options = new AutomationHostOptions(store.Directory, heartbeat, TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(100));
        // Registered as Program does; the container checks that every registration resolves.
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        builder.ConfigureContainer(new DefaultServiceProviderFactory(new ServiceProviderOptions { ValidateOnBuild = true }));
        // The final argument is the licence check; returning null means no refusal, as in the
        // licence watch test.
        builder.Services.AddAutomationHost(ledger, automation, store, new HeartbeatWriter(heartbeat), NullServiceEventLog.Instance, options, () => null!);
        using var host = builder.Build();
        var services = host.Services.GetServices<IHostedService>().ToArray();
        // Registration order is fixed: the automation host, ledger maintenance, then licence
        // watch.
        Assert.Equal([typeof(AutomationHostedService), typeof(LedgerMaintenanceService), typeof(LicenceWatchService)], services.Select(s => s.GetType()));
        var hosted = (AutomationHostedService)services[0];

        await hosted.StartAsync(CancellationToken.None);
        try
        {
            string[] Running() => automation.Statuses().Select(s => s.Name).ToArray();
            // Only the enabled profile runs; the disabled one and the broken file start nothing.
            await Wait.UntilAsync(() => Running().SequenceEqual(["Shipping"]));
            await Wait.UntilAsync(() => File.Exists(heartbeat));

            await store.SaveAsync(Folder("shipping", "Shipping v2", true));
            // A changed file restarts the profile under its new name, enabling Returns adds it,
            // and deleting the Shipping file stops it, each seen by polling.
            await Wait.UntilAsync(() => Running().SequenceEqual(["Shipping v2"]));

            await store.SaveAsync(Folder("returns", "Returns", true));
            await Wait.UntilAsync(() => Running().SequenceEqual(["Returns", "Shipping v2"]));

            File.Delete(store.PathFor("shipping"));
            await Wait.UntilAsync(() => Running().SequenceEqual(["Returns"]));
        }
        finally
        {
            await hosted.StopAsync(CancellationToken.None);
        }
        // Stopping the hosted service stops every profile it started.
        Assert.Empty(automation.Statuses());
    }
}
