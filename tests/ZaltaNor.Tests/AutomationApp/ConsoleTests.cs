/*
 * Tests what backs the automation console: the heartbeat file the service writes and the console
 * reads, the file that passes the service account to an elevated step, incremental reading of the
 * rolling service log, profile export, row search and the draft store. Each test uses its own
 * temporary folder, and the heartbeat test drives writer and reader from one ManualClock, so
 * staleness comes from moving that clock, not from waiting.
 */
using Microsoft.Extensions.Logging;
using ZaltaNor.Automation.App;
using ZaltaNor.Automation.App.Services;
using ZaltaNor.Automation.App.Wizard;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Core.Triggers;
using ZaltaNor.Automation.Service.Heartbeat;
using ZaltaNor.Automation.Service.Logging;
using ZaltaNor.Tests.AutomationCore;
using ZaltaNor.Tests.TestSupport;

namespace ZaltaNor.Tests.AutomationApp;

/// <summary>What the main window shows (live state, the service log, export, search, drafts) and the service account hand-off.</summary>
public class ConsoleTests
{
    /// <summary>
    /// A folder-triggered profile with constant template and printer and copies from the Qty
    /// column; the export test checks that this column survives the round trip.
    /// </summary>
    private static AutomationProfile Profile(string folder, string name) => new()
    {
        Name = name,
        Trigger = new TriggerSettings { Kind = TriggerKind.Folder, Path = folder },
        Mapping = new JobMapping
        {
            Template = new Binding { Const = "a.lpx" },
            Printer = new Binding { Const = "Zebra" },
            Copies = new Binding { Column = "Qty" },
        },
    };

    [Fact]
    public async Task Heartbeat_written_by_the_service_shows_started_and_running_profiles_until_it_goes_stale()
    {
        string root = TestEnvironment.NewTempFolder("hb");
        string path = Path.Combine(root, "heartbeat.json");
        var clock = new ManualClock(new DateTimeOffset(2026, 3, 2, 8, 0, 0, TimeSpan.Zero));
        using var ledger = new SqliteJobLedger(Path.Combine(root, "ledger.db"));
        await using var service = new AutomationService(ledger, new TriggerFactory(ledger, root), new RecordingPrinter());
        AutomationProfile idle = Profile(Directory.CreateDirectory(Path.Combine(root, "in")).FullName, "Idle");
        service.Start(idle);
        // A status the service does not own is appended, so the file also carries a running
        // profile with 4 printed, 1 failed and a start five minutes back.
        var status = new ProfileStatus("p1", "Boxes", ProfileState.Running, null, 4, 1, null, clock.Now.AddMinutes(-5));
        await new HeartbeatWriter(path, clock).WriteAsync(service.Statuses().Append(status).ToArray());
        var reader = new HeartbeatReader(path, clock);

        var live = await reader.ReadAsync();
        // The just-started profile is reported as Starting. States travel as enum names, which is
        // why the next check parses the text back.
        Assert.Equal(nameof(ProfileState.Starting), live[idle.Id].State);
        ServiceProfileState state = live["p1"];
        Assert.True(Enum.TryParse(state.State, out ProfileState parsed));
        Assert.Equal(ProfileState.Running, parsed);
        Assert.Equal((4, 1), (state.Printed, state.Failed));
        Assert.Equal(status.StartedUtc, state.StartedUtc);

        // With no new write, moving the shared clock four minutes ahead makes the reader return
        // nothing, so a heartbeat that old counts as stale.
        clock.Now = clock.Now.AddMinutes(4);
        Assert.Empty(await reader.ReadAsync());
    }

    [Fact]
    public void The_service_account_handed_to_the_elevated_verb_is_read_back_as_written_and_deleted()
    {
        // The account is given in lower case with spaces around it; reading it back must yield the
        // full built-in account name and the password unchanged.
        string path = ServiceCredentialHandoff.Write(" localservice ", "s3cret");

        Assert.Equal((@"NT AUTHORITY\LocalService", (string?)"s3cret"), ServiceCredentialHandoff.Read(path));
        ServiceCredentialHandoff.Delete(path);
        Assert.False(File.Exists(path));
        // Once the file is deleted, Read returns null instead of throwing.
        Assert.Null(ServiceCredentialHandoff.Read(path));
    }

    [Fact]
    public void Service_log_reader_returns_only_the_lines_written_since_the_last_read()
    {
        string folder = TestEnvironment.NewTempFolder("logs");
        using var provider = new RollingFileLoggerProvider(folder);
        ILogger log = provider.CreateLogger("Automation");
        log.LogInformation("before the console opened");
        // The reader is created after the first line was logged, and the empty ReadNew below shows
        // it starts at the log's current end.
        var reader = new ServiceLogReader(folder);

        Assert.Empty(reader.ReadNew());
        log.LogWarning("first");
        log.LogError(new InvalidOperationException("boom"), "second");
        var entries = reader.ReadNew();
        Assert.Equal(2, entries.Count);
        Assert.Equal("WARN", entries[0].Level);
        // Messages come back prefixed with the logger's category and a colon.
        Assert.Equal("Automation: first", entries[0].Message);
        Assert.Equal("ERROR", entries[1].Level);
        Assert.Contains("boom", entries[1].Message);
        // The entry time is read as local time and must be within a minute of now.
        Assert.True((DateTime.Now - entries[0].At).Duration() < TimeSpan.FromMinutes(1));
        Assert.Empty(reader.ReadNew());
        log.LogInformation("third");
        Assert.Equal("Automation: third", Assert.Single(reader.ReadNew()).Message);
    }

    [Fact]
    public async Task Exported_profile_loads_back_through_the_store()
    {
        string folder = TestEnvironment.NewTempFolder("export");
        AutomationProfile profile = Profile(folder, "Boxes: night/shift");
        // The profile name contains a slash, which the suggested file name must drop so the export
        // stays a single file in the folder.
        Assert.DoesNotContain('/', ProfileTransfer.SuggestedFileName(profile));
        string path = Path.Combine(folder, ProfileTransfer.SuggestedFileName(profile));

        await ProfileTransfer.ExportAsync(profile, path);

        // The plain ProfileStore reads the exported file, so an export has the same form as a
        // stored profile.
        AutomationProfile loaded = Assert.Single(await new ProfileStore(folder).LoadAllAsync());
        Assert.Equal(profile.Name, loaded.Name);
        Assert.Equal("Qty", loaded.Mapping.Copies.Column);
        loaded.Validate();
    }

    [Fact]
    public void Row_search_needs_every_term_in_some_field_whatever_the_case()
    {
        Assert.True(RowSearch.Matches(null, "anything"));
        // A query of only spaces counts as empty, even when the only field is null.
        Assert.True(RowSearch.Matches("  ", (string?)null));
        // Each term must occur, ignoring case, in some field. Different terms may match different
        // fields, and null fields are skipped.
        Assert.True(RowSearch.Matches("zebra FAILED", "Zebra ZT410", null, "Failed"));
        // One term, "printed", is in no field, so the row does not match even though the other
        // term does.
        Assert.False(RowSearch.Matches("zebra printed", "Zebra ZT410", "Failed"));
    }

    [Fact]
    public async Task Draft_store_saves_lists_and_deletes_an_unfinished_profile()
    {
        // The Drafts subfolder does not exist yet, and loading from it must give an empty list.
        var drafts = new WizardDraftStore(Path.Combine(TestEnvironment.NewTempFolder("drafts"), "Drafts"));
        Assert.Empty(await drafts.LoadAllAsync());
        drafts.Delete("nothing-here");

        // A draft with an empty name is still saved, as the wizard keeps unfinished profiles.
        var unfinished = new AutomationProfile { Name = "" };
        await drafts.SaveAsync(unfinished);
        Assert.Equal(unfinished.Id, Assert.Single(await drafts.LoadAllAsync()).Id);

        drafts.Delete(unfinished.Id);
        Assert.Empty(await drafts.LoadAllAsync());
    }
}
