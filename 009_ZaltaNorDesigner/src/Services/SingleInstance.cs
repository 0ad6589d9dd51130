/*
 * Keeps one designer process per logon session and hands file paths from later launches to it.
 * Every launch calls TryBecomeFirst. The owner of the named mutex calls StartListening, and a
 * launch that is not the owner calls Send with its path. The listener creates a one-slot pipe
 * server in a loop and passes each received UTF-8 string to the callback. Dispose stops that loop
 * and releases the mutex.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZaltaNor.Designer.Services;

/// Jedna instancja designera + przekazywanie ścieżki pliku z drugiej instancji (jak w Paint /
/// LabelView: „Otwórz z” z Eksploratora zamiast drugiego okna). Mutex per-sesja + named pipe
/// „Local\” decydują, czy to pierwsza instancja i dokąd przekazać plik.
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so each session can have
    /// its own first instance.
    /// </summary>
    private const string MutexName = @"Local\ZaltaNor.Designer.Instance";
    private const string PipeName = "ZaltaNor.Designer.Files";
    /// <summary>
    /// This is how long Send waits for a pipe server. It also covers the short gap while the
    /// listener replaces a finished server instance with a new one.
    /// </summary>
    private const int ConnectTimeoutMs = 3000;

    private readonly Mutex _mutex;
    private CancellationTokenSource? _listening;

    private SingleInstance(Mutex mutex)
    {
        _mutex = mutex;
    }

    /// True, gdy ta instancja jest pierwsza (mutex przejęty).
    public static bool TryBecomeFirst(out SingleInstance? instance)
    {
        var mutex = new Mutex(initiallyOwned: false, MutexName);
        bool owned;
        try
        {
            // A zero timeout tests ownership without blocking.
            owned = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex, whose previous owner exited without releasing it, is still
            // acquired by this wait, so this launch counts as first.
            owned = true;
        }

        if (!owned)
        {
            mutex.Dispose();
            instance = null;
            return false;
        }

        instance = new SingleInstance(mutex);
        return true;
    }

    /// Wysyła ścieżkę pliku do działającej instancji. False, gdy nikt nie słucha.
    public static bool Send(string filePath)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(ConnectTimeoutMs);
            // A null path is sent as an empty message, which the listener still delivers to its
            // callback as an empty string.
            var bytes = Encoding.UTF8.GetBytes(filePath ?? string.Empty);
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// Zaczyna nasłuch na ścieżki z pozostałych instancji (wywołania `send`).
    public void StartListening(Action<string> onFile)
    {
        ArgumentNullException.ThrowIfNull(onFile);
        _listening = new CancellationTokenSource();
        var token = _listening.Token;
        // The callback runs on a thread-pool thread, not on the thread that called StartListening.
        _ = Task.Run(() => ListenAsync(onFile, token), token);
    }

    private static async Task ListenAsync(Action<string> onFile, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                using var reader = new StreamReader(server, Encoding.UTF8);
                // ReadToEndAsync completes only when the client closes its end after writing, so
                // one connection carries exactly one path. Trim drops surrounding whitespace.
                var path = (await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false)).Trim();
                onFile(path);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException)
            {
                // drugie okno się rozłączyło / chwilowy błąd — nasłuch kontynuujemy.
            }
        }
    }

    public void Dispose()
    {
        _listening?.Cancel();
        _listening?.Dispose();
        _listening = null;
        try
        {
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // nie mamy mutexu (inicjalizacja nieudana) — nic do zwolnienia.
        }

        _mutex.Dispose();
    }
}
