/*
 * Runs a database-triggered profile twice through ProfileLiveTest against a SQLite source table.
 * The first run must print each new row once and acknowledge each one through OnSuccessSql. It
 * also stores the highest id as a watermark file, so the second run finds no work.
 */
using Microsoft.Data.Sqlite;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Tests.TestSupport;
using static ZaltaNor.Tests.AutomationCore.AutomationTestKit;

namespace ZaltaNor.Tests.AutomationCore;

public class DatabaseTriggerTests
{
    [Fact]
    public async Task New_rows_print_once_ack_per_row_and_the_watermark_keeps_the_next_poll_empty()
    {
        var root = TestEnvironment.NewTempFolder("db");
        var connectionString = "Data Source=" + Path.Combine(root, "source.db");
        using (var connection = new SqliteConnection(connectionString))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The done columns start NULL; only the acknowledgement SQL fills them.
            command.CommandText = """
                CREATE TABLE jobs (id INTEGER PRIMARY KEY, template TEXT, printer TEXT, copies INTEGER, done_by TEXT, done_at TEXT);
                INSERT INTO jobs (id, template, printer, copies) VALUES (7, 'A.lpx', 'P1', 1), (9, 'B.lpx', 'P1', 3);
                """;
            command.ExecuteNonQuery();
        }

        // @watermark is NULL on the first poll, so every row qualifies. Later polls take only ids
        // above the stored watermark.
        var profile = Profile(new TriggerSettings
        {
            Kind = TriggerKind.Database,
            ConnectionString = connectionString,
            SelectSql = "SELECT id, template, printer, copies FROM jobs WHERE @watermark IS NULL OR id > @watermark ORDER BY id LIMIT @batchSize",
            OnSuccessSql = "UPDATE jobs SET done_by = @rowKey, done_at = @now WHERE id = @rowKey",
            RowKeyColumn = "id",
            Claim = ClaimMode.Watermark,
            WatermarkColumn = "id",
            PollSeconds = 1,
        });
        // The source columns are lower case, so the mapping is pointed at them.
        profile.Mapping.Template.Column = "template";
        profile.Mapping.Printer.Column = "printer";
        profile.Mapping.Copies.Column = "copies";
        var printer = new RecordingPrinter();
        using var ledger = new SqliteJobLedger(Path.Combine(root, "ledger.db"));
        // The state folder holds the watermark file, and SQLite is the provider for the source
        // connection.
        var live = new ProfileLiveTest(ledger, new TriggerFactory(ledger, Path.Combine(root, "state"), _ => SqliteFactory.Instance), printer);

        var first = await live.RunOnceAsync(profile, TimeSpan.FromSeconds(10));
        // The shorter limit suffices, as a poll past watermark 9 returns no rows.
        var second = await live.RunOnceAsync(profile, TimeSpan.FromSeconds(2));

        Assert.Equal((LiveTestOutcome.Completed, 2), (first.Outcome, first.Printed));
        Assert.Equal(LiveTestOutcome.NoWork, second.Outcome);
        // Row 7 prints 1 copy of A.lpx and row 9 prints 3 copies of B.lpx.
        Assert.Equal(["A.lpx:1", "B.lpx:3"], printer.Jobs.Select(j => j.TemplateReference + ":" + j.Copies));
        Assert.Equal("9", File.ReadAllText(Path.Combine(root, "state", profile.Id + ".watermark")));
        using var check = new SqliteConnection(connectionString);
        check.Open();
        using var read = check.CreateCommand();
        // Both rows carry their own key and a time, so each was acknowledged exactly once.
        read.CommandText = "SELECT group_concat(done_by, ','), COUNT(done_at) FROM jobs";
        using var result = read.ExecuteReader();
        result.Read();
        Assert.Equal(("7,9", 2L), (result.GetString(0), result.GetInt64(1)));
    }
}
