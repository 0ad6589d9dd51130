using System.Collections.Generic;
using System.Xml.Linq;
using ZaltaNor.Designer.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Printing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZaltaNor.Designer.Services;

/// <summary>Dumps a printer queue's metadata, capabilities and print tickets to a
/// text file for diagnostics.</summary>
public sealed class PrinterDiagnosticsService
{
    public IEnumerable<string> ListPrinters()
    {
        using var server = new LocalPrintServer();
        // The enumeration is lazy: each queue is disposed once the caller moves on, so a FullName
        // must not be used to touch the disposed queue.
        foreach (var queue in server.GetPrintQueues())
        {
            yield return queue.FullName;
            queue.Dispose();
        }
    }

    public async Task<string> DumpAsync(string queueName, string outPath, CancellationToken ct = default)
    {
        var sb = new StringBuilder(64 * 1024);
        AppendHeader(sb);

        using var server = new LocalPrintServer();
        // Throws if the name does not match a local queue; unlike the sections below, this is not
        // caught and reaches the caller.
        using var queue = new PrintQueue(server, queueName);

        AppendMetadata(sb, queue);
        AppendCapabilities(sb, queue);
        // The ticket getters are read outside a try, so a failing driver throws here and no file
        // is written.
        AppendDefaultTicket(sb, queue);
        AppendUserTicket(sb, queue);

        // The file is written only after every section is gathered, so an exception leaves no
        // partial dump; an existing file is overwritten.
        await File.WriteAllTextAsync(outPath, sb.ToString(), Encoding.UTF8, ct).ConfigureAwait(false);
        return outPath;
    }

    private static void AppendHeader(StringBuilder sb)
    {
        sb.AppendLine("=============================================");
        sb.AppendLine("ZaltaNor — Printer Diagnostics");
        sb.AppendLine("=============================================");
        sb.AppendLine($"Timestamp:         {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"ZaltaNor:       {AppInfo.Version}");
        sb.AppendLine($"OS:                {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "x64" : "x86")})");
        sb.AppendLine($".NET runtime:      {Environment.Version}");
        sb.AppendLine($"Machine name:      {Environment.MachineName}");
        sb.AppendLine();
    }

    private static void AppendMetadata(StringBuilder sb, PrintQueue queue)
    {
        sb.AppendLine("### Printer metadata");
        sb.AppendLine($"Queue name:        {SafeGet(() => queue.Name)}");
        sb.AppendLine($"Full name:         {SafeGet(() => queue.FullName)}");
        sb.AppendLine($"Driver name:       {SafeGet(() => queue.QueueDriver?.Name)}");
        sb.AppendLine($"Port name:         {SafeGet(() => queue.QueuePort?.Name)}");
        sb.AppendLine($"Location:          {SafeGet(() => queue.Location)}");
        sb.AppendLine($"Comment:           {SafeGet(() => queue.Comment)}");
        sb.AppendLine($"Description:       {SafeGet(() => queue.Description)}");
        sb.AppendLine($"Status:            {SafeGet(() => queue.QueueStatus.ToString())}");
        sb.AppendLine($"Shared:            {SafeGet(() => queue.IsShared.ToString())}");
        sb.AppendLine($"Share name:        {SafeGet(() => queue.ShareName)}");
        sb.AppendLine();
    }

    private static void AppendCapabilities(StringBuilder sb, PrintQueue queue)
    {
        // PrintCapabilities XML is what the driver publishes about its supported
        // features, including vendor-specific ones.
        sb.AppendLine("### PrintCapabilities XML (raw)");
        sb.AppendLine("This is the KEY dump — every driver publishes its supported features");
        sb.AppendLine("here, including vendor-specific ones (seagull:*, zebra:*, nicelabel:*).");
        sb.AppendLine();
        try
        {
            using var stream = queue.GetPrintCapabilitiesAsXml();
            // The stream is rewound in case the call leaves it at the end, so XDocument.Load sees
            // the whole XML.
            stream.Position = 0;
            var doc = XDocument.Load(stream);
            // Reparsing through XDocument indents the XML so the dump stays readable.
            sb.AppendLine(doc.ToString());
        }
        catch (Exception ex)
        {
            sb.AppendLine($"(error: {ex.Message})");
        }
        sb.AppendLine();
    }

    private static void AppendDefaultTicket(StringBuilder sb, PrintQueue queue)
    {
        sb.AppendLine("### DefaultPrintTicket XML");
        AppendTicketXml(sb, queue.DefaultPrintTicket);
    }

    private static void AppendUserTicket(StringBuilder sb, PrintQueue queue)
    {
        sb.AppendLine("### UserPrintTicket XML");
        AppendTicketXml(sb, queue.UserPrintTicket);
    }

    private static void AppendTicketXml(StringBuilder sb, PrintTicket? ticket)
    {
        if (ticket is null)
        {
            sb.AppendLine("(null)");
            sb.AppendLine();
            return;
        }
        try
        {
            using var stream = ticket.GetXmlStream();
            stream.Position = 0;
            var doc = XDocument.Load(stream);
            sb.AppendLine(doc.ToString());
        }
        catch (Exception ex)
        {
            sb.AppendLine($"(error: {ex.Message})");
        }
        sb.AppendLine();
    }

    private static string SafeGet(Func<string?> getter)
    {
        // One failing property records its error text instead of aborting the whole metadata
        // section.
        try { return getter() ?? "(null)"; }
        catch (Exception ex) { return "(error: " + ex.Message + ")"; }
    }
}
