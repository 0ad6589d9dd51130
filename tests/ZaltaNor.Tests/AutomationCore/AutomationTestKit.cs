using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Tests.AutomationCore;

/// <summary>The printer of these tests: records every job it prints and fails on demand.</summary>
internal sealed class RecordingPrinter : IJobPrinter
{
    public ConcurrentQueue<PrintJob> Jobs { get; } = new();

    /// <summary>While set, every print throws this (not transient, so it is not retried).</summary>
    public Exception? Failure { get; set; }

    public Task<PrintReceipt> PrintAsync(PrintJob job, CancellationToken cancellationToken)
    {
        if (Failure is { } failure)
        {
            throw failure;
        }

        Jobs.Enqueue(job);
        return Task.FromResult(new PrintReceipt(job.PrinterName, job.Copies, "sha256:test", DateTimeOffset.UtcNow));
    }

    public bool IsTransient(Exception exception) => false;

    /// <summary>Labels per page; above one, rows that fit share a page.</summary>
    public int PerSheet { get; set; } = 1;

    public Task<int> LabelsPerSheetAsync(PrintJob job, CancellationToken cancellationToken) => Task.FromResult(PerSheet);

    public async Task<IReadOnlyList<PrintReceipt>> PrintTogetherAsync(
        IReadOnlyList<PrintJob> jobs, JobStageReporter reportStage, CancellationToken cancellationToken)
    {
        var receipts = new List<PrintReceipt>();
        foreach (var job in jobs)
        {
            receipts.Add(await PrintAsync(job, cancellationToken));
        }

        return receipts;
    }
}

internal static class AutomationTestKit
{
    /// <summary>A profile whose template, printer and copies come from the row's columns of those names.</summary>
    public static AutomationProfile Profile(TriggerSettings trigger) => new()
    {
        Name = "Test " + trigger.Kind,
        Trigger = trigger,
        Mapping = new JobMapping
        {
            Template = new Binding { Column = "Template" },
            Printer = new Binding { Column = "Printer" },
            Copies = new Binding { Column = "Copies" },
        },
        OnError = new ErrorHandling { Retries = 0 },
    };

    public static TriggerSettings Folder(string path) => new()
    {
        Kind = TriggerKind.Folder,
        Path = path,
        Delimiter = ",",
        SettleMilliseconds = 0,
        ScanIntervalSeconds = 1,
    };

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string[] Files(string folder) =>
        Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).ToArray()! : [];
}
