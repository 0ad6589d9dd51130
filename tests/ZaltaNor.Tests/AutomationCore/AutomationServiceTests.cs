/*
 * Tests the automation service and profile runner against a SQLite job ledger and a recording
 * printer. Profiles are started, stopped and restarted on folder and TCP triggers. Recovery
 * quarantines rows a previous run left claimed, and a failed acknowledgement after printing must
 * neither reprint nor fail the printed rows. Timed checks poll with Wait.UntilAsync rather than
 * sleeping a fixed time.
 */
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Core.Triggers;
using ZaltaNor.Tests.TestSupport;
using static ZaltaNor.Tests.AutomationCore.AutomationTestKit;

namespace ZaltaNor.Tests.AutomationCore;

public class AutomationServiceTests
{
    [Fact]
    public async Task A_profile_starts_stops_and_restarts()
    {
        var root = TestEnvironment.NewTempFolder("service");
        var inbox = Directory.CreateDirectory(Path.Combine(root, "in")).FullName;
        var printer = new RecordingPrinter();
        var profile = Profile(Folder(inbox));
        using var ledger = new SqliteJobLedger(Path.Combine(root, "ledger.db"));
        await using var service = new AutomationService(ledger,
            new TriggerFactory(ledger, root, folderScanInterval: TimeSpan.FromMilliseconds(100)), printer);
        // No status means the profile is not running, so it reads as Stopped.
        ProfileState State() => service.Statuses().SingleOrDefault()?.State ?? ProfileState.Stopped;

        service.Start(profile);
        File.WriteAllText(Path.Combine(inbox, "one.csv"), "Template,Printer,Copies\nA.lpx,P1,1\n");
        await Wait.UntilAsync(() => printer.Jobs.Count == 1);
        Assert.Equal(ProfileState.Running, State());

        await service.StopAsync(profile.Id);
        File.WriteAllText(Path.Combine(inbox, "two.csv"), "Template,Printer,Copies\nB.lpx,P1,1\n");
        // 700 ms spans several scan intervals, so a running profile would have picked up two.csv
        // by now.
        await Task.Delay(700);
        Assert.Single(printer.Jobs);
        // A stopped profile has no status entry at all.
        Assert.Empty(service.Statuses());

        // After the restart, the file that arrived while stopped is printed.
        service.Start(profile);
        await Wait.UntilAsync(() => printer.Jobs.Count == 2);
        Assert.Equal("B.lpx", printer.Jobs.Last().TemplateReference);
    }

    [Fact]
    public async Task A_profile_waiting_for_its_port_stops_when_asked()
    {
        var root = TestEnvironment.NewTempFolder("service");
        // The listener holds the port, so the profile cannot bind it and waits.
        var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, 0);
        taken.Start();
        var port = ((System.Net.IPEndPoint)taken.LocalEndpoint).Port;
        var profile = Profile(new TriggerSettings { Kind = TriggerKind.Tcp, Port = port, Framing = MessageFraming.Newline });
        using var ledger = new SqliteJobLedger(Path.Combine(root, "ledger.db"));
        await using var service = new AutomationService(ledger, new TriggerFactory(ledger, root), new RecordingPrinter());

        service.Start(profile);
        await Wait.UntilAsync(() => service.Statuses().SingleOrDefault()?.State == ProfileState.Waiting);
        // Stopping must end the profile even while it is waiting for the port.
        await service.StopAsync(profile.Id);

        Assert.Empty(service.Statuses());
        taken.Stop();
    }

    [Fact]
    public async Task Recovery_quarantines_rows_a_previous_run_left_in_progress()
    {
        var root = TestEnvironment.NewTempFolder("service");
        using var ledger = new SqliteJobLedger(Path.Combine(root, "ledger.db"));
        var row = new TriggerRow("1", new Dictionary<string, string> { ["Name"] = "Anna" });
        // Row 1 is claimed but never marked, as if the process had died during the print.
        await ledger.TryClaimAsync("p", "b", row);
        await ledger.TryClaimAsync("p", "b2", new TriggerRow("2", new Dictionary<string, string>()));
        await ledger.MarkPrintedAsync("p", "b2", "2", new PrintReceipt("P1", 1, "fp", DateTimeOffset.UtcNow));
        await using var service = new AutomationService(ledger, new TriggerFactory(ledger, root), new RecordingPrinter());

        // Only the row left in progress counts, since the other row is marked printed.
        Assert.Equal(1, await service.RecoverAsync());
        var quarantined = await ledger.GetRowAsync("p", "b", "1");
        Assert.Equal((RowState.Quarantined, "LP-1900"), (quarantined!.State, quarantined.ErrorCode));
        Assert.Equal(RowState.Printed, (await ledger.GetRowAsync("p", "b2", "2"))!.State);
        // A quarantined row cannot be claimed again, so it will not print twice.
        Assert.False(await ledger.TryClaimAsync("p", "b", row));
    }

    /// <summary>The source refuses the acknowledgement of row 2 after it printed, alone or on a page with row 1.</summary>
    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public async Task A_failure_after_the_print_neither_prints_again_nor_fails_the_printed_rows(int perSheet)
    {
        var root = TestEnvironment.NewTempFolder("runner");
        using var ledger = new SqliteJobLedger(Path.Combine(root, "ledger.db"));
        // With two per sheet both rows go onto one page through PrintTogetherAsync; with one, each
        // prints alone.
        var printer = new RecordingPrinter { PerSheet = perSheet };
        var profile = Profile(Folder(root));
        var rows = new[] { "1", "2" }.Select(key => new TriggerRow(key, new Dictionary<string, string>
            { ["Template"] = "A.lpx", ["Printer"] = "P1", ["Copies"] = "1" })).ToList();

        // The IOException from the acknowledgement must reach the caller of RunBatchAsync.
        await Assert.ThrowsAsync<IOException>(() =>
            new ProfileRunner(profile, ledger, printer).RunBatchAsync(new TriggerBatch("b", rows, new RefusingAck("2"))));

        // Exactly two jobs, so the failed acknowledgement caused no reprint.
        Assert.Equal(2, printer.Jobs.Count);
        foreach (var key in new[] { "1", "2" })
        {
            // Row 2 stays Printed even though its acknowledgement failed.
            Assert.Equal(RowState.Printed, (await ledger.GetRowAsync(profile.Id, "b", key))!.State);
        }
    }

    /// <summary>
    /// Only the row with the given key fails its acknowledgement. Failures and batch ends are
    /// accepted silently.
    /// </summary>
    private sealed class RefusingAck(string rowKey) : ITriggerAck
    {
        public Task RowPrintedAsync(TriggerRow row, PrintReceipt receipt, CancellationToken cancellationToken) =>
            row.RowKey == rowKey ? throw new IOException("source gone") : Task.CompletedTask;

        public Task RowFailedAsync(TriggerRow row, JobError error, CancellationToken cancellationToken) => Task.CompletedTask;

        public Task BatchFinishedAsync(BatchOutcome outcome, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
