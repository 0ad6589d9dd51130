/*
 * Tests the diagnostics that need no Windows: the error report, with its summary, its log file and
 * mail link, and two support-package steps. These are redacting connection secrets in profile JSON
 * and copying the job ledger with or without row data. A helper reads the stored row input
 * straight from a ledger file.
 */
using Microsoft.Data.Sqlite;
using ZaltaNor.Automation.App.Diagnostics;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Triggers;
using ZaltaNor.Tests.TestSupport;

namespace ZaltaNor.Tests.AutomationApp;

/// <summary>The error report and the parts of the support package that run without Windows.</summary>
public class DiagnosticsTests
{
    [Fact]
    public void Error_report_names_the_innermost_failure_appends_to_its_log_and_fits_a_mail()
    {
        // The outer exception only points inward; the report summary must come from the inner
        // IOException.
        var failure = new InvalidOperationException("see inner", new IOException("disk & full?"));
        ErrorReport report = ErrorReport.From(failure, "UI");
        string log = Path.Combine(TestEnvironment.NewTempFolder("crash"), "Logs", "app-crash.log");

        Assert.Equal("disk & full?", report.Summary);
        Assert.True(report.TryWriteTo(log));
        Assert.True(report.TryWriteTo(log));
        // Each write adds a block marked by a line of 72 dashes, so two writes to one file give
        // two separators. The Logs folder did not exist before the first write.
        Assert.Equal(2, File.ReadAllText(log).Split(new string('-', 72)).Length - 1);

        // A body limit of 40 characters is far below the report's length, so the body must be cut
        // and marked as truncated.
        string mailto = report.MailtoUri(bodyLimit: 40);
        Assert.StartsWith("mailto:" + ErrorReport.SupportAddress + "?subject=", mailto);
        Assert.DoesNotContain(" ", mailto);
        // The message contains an ampersand, so only its escaping keeps the query to a single body
        // parameter.
        Assert.Single(mailto.Split('&'), part => part.StartsWith("body=")); // the report's own '&' is escaped
        Assert.Contains("(truncated", Uri.UnescapeDataString(mailto));
    }

    [Fact]
    public void Support_package_hides_connection_secrets_and_keeps_the_rest()
    {
        // The profile JSON has a comment and a secret inside a connection string, so redaction
        // must cope with hand-edited JSON.
        string profile = """
            { "name": "Orders", // hand-edited
              "trigger": { "kind": "Database", "ConnectionString": "Server=db1;Database=Labels;User Id=print;Password=s3cret;" } }
            """;

        string redacted = SupportPackage.RedactProfile(profile);

        Assert.DoesNotContain("s3cret", redacted);
        Assert.Contains("server=db1", redacted, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("********", redacted);
        Assert.Contains("\"Orders\"", redacted);
        // The short password key and a value with an unclosed quote must both be redacted too.
        Assert.DoesNotContain("s3cret", SupportPackage.RedactConnectionString("Data Source=x;Pwd=s3cret"));
        Assert.DoesNotContain("s3cret", SupportPackage.RedactConnectionString("Password='s3cret"));
    }

    [Fact]
    public async Task Ledger_snapshot_clears_the_row_data_unless_asked_and_never_touches_the_live_ledger()
    {
        string folder = TestEnvironment.NewTempFolder("support");
        string ledgerPath = Path.Combine(folder, "ledger.db");
        // The block disposes the ledger before the snapshots copy its file.
        using (var ledger = new SqliteJobLedger(ledgerPath))
        {
            var row = new TriggerRow("1", new Dictionary<string, string> { ["Customer"] = "Jana Nováková" });
            Assert.True(await ledger.TryClaimAsync("p1", "b1", row));
        }

        string without = Path.Combine(folder, "without.db");
        string with = Path.Combine(folder, "with.db");
        SupportPackage.SnapshotLedger(ledgerPath, without, 14, includeRowData: false);
        SupportPackage.SnapshotLedger(ledgerPath, with, 14, includeRowData: true);

        // Without row data the snapshot's input column is null, yet the live ledger still holds
        // the row.
        Assert.Null(InputOf(without));
        Assert.Contains("Jana", InputOf(with));
        Assert.Contains("Jana", InputOf(ledgerPath));
    }

    private static string? InputOf(string database)
    {
        // Pooling is off so the connection releases the database file when disposed.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT input_json FROM rows";
        return command.ExecuteScalar() as string;
    }
}
