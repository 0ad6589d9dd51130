/*
 * Sends one newline-framed line to a TCP-triggered profile and reads back two replies. The first
 * is per row: "OK" or "ERR" with the error code, then the row key. The second is "DONE
 * printed/total" for the batch. With constant bindings, the line's fields reach the job as
 * Column1, Column2 and so on.
 */
using System.Net.Sockets;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Tests.TestSupport;
using static ZaltaNor.Tests.AutomationCore.AutomationTestKit;

namespace ZaltaNor.Tests.AutomationCore;

public class TcpTriggerTests
{
    [Theory]
    [InlineData(false, "OK 1", "DONE 1/1")]
    [InlineData(true, "ERR LP-2101 1", "DONE 0/1")]
    public async Task A_line_sent_to_the_port_prints_and_is_answered_per_row_and_batch(bool fail, string row, string batch)
    {
        var root = TestEnvironment.NewTempFolder("tcp");
        var port = FreePort();
        var printer = new RecordingPrinter { Failure = fail ? new IOException("offline") : null };
        var profile = Profile(new TriggerSettings { Kind = TriggerKind.Tcp, Port = port, Framing = MessageFraming.Newline });
        profile.Mapping.Template = new Binding { Const = "label.lpx" };
        profile.Mapping.Printer = new Binding { Const = "P1" };
        profile.Mapping.Copies = new Binding { Const = "1" };
        using var ledger = new SqliteJobLedger(Path.Combine(root, "ledger.db"));
        await using var service = new AutomationService(ledger, new TriggerFactory(ledger, root), printer);

        service.Start(profile);
        TcpClient? client = null;
        // The port may not be listening yet when Start returns, so connecting is retried until it
        // succeeds, and each failed attempt disposes its client.
        await Wait.UntilAsync(() =>
        {
            var attempt = new TcpClient();
            try { attempt.Connect("127.0.0.1", port); client = attempt; return true; }
            catch (SocketException) { attempt.Dispose(); return false; }
        });
        using var connection = client!;
        using var stream = connection.GetStream();
        using var reader = new StreamReader(stream);
        // "A;B" is one message that is split on ';' into two fields.
        await stream.WriteAsync("A;B\n"u8.ToArray());

        // Each read is capped at 15 seconds, so a missing reply fails the test instead of hanging
        // it.
        Assert.Equal(row, await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15)));
        // In the failing case the batch line reads 0/1: none of the one row printed.
        Assert.Equal(batch, await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15)));
        if (!fail)
        {
            var job = Assert.Single(printer.Jobs);
            Assert.Equal(("label.lpx", "P1", "A", "B"), (job.TemplateReference, job.PrinterName, job.Data["Column1"], job.Data["Column2"]));
        }
    }
}
