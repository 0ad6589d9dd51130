/*
 * Drives the folder trigger two ways. DropAsync runs the whole service on a dropped CSV: each row
 * is printed through a recording printer, written to the SQLite ledger, and the file ends in a
 * done or failed subfolder. DropAsync then returns the inbox and the ledger rows. The last two
 * tests skip the service and printer and call FolderTriggerSource.ScanOnceAsync directly, pass by
 * pass.
 */
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Core.Triggers;
using ZaltaNor.Tests.TestSupport;
using static ZaltaNor.Tests.AutomationCore.AutomationTestKit;

namespace ZaltaNor.Tests.AutomationCore;

public class FolderTriggerTests
{
    /// <summary>
    /// A header plus two data rows. The rows get ledger keys "1" and "2", and their Template,
    /// Printer and Copies columns become each job's settings.
    /// </summary>
    private const string Csv = "Template,Printer,Copies,Name\nA.lpx,P1,2,Anna\nB.lpx,P2,1,Bert\n";

    /// <summary>Runs the service on one profile watching a folder, drops the CSV in and waits until the file is settled.</summary>
    private static async Task<(string Inbox, IReadOnlyList<LedgerRow> Rows)> DropAsync(RecordingPrinter printer, string settledIn)
    {
        var root = TestEnvironment.NewTempFolder("folder");
        var inbox = Directory.CreateDirectory(Path.Combine(root, "in")).FullName;
        using var ledger = new SqliteJobLedger(Path.Combine(root, "ledger.db"));
        var profile = Profile(Folder(inbox));
        // The 100 ms scan interval keeps the wait short. The service is disposed when this block
        // ends, so the ledger is read only after it has stopped.
        await using (var service = new AutomationService(ledger,
            new TriggerFactory(ledger, Path.Combine(root, "state"), folderScanInterval: TimeSpan.FromMilliseconds(100)), printer))
        {
            service.Start(profile);
            File.WriteAllText(Path.Combine(inbox, "orders.csv"), Csv);
            // Waits until exactly one file sits in the done or failed subfolder named by
            // settledIn, the sign that the service has finished with it.
            await Wait.UntilAsync(() => Files(Path.Combine(inbox, settledIn)).Length == 1);
        }

        // Sorting by key makes the assertions independent of the order RecentAsync returns.
        var rows = (await ledger.RecentAsync(profile.Id)).OrderBy(r => r.RowKey).ToList();
        return (inbox, rows);
    }

    [Fact]
    public async Task A_dropped_csv_prints_each_row_as_its_columns_say_and_ends_in_done()
    {
        var printer = new RecordingPrinter();

        var (inbox, rows) = await DropAsync(printer, "done");

        Assert.Equal(
            ["A.lpx|P1|2|Anna", "B.lpx|P2|1|Bert"],
            printer.Jobs.Select(j => $"{j.TemplateReference}|{j.PrinterName}|{j.Copies}|{j.Data["Name"]}"));
        // Keys count data rows from 1, leaving out the header line.
        Assert.Equal(["1", "2"], rows.Select(r => r.RowKey));
        Assert.All(rows, r => Assert.Equal(RowState.Printed, r.State));
        Assert.Equal(["orders.csv"], Files(Path.Combine(inbox, "done")));
        // No file is left at the inbox's top level, and no subfolder is left under work.
        Assert.Empty(Files(inbox));
        Assert.Empty(Directory.GetDirectories(Path.Combine(inbox, "work")));
    }

    [Fact]
    public async Task A_failing_print_fails_the_rows_with_their_code_and_moves_the_file_to_failed()
    {
        var printer = new RecordingPrinter { Failure = new IOException("paper jam") };

        var (inbox, rows) = await DropAsync(printer, "failed");

        Assert.Equal(2, rows.Count);
        // The printer's IOException gives each row code LP-2101, and the exception text is kept in
        // ErrorMessage.
        Assert.All(rows, r => Assert.Equal((RowState.Failed, "LP-2101"), (r.State, r.ErrorCode)));
        Assert.Contains("paper jam", rows[0].ErrorMessage);
        Assert.Empty(Files(Path.Combine(inbox, "done")));
    }

    [Fact]
    public async Task Two_files_whose_names_differ_only_in_case_are_both_taken()
    {
        var inbox = TestEnvironment.NewTempFolder("folder");
        using var source = new FolderTriggerSource("p", "Profile", Folder(inbox));
        // Both files are given the same write time, a minute in the past.
        var stamp = DateTime.UtcNow.AddMinutes(-1);
        foreach (var name in new[] { "orders.csv", "ORDERS.csv" })
        {
            File.WriteAllText(Path.Combine(inbox, name), Csv);
            File.SetLastWriteTimeUtc(Path.Combine(inbox, name), stamp);
        }

        var batches = new List<TriggerBatch>();
        // Several passes give the source room to take both files. Exactly two batches shows that
        // names differing only in case are neither merged nor dropped.
        for (var pass = 0; pass < 6; pass++)
        {
            batches.AddRange(await source.ScanOnceAsync());
        }

        Assert.Equal(2, batches.Count);
        Assert.Empty(Files(inbox));
    }

    [Fact]
    public async Task A_file_still_open_for_writing_is_not_taken()
    {
        var inbox = TestEnvironment.NewTempFolder("folder");
        var path = Path.Combine(inbox, "orders.csv");
        using var source = new FolderTriggerSource("p", "Profile", Folder(inbox));

        // FileShare.Read lets the scanner open the file for reading while this writer still holds
        // it.
        using (var writer = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        {
            writer.Write(System.Text.Encoding.UTF8.GetBytes(Csv));
            writer.Flush();
            // While the handle is open, every pass must yield nothing and leave the file in place.
            for (var pass = 0; pass < 3; pass++)
            {
                Assert.Empty(await source.ScanOnceAsync());
            }

            Assert.True(File.Exists(path));
        }

        // Once the writer has let go, the next passes take it.
        var batches = (await source.ScanOnceAsync()).Concat(await source.ScanOnceAsync()).ToList();
        // Either pass may deliver the batch, so Concat gathers both. The single batch carries the
        // CSV's two data rows.
        Assert.Equal(2, Assert.Single(batches).Rows.Count);
    }
}
