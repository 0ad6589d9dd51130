namespace ZaltaNor.Automation.Core.Triggers;

using System.Net.Sockets;
using System.Text;
using ZaltaNor.Automation.Core.Localization;

/// <summary>
/// Acknowledges one row's outcome back over the connection it was sent on -
/// <c>OK {rowKey}</c> / <c>ERR {code} {rowKey}</c> per row, then a final
/// <c>DONE {printed}/{total}</c> per batch. Each acknowledgment is written
/// the moment its outcome is known.
///
/// <para>
/// Sends are best-effort: a peer that disconnected mid-job must not abort the
/// print run. A failed send is only logged.
/// </para>
/// </summary>
public sealed class TcpTriggerAck : ITriggerAck
{
    private readonly NetworkStream _stream;
    private readonly Encoding _encoding;
    private readonly bool _enabled;
    private readonly Action<string>? _log;
    /// <summary>
    /// Serialises writes so concurrent row and batch acknowledgements do not interleave their bytes
    /// on the stream.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="stream">Connection to write the acknowledgments to.</param>
    /// <param name="encoding">Encoding used for the acknowledgment text.</param>
    /// <param name="enabled"><c>false</c> makes every method a no-op.</param>
    public TcpTriggerAck(NetworkStream stream, Encoding encoding, bool enabled = true, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(encoding);
        _stream = stream;
        _encoding = encoding;
        _enabled = enabled;
        _log = log;
    }

    /// <inheritdoc />
    public Task RowPrintedAsync(TriggerRow row, PrintReceipt receipt, CancellationToken cancellationToken)
        => WriteAsync("OK " + row.RowKey + "\n", cancellationToken);

    /// <inheritdoc />
    public Task RowFailedAsync(TriggerRow row, JobError error, CancellationToken cancellationToken)
        => WriteAsync("ERR " + error.Code + " " + row.RowKey + "\n", cancellationToken);

    /// <inheritdoc />
    public Task BatchFinishedAsync(BatchOutcome outcome, CancellationToken cancellationToken)
        => WriteAsync("DONE " + outcome.Printed + "/" + outcome.Total + "\n", cancellationToken);

    private async Task WriteAsync(string text, CancellationToken cancellationToken)
    {
        if (!_enabled)
        {
            return;
        }

        // Each message is encoded in full before the gate is taken, so the lock is held only for
        // the write itself.
        byte[] bytes = _encoding.GetBytes(text);

        // Cancellation while waiting throws before the try block, so Release is not called for a
        // semaphore that was never entered.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
            // Peer gone - best-effort, the job itself is unaffected.
            _log?.Invoke(CoreText.Format("Tcp_AckSendFailed", ex.Message));
        }
        finally
        {
            _gate.Release();
        }
    }
}
