using System.Net;
using System.Net.Sockets;
using System.Text;
using ZaltaNor.Automation.App.Resources;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using CoreTriggerRow = ZaltaNor.Automation.Core.Triggers.TriggerRow;

namespace ZaltaNor.Automation.App.Wizard;

/// <summary>
/// Nimmt ein einzelnes eingehendes TCP-Paket fuer den Profil-Assistenten entgegen und ermittelt die Triggerfelder daraus.
/// Dazu wird ein eigener, kurzlebiger <c>TcpListener</c> auf dem konfigurierten Port gestartet, der nach dem ersten
/// empfangenen Inhalt sofort wieder beendet wird.
/// </summary>
public sealed class TcpSampler
{
    /// <summary>Obergrenze fuer die gepufferte Muster-Mitschrift, damit ein falsch adressierter Datenfluss kein unbegrenztes Wachstum verursacht.</summary>
    public const int MaxCaptureBytes = 1 << 20;

    /// <summary>
    /// Prueft, ob der konfigurierte Port jetzt belegt ist, indem er ihn kurz probe-belegt und
    /// wieder freigibt. Liefert <c>null</c>, wenn er frei ist, andernfalls die Meldung der
    /// <see cref="SocketException"/>.
    /// </summary>
    public string? TestPort(int port)
    {
        TcpListener? listener = null;
        try
        {
            // Binds on all interfaces like CaptureOnceAsync, so the probe hits the same conflicts
            // the real capture would.
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            return null;
        }
        catch (SocketException ex)
        {
            return ex.Message;
        }
        finally
        {
            // Stop runs on success too, so the port is freed again before the actual capture binds
            // it.
            listener?.Stop();
        }
    }

    /// <summary>
    /// Hoert hoechstens einmal auf den konfigurierten Port (<see cref="TriggerSettings.Port"/>,
    /// gebunden an alle Netzwerkschnittstellen) und gibt den ersten eingehenden Inhalt als
    /// <see cref="TcpSampleResult"/> zurueck. Das Lesen endet nach 2 Sekunden Stille nach dem
    /// letzten Datenpaket. Liefert <c>null</c>, wenn der Aufrufer ueber
    /// <paramref name="cancellationToken"/> abbricht.
    /// </summary>
    public async Task<TcpSampleResult?> CaptureOnceAsync(
        TriggerSettings settings,
        string profileName,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Encoding encoding = ResolveEncoding(settings.Encoding);

        // Start throws SocketException if the port is busy; that is not caught here and reaches
        // the caller.
        TcpListener listener = new(IPAddress.Any, settings.Port);
        listener.Start();
        try
        {
            using TcpClient client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            string remote = client.Client.RemoteEndPoint?.ToString() ?? Strings.Tcp_UnknownSender;

            await using NetworkStream stream = client.GetStream();
            byte[] bytes = await ReadUntilIdleAsync(stream, cancellationToken).ConfigureAwait(false);

            string text = encoding.GetString(bytes);

            // Keys start with "_" and compare case-insensitively, so they are handed to the parser
            // next to the fields taken from the text.
            Dictionary<string, string> metadata = new(StringComparer.OrdinalIgnoreCase)
            {
                ["_Sender"] = remote,
                ["_Received"] = DateTimeOffset.UtcNow.ToString("O"),
                ["_Profile"] = profileName,
            };
            IReadOnlyList<CoreTriggerRow> rows = TcpSampleParser.Parse(text, metadata);

            return new TcpSampleResult(remote, text, bytes.Length, rows);
        }
        catch (OperationCanceledException)
        {
            // Der Aufrufer hat den Versuch abgebrochen - kein Ergebnis, kein Fehler.
            return null;
        }
        finally
        {
            // Runs on cancel, success and failure, so the port is always released once the capture
            // ends.
            listener.Stop();
        }
    }

    /// <summary>
    /// Liest blockweise ein eingehendes Paket an Bytes, bis 2 Sekunden vergehen, ohne dass
    /// weitere Daten kommen, oder der Sender die Verbindung schliesst. Beendet sich bei
    /// <see cref="MaxCaptureBytes"/>, auch wenn der Sender weiterhin Bytes schickt.
    /// </summary>
    private static async Task<byte[]> ReadUntilIdleAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        List<byte> buffer = new();
        byte[] chunk = new byte[8192];

        // The limit is checked before each read, so the result can exceed MaxCaptureBytes by up to
        // one 8192-byte chunk.
        while (buffer.Count < MaxCaptureBytes)
        {
            using CancellationTokenSource idleCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            idleCts.CancelAfter(TimeSpan.FromSeconds(2));

            int read;
            try
            {
                read = await stream.ReadAsync(chunk.AsMemory(), idleCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Nur der 2-Sekunden-Idle-Timer hat gegriffen - das eingehende Paket ist fertig.
                break;
            }

            // Zero bytes means the sender closed the connection.
            if (read == 0)
            {
                break;
            }

            for (int i = 0; i < read; i++)
            {
                buffer.Add(chunk[i]);
            }
        }

        return buffer.ToArray();
    }

    private static Encoding ResolveEncoding(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            // Empty or blank names fall back to UTF-8 without a byte-order mark.
            return new UTF8Encoding(false);
        }

        try
        {
            // .NET 8 unterstuetzt nur einen Teil der Codepages ohne den CodePagesEncodingProvider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Purely numeric names are treated as codepage numbers, others as encoding names.
            return int.TryParse(name, out int codePage)
                ? Encoding.GetEncoding(codePage)
                : Encoding.GetEncoding(name.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // Unknown names are rethrown as InvalidOperationException with the original text in
            // the message.
            throw new InvalidOperationException(
                string.Format(Strings.Tcp_UnknownEncodingFormat, name), ex);
        }
    }
}
