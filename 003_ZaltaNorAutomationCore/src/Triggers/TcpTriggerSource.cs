using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Profiles;

namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>
/// Turns a profile's inbound TCP/ASCII messages into claimable batches.
/// </summary>
/// <remarks>
/// Every received frame is claimed in the ledger before any row is parsed or pushed
/// downstream. A frame whose claim is refused is logged and none of its rows reach the
/// job queue.
/// </remarks>
public sealed class TcpTriggerSource : ITriggerSource
{
    /// <summary>
    /// Default per-message buffer limit of 1 MiB.
    /// </summary>
    public const int DefaultMaxMessageBytes = 1048576;

    /// <summary>
    /// Row key under which the entire framed message is claimed in the ledger.
    /// </summary>
    public const string RawRowKey = "__raw__";

    private static readonly Dictionary<string, byte> NamedTerminators = new(StringComparer.OrdinalIgnoreCase)
    {
        ["NUL"] = 0,
        ["SOH"] = 1,
        ["STX"] = 2,
        ["ETX"] = 3,
        ["EOT"] = 4,
        ["ENQ"] = 5,
        ["ACK"] = 6,
        ["BEL"] = 7,
        ["BS"] = 8,
        ["TAB"] = 9,
        ["LF"] = 10,
        ["VT"] = 11,
        ["FF"] = 12,
        ["CR"] = 13,
        ["FS"] = 28,
        ["GS"] = 29,
        ["RS"] = 30,
        ["US"] = 31,
    };

    private readonly AutomationProfile _profile;
    private readonly TriggerSettings _settings;
    private readonly IJobLedger _ledger;
    private readonly TimeProvider _time;
    private readonly Encoding _encoding;
    private readonly bool _ackEnabled;
    private byte _terminatorByte;
    private int _fixedLength;
    private int _idleTimeoutMs;
    private TcpListener? _listener;
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TcpTriggerSource(
        AutomationProfile profile,
        IJobLedger ledger,
        TimeProvider? timeProvider = null,
        int maxMessageBytes = DefaultMaxMessageBytes,
        bool ackEnabled = true)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(ledger);

        if (profile.Trigger.Kind != TriggerKind.Tcp)
        {
            throw new InvalidOperationException(CoreText.Format("Tcp_ProfileNotTcp", profile.Name, profile.Trigger.Kind));
        }

        if (maxMessageBytes < 1)
        {
            throw new InvalidOperationException(CoreText.Get("Tcp_MaxMessageBytesTooSmall"));
        }

        // Port 0 is allowed; the system then picks a free port, reported through BoundPort.
        if (profile.Trigger.Port is < 0 or > 65535)
        {
            throw new InvalidOperationException(CoreText.Get("Tcp_PortOutOfRange"));
        }

        if (profile.Trigger.BatchLimit < 1)
        {
            throw new InvalidOperationException(CoreText.Get("Tcp_BatchLimitTooSmall"));
        }

        _profile = profile;
        _settings = profile.Trigger;
        _ledger = ledger;
        _time = timeProvider ?? TimeProvider.System;
        _ackEnabled = ackEnabled;
        MaxMessageBytes = maxMessageBytes;
        _encoding = ResolveEncoding(_settings.Encoding);

        switch (_settings.Framing)
        {
            case MessageFraming.Terminator:
                _terminatorByte = ResolveTerminatorByte(_settings.FramingValue, _encoding);
                break;
            case MessageFraming.FixedLength:
                _fixedLength = ResolveFixedLength(_settings.FramingValue);
                // A fixed length above MaxMessageBytes could never be completed, because the size
                // check would throw first.
                if (_fixedLength > MaxMessageBytes)
                {
                    throw new InvalidOperationException(CoreText.Format("Tcp_FixedLengthExceedsMax", _fixedLength, MaxMessageBytes));
                }
                break;
            case MessageFraming.IdleTimeout:
                _idleTimeoutMs = ResolveIdleTimeoutMs(_settings.FramingValue);
                break;
        }
    }

    public string Id => _profile.Id;

    public int MaxMessageBytes { get; }

    public int BoundPort { get; private set; }

    public Task Ready => _ready.Task;

    public event Action<string>? Log;

    public async IAsyncEnumerable<TriggerBatch> WatchAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        _listener = new TcpListener(IPAddress.Any, _settings.Port);
        try
        {
            _listener.Start();
        }
        catch (Exception ex)
        {
            _ready.TrySetException(ex);
            throw;
        }
        // Read back the real port so BoundPort is correct when port 0 was configured.
        BoundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Ready completes only after the listener has started, so awaiting it guarantees BoundPort
        // is set.
        _ready.TrySetResult();

        // Unbounded, so connection handlers never wait on a slow consumer when writing batches.
        var channel = Channel.CreateUnbounded<TriggerBatch>(new UnboundedChannelOptions { SingleReader = true });
        using var connections = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var acceptLoop = AcceptLoopAsync(channel.Writer, connections.Token);

        try
        {
            await foreach (var batch in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return batch;
            }
        }
        finally
        {
            // Stopping the listener makes the pending accept fail, which ends the accept loop and
            // completes the channel writer.
            connections.Cancel();
            _listener.Stop();
        }

        try
        {
            await acceptLoop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task AcceptLoopAsync(ChannelWriter<TriggerBatch> writer, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener!.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
                {
                    return;
                }

                // Each connection runs concurrently; the loop returns to accepting straight away.
                _ = HandleConnectionAsync(client, writer, cancellationToken);
            }
        }
        finally
        {
            // Complete the writer on every exit path so the reader's enumeration in WatchAsync can
            // finish.
            writer.TryComplete();
        }
    }

    private async Task HandleConnectionAsync(TcpClient client, ChannelWriter<TriggerBatch> writer, CancellationToken cancellationToken)
    {
        var connectionId = Guid.NewGuid().ToString("n").Substring(0, 8);
        var remote = DescribeRemote(client);
        long sequence = 0;

        try
        {
            using (client)
            {
                await using var stream = client.GetStream();
                await foreach (var frame in ReadFramesAsync(stream, cancellationToken).ConfigureAwait(false))
                {
                    sequence++;
                    // Batch ids are unique per connection: an 8-hex-digit connection prefix plus a
                    // counter starting at 1, e.g. "tcp-1a2b3c4d-3" for the third frame. The ledger
                    // claim is keyed on this id.
                    var batchId = $"tcp-{connectionId}-{sequence}";
                    await HandleFrameAsync(frame, remote, batchId, stream, writer, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log?.Invoke(CoreText.Format("Tcp_ConnectionFailed", remote, ex.Message));
        }
    }

    private async Task HandleFrameAsync(
        byte[] frame,
        string remote,
        string batchId,
        NetworkStream stream,
        ChannelWriter<TriggerBatch> writer,
        CancellationToken cancellationToken)
    {
        var text = _encoding.GetString(frame);
        var systemColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [SystemColumns.Sender] = remote,
            [SystemColumns.Received] = _time.GetUtcNow().ToString("O"),
            [SystemColumns.Profile] = string.IsNullOrWhiteSpace(_profile.Name) ? _profile.Id : _profile.Name,
        };
        // The raw ledger row carries the system columns plus the full text and byte count; parsed
        // rows get only the system columns.
        var rawColumns = new Dictionary<string, string>(systemColumns, StringComparer.OrdinalIgnoreCase)
        {
            [SystemColumns.Content] = text,
            [SystemColumns.Bytes] = frame.Length.ToString(CultureInfo.InvariantCulture),
        };

        // Claim the whole message under RawRowKey before parsing, so a refused claim keeps every
        // row of it out of the batch queue. A refusal is only logged and the frame skipped; the
        // connection keeps reading.
        var claimed = await _ledger
            .TryClaimAsync(_profile.Id, batchId, new TriggerRow(RawRowKey, rawColumns), cancellationToken)
            .ConfigureAwait(false);
        if (!claimed)
        {
            Log?.Invoke(CoreText.Format("Tcp_MessageAlreadyClaimed", batchId, remote));
            return;
        }

        IReadOnlyList<TriggerRow> rows = TcpMessageParser.Parse(text, systemColumns);
        // Rows beyond BatchLimit are dropped, keeping the first BatchLimit in order, and the cut
        // is logged.
        if (rows.Count > _settings.BatchLimit)
        {
            Log?.Invoke(CoreText.Format("Tcp_BatchLimitExceeded", batchId, remote, rows.Count, _settings.BatchLimit));
            rows = rows.Take(_settings.BatchLimit).ToArray();
        }

        // The ack holds this connection's stream, so an acknowledgement goes back to the sender of
        // this frame.
        var ack = new TcpTriggerAck(stream, _encoding, _ackEnabled, Log);
        await writer.WriteAsync(new TriggerBatch(batchId, rows, ack), cancellationToken).ConfigureAwait(false);
    }

    private static string DescribeRemote(TcpClient client)
    {
        try
        {
            return client.Client.RemoteEndPoint?.ToString() ?? CoreText.Get("Tcp_UnknownSender");
        }
        catch (ObjectDisposedException)
        {
            return CoreText.Get("Tcp_UnknownSender");
        }
    }

    private async IAsyncEnumerable<byte[]> ReadFramesAsync(NetworkStream stream, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var buffer = new List<byte>();
        var chunk = new byte[8192];

        while (true)
        {
            // Drain every complete frame before reading again, since one chunk can hold several
            // messages.
            while (TryExtractFrame(buffer, out var frame))
            {
                yield return frame;
            }

            int read;
            var idleElapsed = false;
            // The idle timer is armed only once bytes are buffered. With an empty buffer the read
            // waits without limit, so a quiet connection never yields an empty frame.
            if (_settings.Framing == MessageFraming.IdleTimeout && buffer.Count > 0)
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                idle.CancelAfter(_idleTimeoutMs);
                try
                {
                    read = await stream.ReadAsync(chunk.AsMemory(), idle.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Only the idle timer fired here, not the caller's token, so the buffered
                    // bytes form one complete message.
                    idleElapsed = true;
                    read = 0;
                }
            }
            else
            {
                read = await stream.ReadAsync(chunk.AsMemory(), cancellationToken).ConfigureAwait(false);
            }

            if (idleElapsed)
            {
                yield return TakeAll(buffer);
                continue;
            }

            // A zero-byte read means the peer closed its side. Idle framing flushes the leftovers
            // as a final message; the other modes log and drop the incomplete message.
            if (read == 0)
            {
                if (buffer.Count > 0)
                {
                    if (_settings.Framing == MessageFraming.IdleTimeout)
                    {
                        yield return TakeAll(buffer);
                    }
                    else
                    {
                        Log?.Invoke(CoreText.Format("Tcp_PartialMessageDropped", buffer.Count));
                    }
                }

                yield break;
            }

            // The limit covers bytes still waiting for framing plus the new chunk. With the
            // default 1048576, 1048000 buffered plus 1000 read throws, which ends this connection
            // through the catch in HandleConnectionAsync.
            if (buffer.Count + read > MaxMessageBytes)
            {
                throw new InvalidOperationException(CoreText.Format("Tcp_MessageTooLarge", BoundPort, MaxMessageBytes));
            }

            for (var i = 0; i < read; i++)
            {
                buffer.Add(chunk[i]);
            }
        }
    }

    private bool TryExtractFrame(List<byte> buffer, out byte[] frame)
    {
        switch (_settings.Framing)
        {
            case MessageFraming.Newline:
            {
                var newline = buffer.IndexOf((byte)'\n');
                if (newline < 0)
                {
                    frame = Array.Empty<byte>();
                    return false;
                }

                var end = newline;
                // A CR directly before the LF is dropped so CRLF and LF senders produce the same
                // frame; a CR anywhere else stays in the text.
                if (end > 0 && buffer[end - 1] == (byte)'\r')
                {
                    end--;
                }

                frame = buffer.GetRange(0, end).ToArray();
                // Removes the frame and its LF, newline + 1 bytes in all.
                buffer.RemoveRange(0, newline + 1);
                return true;
            }
            case MessageFraming.Terminator:
            {
                var index = buffer.IndexOf(_terminatorByte);
                if (index < 0)
                {
                    frame = Array.Empty<byte>();
                    return false;
                }

                frame = buffer.GetRange(0, index).ToArray();
                // The terminator byte is consumed and never part of the frame.
                buffer.RemoveRange(0, index + 1);
                return true;
            }
            case MessageFraming.FixedLength:
                if (buffer.Count < _fixedLength)
                {
                    frame = Array.Empty<byte>();
                    return false;
                }

                frame = buffer.GetRange(0, _fixedLength).ToArray();
                buffer.RemoveRange(0, _fixedLength);
                return true;
            default:
                frame = Array.Empty<byte>();
                return false;
        }
    }

    private static byte[] TakeAll(List<byte> buffer)
    {
        var all = buffer.ToArray();
        buffer.Clear();
        return all;
    }

    private static Encoding ResolveEncoding(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            // An empty name means UTF-8 with no BOM and invalid bytes replaced rather than thrown.
            return new UTF8Encoding(false, false);
        }

        try
        {
            // Registering the code-pages provider makes legacy code pages such as 1252 resolvable;
            // an all-digit name is taken as a code page number.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var resolved = int.TryParse(name, out var codePage)
                ? Encoding.GetEncoding(codePage)
                : Encoding.GetEncoding(name.Trim());
            // Fetch the encoding again with replacement fallbacks so bytes it cannot decode become
            // replacement characters instead of throwing.
            return Encoding.GetEncoding(resolved.CodePage, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            throw new InvalidOperationException(CoreText.Format("Tcp_UnknownEncoding", name), ex);
        }
    }

    private static byte ResolveTerminatorByte(string framingValue, Encoding encoding)
    {
        if (string.IsNullOrEmpty(framingValue))
        {
            throw new InvalidOperationException(CoreText.Get("Tcp_TerminatorMissing"));
        }

        // The hex form must be exactly four characters, such as "\x03", and is tried before the
        // named table.
        if (framingValue.Length == 4
            && framingValue.StartsWith("\\x", StringComparison.OrdinalIgnoreCase)
            && byte.TryParse(framingValue.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
        {
            return hex;
        }

        // Names match case-insensitively after trimming, so "etx" and " ETX" both give 3.
        if (NamedTerminators.TryGetValue(framingValue.Trim(), out var named))
        {
            return named;
        }

        // A single literal character is accepted only when the profile encoding turns it into
        // exactly one byte.
        if (framingValue.Length == 1)
        {
            var bytes = encoding.GetBytes(framingValue);
            if (bytes.Length == 1)
            {
                return bytes[0];
            }

            throw new InvalidOperationException(CoreText.Format("Tcp_TerminatorMultiByte", framingValue));
        }

        throw new InvalidOperationException(CoreText.Format("Tcp_TerminatorUnrecognized", framingValue));
    }

    private static int ResolveFixedLength(string framingValue)
    {
        if (!int.TryParse(framingValue, out var length) || length < 1)
        {
            throw new InvalidOperationException(CoreText.Get("Tcp_FixedLengthInvalid"));
        }

        return length;
    }

    private static int ResolveIdleTimeoutMs(string framingValue)
    {
        if (!int.TryParse(framingValue, out var timeoutMs) || timeoutMs < 1)
        {
            throw new InvalidOperationException(CoreText.Get("Tcp_IdleTimeoutInvalid"));
        }

        return timeoutMs;
    }
}
