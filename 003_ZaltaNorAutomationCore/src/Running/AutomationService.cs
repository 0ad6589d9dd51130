using System.Collections.Concurrent;
using System.Data.Common;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Triggers;
using System.Net.Sockets;

namespace ZaltaNor.Automation.Core.Running;

/// <summary>
/// Runs every enabled profile for the lifetime of one application session.
///
/// Each profile gets its own task, its own trigger state and its own cancellation; jobs from
/// different profiles meet again only at the ledger. A profile whose service is down does not
/// stop the others.
///
/// The printer is an expensive resource, so batches that want the same printer take turns.
///
/// Robustness: a waiting service is not a crashed profile — a missing database or an unreachable
/// service is waited out and polled again on an exponential back-off instead of parking the
/// profile forever. A profile whose batches keep failing stops once its configured number of
/// failed batches in a row is reached.
/// </summary>
public sealed class AutomationService : IAsyncDisposable
{
    private readonly IJobLedger _ledger;
    private readonly TriggerFactory _triggers;
    private readonly IJobPrinter _printer;
    private readonly TimeProvider _time;
    private readonly Func<int, TimeSpan> _waitBeforeRetry;

    private readonly ConcurrentDictionary<string, RunningProfile> _running =
        new(StringComparer.Ordinal);

    // One gate per printer: a batch for another profile that wants the same printer waits its
    // turn instead of joining the driver's SDK call — the caller's "service waits until the
    // printer is free" rule. Batches that want different printers do not interact here.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _printerGates =
        new(StringComparer.OrdinalIgnoreCase);

    public AutomationService(
        IJobLedger ledger,
        TriggerFactory triggers,
        IJobPrinter printer,
        TimeProvider? timeProvider = null,
        Func<int, TimeSpan>? waitBeforeRetry = null)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(triggers);
        ArgumentNullException.ThrowIfNull(printer);

        _ledger = ledger;
        _triggers = triggers;
        _printer = printer;
        _time = timeProvider ?? TimeProvider.System;
        _waitBeforeRetry = waitBeforeRetry ?? DefaultWaitBeforeRetry;
    }

    /// <summary>Free-text progress notes, safe to show in a log view.</summary>
    public event Action<string>? Log;

    /// <summary>A profile's operational state changed.</summary>
    public event Action<ProfileStatus>? StatusChanged;

    /// <summary>
    /// Quarantines work a previous run left half-done. Call once, before the profiles start.
    ///
    /// Returns how many jobs were quarantined.
    /// </summary>
    public async Task<int> RecoverAsync(CancellationToken cancellationToken = default)
    {
        var recovered = await _ledger.QuarantineStaleAsync(cancellationToken).ConfigureAwait(false);

        if (recovered > 0)
        {
            Log?.Invoke(CoreText.Format("Runner_RecoveredQuarantined", recovered));
        }

        return recovered;
    }

    /// <summary>
    /// Starts polling one profile. A profile that is already running is left as it is.
    ///
    /// Problems with the profile's data source show up in its status once it polls, not here, so
    /// one broken profile does not stop the others from starting.
    /// </summary>
    public void Start(AutomationProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Fast path only; the TryAdd below is what actually decides whether a second call for the
        // same id starts anything.
        if (_running.ContainsKey(profile.Id))
        {
            return;
        }

        var running = new RunningProfile(profile);

        // TryAdd makes "already running" a state instead of an assumption: the check above is
        // only a fast path, and an overwrite here would orphan a task that StopAsync could
        // no longer reach.
        if (!_running.TryAdd(profile.Id, running))
        {
            return;
        }

        // An explicit Task.Run, not an `async Task Run()` started without awaiting it: a wrapper
        // task hands its completion to the thread pool through a continuation, and a wrapper killed
        // while that continuation is still queued (the host shutting down right after StopAllAsync)
        // panics the runtime's thread pool. Queueing the real loop directly removes the unobserved
        // wrapper, so the host's own orderly shutdown waits for it instead.
        running.Task = Task.Run(() => RunAsync(running));
    }

    /// <summary>Starts every enabled profile; disabled ones are skipped.</summary>
    public void StartAll(IEnumerable<AutomationProfile> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);

        foreach (var profile in profiles.Where(p => p.Enabled))
        {
            Start(profile);
        }
    }

    /// <summary>Stops one profile and waits for its current batch to finish.</summary>
    public async Task StopAsync(string profileId)
    {
        // Removing first means a second concurrent StopAsync for the same id finds nothing and
        // returns at once, so the profile is stopped and published only once.
        if (!_running.TryRemove(profileId, out var running))
        {
            return;
        }

        await running.StopAsync().ConfigureAwait(false);

        // Set after the task has ended, so this Stopped always wins over whatever state the loop
        // last published.
        running.State = ProfileState.Stopped;
        Publish(running);
        Log?.Invoke(CoreText.Format("Runner_ProfileStopped", running.Profile.Name));
    }

    /// <summary>Stops every running profile.</summary>
    public async Task StopAllAsync()
    {
        // A snapshot of the keys: StopAsync removes entries while this loop runs, and profiles are
        // stopped one after another, not side by side.
        foreach (var id in _running.Keys.ToArray())
        {
            await StopAsync(id).ConfigureAwait(false);
        }
    }

    /// <summary>Current state of every profile this service has run, in a stable name order.</summary>
    public IReadOnlyList<ProfileStatus> Statuses() =>
        _running.Values
            .Select(Snapshot)
            .OrderBy(status => status.Name, StringComparer.CurrentCulture)
            .ToArray();

    private async Task RunAsync(RunningProfile running)
    {
        var runner = new ProfileRunner(
            running.Profile,
            _ledger,
            _printer);
        runner.Log += message => Log?.Invoke(message);

        ITriggerSource? source = null;

        Func<TriggerBatch, CancellationToken, Task<bool>> process =
            (batch, token) => ProcessBatchAsync(running, runner, batch, token);

        // Set when a batch faulted the profile after too many failed batches in a row; the
        // profile then keeps its faulted state instead of reporting a plain stop.
        var stoppedByBatch = false;

        try
        {
            // An unavailable resource is waited out on a growing back-off; the count starts
            // again once the source answers.
            var attempt = 0;

            while (true)
            {
                try
                {
                    // Built only when absent: a source survives a clean pass, and is rebuilt after
                    // a waited-out failure because that path clears it.
                    source ??= _triggers.Create(running.Profile);

                    var failuresCleared = false;

                    // One BatchLanes per pass through the source; a retry after a wait starts with
                    // fresh lanes and a fresh stop token.
                    await using var lanes = new BatchLanes(process, running.Cancellation.Token);

                    // A profile that routes its batches to several printers must interleave
                    // batches that want different printers, or its printers take turns and a
                    // slow or paused one holds the whole profile up.
                    var interleave = UsesLanes(running.Profile);

                    await foreach (var batch in
                        source.WatchAsync(running.Cancellation.Token).ConfigureAwait(false))
                    {
                        // Runs once per pass, on the first batch, which is the proof that the
                        // source answered; the back-off count resets here, not when Create
                        // succeeds.
                        if (!failuresCleared)
                        {
                            failuresCleared = true;
                            attempt = 0;

                            running.State = ProfileState.Running;
                            running.StartedUtc ??= _time.GetUtcNow();
                            Publish(running);

                            _triggers.ActivateOriginScope(running.Profile);

                            Log?.Invoke(CoreText.Format(
                                "Runner_ProfileRunning",
                                running.Profile.Name,
                                running.Profile.Trigger.PollSeconds));
                        }

                        if (!interleave)
                        {
                            // Without lanes, batches print inline one by one, so a false result
                            // stops reading the source at once.
                            if (!await process(batch, lanes.Token).ConfigureAwait(false))
                            {
                                stoppedByBatch = true;
                                break;
                            }

                            continue;
                        }

                        // A lane that stopped the profile or failed ends reading the source.
                        if (lanes.Token.IsCancellationRequested)
                        {
                            break;
                        }

                        // One lane per printer; see UsesLanes.
                        lanes.Post(LaneFor(running.Profile, batch), batch);
                    }

                    // Wait for every lane to finish what it was given before deciding how the
                    // run ended.
                    if (interleave)
                    {
                        await lanes.CompleteAsync().ConfigureAwait(false);

                        if (lanes.StoppedByBatch)
                        {
                            stoppedByBatch = true;
                        }
                        else
                        {
                            lanes.ThrowIfFailed();
                        }
                    }

                    // The source ending normally ends the profile; only a waitable exception goes
                    // around the loop again.
                    break;
                }
                catch (OperationCanceledException) when (running.Cancellation.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex) when (IsWorthWaitingFor(ex))
                {
                    // Dropped so the next attempt builds a new source instead of reusing one that
                    // just failed.
                    source = null;

                    if (!await WaitForResourceAsync(running, ex, attempt).ConfigureAwait(false))
                    {
                        // Cancelled while waiting: a cancel, not the resource error, so the outer
                        // catch treats it as a requested stop.
                        throw new OperationCanceledException(running.Cancellation.Token);
                    }

                    // Counted after the wait, so the first wait uses attempt 0 (10 s by default),
                    // then 30 s, 1 min, and 5 min from the fourth on.
                    attempt++;
                }
                catch
                {
                    Fault(running, CoreText.Get("Runner_StoppedOnUnexpectedError"));
                    throw;
                }
            }

            if (stoppedByBatch)
            {
                // Returns without publishing Stopped, so the Faulted state set by the batch stays
                // visible.
                return;
            }
        }
        catch (OperationCanceledException) when (running.Cancellation.IsCancellationRequested)
        {
            // Stopped on request.
        }

        // Reached on a clean end of the source and on a requested stop alike.
        running.State = ProfileState.Stopped;
        Publish(running);
    }

    /// <summary>
    /// Whether an exception means "the resource is not available yet" rather than "the profile
    /// is broken": a table that has not been created, a locked file,
    /// a service that is down or firewalled.
    /// </summary>
    private static bool IsWorthWaitingFor(Exception ex) =>
        ex is IOException
            or UnauthorizedAccessException
            or DbException
            or SocketException
            or TimeoutException;

    /// <summary>
    /// Back-off for waiting on an unavailable resource: quick at first, so a profile comes up
    /// promptly once the database appears, then backing off instead of polling forever.
    /// </summary>
    private static TimeSpan DefaultWaitBeforeRetry(int attempt) => attempt switch
    {
        0 => TimeSpan.FromSeconds(10),
        1 => TimeSpan.FromSeconds(30),
        2 => TimeSpan.FromMinutes(1),
        _ => TimeSpan.FromMinutes(5)
    };

    /// <summary>
    /// Waits for whatever this profile needs to arrive. Returns false when cancelled while
    /// waiting.
    /// </summary>
    private async Task<bool> WaitForResourceAsync(RunningProfile running, Exception ex, int attempt)
    {
        // The delegate can be replaced through the constructor, so the delay comes from it rather
        // than from DefaultWaitBeforeRetry directly.
        var delay = _waitBeforeRetry(attempt);

        running.State = ProfileState.Waiting;
        running.LastError = ex.Message;
        Publish(running);

        Log?.Invoke(CoreText.Format(
            "Runner_WaitingForResource",
            running.Profile.Name, ex.Message, (int)Math.Ceiling(delay.TotalSeconds)));

        try
        {
            // Waits through the injected TimeProvider, so a test clock can advance the back-off
            // without real time passing.
            await Task.Delay(delay, _time, running.Cancellation.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Prints one batch, holding every gate its printers need for the whole batch. Returns false
    /// when the profile faulted after too many failed batches in a row.
    /// </summary>
    private async Task<bool> ProcessBatchAsync(
        RunningProfile running, ProfileRunner runner, TriggerBatch batch, CancellationToken cancellationToken)
    {
        // Gates are always taken in the same order, so two batches that want overlapping
        // printers cannot each hold one gate while waiting for the other.
        var gates = GateKeysFor(running.Profile, batch)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(key => _printerGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1)))
            .ToArray();

        // Counts only gates actually acquired, so a cancel partway through the WaitAsync loop
        // releases just those.
        var taken = 0;
        BatchOutcome outcome;

        try
        {
            foreach (var gate in gates)
            {
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                taken++;
            }

            outcome = await runner.RunBatchAsync(batch, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            for (var index = 0; index < taken; index++)
            {
                gates[index].Release();
            }
        }

        var limit = running.Profile.OnError.StopAfterConsecutiveFailures;
        int consecutiveFailures;

        // Lanes of one profile finish batches concurrently, so the counters are updated under this
        // lock.
        lock (running)
        {
            running.Printed += outcome.Printed;
            running.Failed += outcome.Failed;
            running.LastBatchUtc = _time.GetUtcNow();
            // A batch counts as failed only if nothing printed and something failed; an empty
            // batch (0 and 0) resets the streak too.
            running.ConsecutiveFailures = outcome.Printed == 0 && outcome.Failed > 0
                ? running.ConsecutiveFailures + 1
                : 0;
            consecutiveFailures = running.ConsecutiveFailures;
        }

        Publish(running);

        // A limit of zero or less never faults the profile, however many batches fail.
        if (limit > 0 && consecutiveFailures >= limit)
        {
            Fault(running, CoreText.Format("Runner_StoppedAfterFailedBatches", consecutiveFailures));
            return false;
        }

        return true;
    }

    /// <summary>
    /// A profile interleaves its batches by printer when it is triggered from a database and
    /// takes each row's printer from its data rather than naming one fixed printer. A profile
    /// with a fixed printer has only one printer to keep busy, so a lane would add nothing.
    /// </summary>
    private static bool UsesLanes(AutomationProfile profile) =>
        profile.Trigger.Kind == TriggerKind.Database
        && string.IsNullOrEmpty(profile.Mapping.Printer.Const);

    /// <summary>
    /// Printer names a batch's rows resolve to, trimmed, without blanks and duplicates, in a
    /// stable order.
    /// </summary>
    private static string[] PrintersOf(AutomationProfile profile, TriggerBatch batch)
    {
        return batch.Rows
            .Select(row => profile.Mapping.Printer.Resolve(row).Trim())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A stable key for a batch's printer set, independent of row order — two batches that want
    /// the same printers always share a lane.
    /// </summary>
    private static string LaneFor(AutomationProfile profile, TriggerBatch batch)
    {
        var printers = PrintersOf(profile, batch);

        if (printers.Length == 0)
        {
            // Rows that resolve to no printer share one lane per profile; the prefix keeps that
            // key apart from any printer name.
            return "profile:" + profile.Id;
        }

        // Newline-joined sorted names: rows naming A and B in any order give the same key "A\nB".
        return string.Join('\n', printers);
    }

    /// <summary>
    /// The gate keys a batch's printing must hold while it prints.
    /// </summary>
    private static IEnumerable<string> GateKeysFor(AutomationProfile profile, TriggerBatch batch)
    {
        // A profile that names its printer gates that printer; a profile without lanes queues
        // behind itself.
        var printer = profile.Mapping.Printer.Const;

        if (!string.IsNullOrEmpty(printer))
        {
            // The name is trimmed here, so " P1" and "P1" share a gate, and the gate dictionary
            // also ignores case.
            return ["printer:" + printer.Trim()];
        }

        if (!UsesLanes(profile))
        {
            return ["profile:" + profile.Id];
        }

        var printers = PrintersOf(profile, batch);

        // Lane profiles hold one gate per distinct printer; a batch whose rows name no printer
        // queues behind its own profile.
        return printers.Length != 0
            ? printers.Select(name => "printer:" + name)
            : ["profile:" + profile.Id];
    }

    private void Fault(RunningProfile running, string message)
    {
        running.State = ProfileState.Faulted;
        running.LastError = message;
        Publish(running);

        Log?.Invoke(CoreText.Format("Runner_ProfileFaulted", running.Profile.Name, message));
    }

    private void Publish(RunningProfile running)
    {
        StatusChanged?.Invoke(Snapshot(running));
    }

    private static ProfileStatus Snapshot(RunningProfile running) => new(
        ProfileId: running.Profile.Id,
        Name: running.Profile.Name,
        State: running.State,
        LastBatchUtc: running.LastBatchUtc,
        Printed: running.Printed,
        Failed: running.Failed,
        LastError: running.LastError,
        StartedUtc: running.StartedUtc,
        Events: running.Events);

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Every profile is stopped before the gates are disposed, so no batch still holds or waits
        // on one.
        await StopAllAsync().ConfigureAwait(false);

        foreach (var gate in _printerGates.Values)
        {
            gate.Dispose();
        }
    }

    /// <summary>
    /// One profile's task, trigger state and cancellation. Stopping cancels and waits, so a
    /// stopped profile is known to be finished rather than merely asked to finish.
    /// </summary>
    private sealed class RunningProfile
    {
        public RunningProfile(AutomationProfile profile)
        {
            Profile = profile;
            Cancellation = new CancellationTokenSource();
        }

        public AutomationProfile Profile { get; }

        public CancellationTokenSource Cancellation { get; }

        public Task? Task { get; set; }

        public ProfileState State { get; set; } = ProfileState.Starting;

        public DateTimeOffset? StartedUtc { get; set; }

        public DateTimeOffset? LastBatchUtc { get; set; }

        public int Events { get; set; }

        public int Printed { get; set; }

        public int Failed { get; set; }

        public int ConsecutiveFailures { get; set; }

        public string? LastError { get; set; }

        public async Task StopAsync()
        {
            await Cancellation.CancelAsync().ConfigureAwait(false);

            if (Task is not null)
            {
                try
                {
                    await Task.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Expected on stop.
                }
                catch (Exception)
                {
                    // The loop already reported this error through the profile's status.
                }
            }

            // Disposed only after the task finished, so the loop never sees a disposed token
            // source.
            Cancellation.Dispose();
        }
    }
}

/// <summary>
/// Printing input to output for one profile, one lane per printer set: every lane has its own
/// unbounded queue and its own worker, which prints that lane's batches one after another.
/// Batches for different lanes print side by side; concurrency stops at the printers' gates.
///
/// When a batch reports that the profile must stop, or a lane fails, every lane stops. Nobody
/// waits for the remaining queued batches: a batch that printed stays done, one that did not
/// stays unfinished, and the next run reads exactly that from the ledger.
/// </summary>
internal sealed class BatchLanes : IDisposable, IAsyncDisposable
{
    private readonly Func<TriggerBatch, CancellationToken, Task<bool>> _process;
    private readonly CancellationTokenSource _stop;
    private readonly CancellationToken _outer;

    private Exception? _failure;

    private readonly Dictionary<string, System.Threading.Channels.Channel<TriggerBatch>> _lanes =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly List<Task> _workers = [];

    public BatchLanes(
        Func<TriggerBatch, CancellationToken, Task<bool>> process,
        CancellationToken cancellationToken)
    {
        _process = process;
        _outer = cancellationToken;
        // Linked to the profile's token: a profile stop ends every lane, and a lane can stop its
        // siblings without stopping the profile.
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    }

    public CancellationToken Token => _stop.Token;

    public bool StoppedByBatch { get; private set; }

    public void Post(string lane, TriggerBatch batch)
    {
        // Only the profile's read loop calls Post, which keeps the plain Dictionary and
        // SingleWriter valid.
        if (!_lanes.TryGetValue(lane, out var channel))
        {
            channel = System.Threading.Channels.Channel.CreateUnbounded<TriggerBatch>(
                new System.Threading.Channels.UnboundedChannelOptions
                {
                    SingleReader = true,
                    SingleWriter = true
                });

            _lanes[lane] = channel;

            // Explicit Task.Run, not an `async Task Work()` started without awaiting it: a wrapper
            // task passes its completion through a thread-pool continuation, which — when the
            // process exits right after the lanes are disposed (StopAllAsync) — panics the
            // runtime. Queueing the real work directly removes the unobserved wrapper, so the
            // machine's own orderly shutdown waits for lane tasks instead.
            var reader = channel.Reader;
            _workers.Add(Task.Run(() => RunLaneAsync(reader)));
        }

        // Unbounded, so TryWrite succeeds unless the lane was completed; a batch posted after a
        // stop is dropped and stays unfinished in the ledger.
        channel.Writer.TryWrite(batch);
    }

    private async Task RunLaneAsync(System.Threading.Channels.ChannelReader<TriggerBatch> reader)
    {
        try
        {
            await foreach (var batch in reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                // The outer token, not _stop's: a StoppedByBatch cancel must not stop a batch
                // already handed to this lane, or finishing it becomes a race.
                if (!await _process(batch, _outer).ConfigureAwait(false))
                {
                    StoppedByBatch = true;
                    // Cancels the other lanes' reads; batches still queued are left unprinted.
                    await _stop.CancelAsync().ConfigureAwait(false);
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            // other requested stops end the lane quietly
        }
        catch (Exception exception)
        {
            // A lane whose worker died reads nothing more, and its batches would wait unprinted.
            // Stopping every lane and rethrowing once the source has drained turns that into a
            // reported fault instead of a silently idle profile.
            Interlocked.CompareExchange(ref _failure, exception, null);
            await _stop.CancelAsync().ConfigureAwait(false);
        }
    }

    public async Task CompleteAsync()
    {
        foreach (var channel in _lanes.Values)
        {
            // Completing the writers lets each lane drain its queue and end unless it was stopped
            // earlier.
            channel.Writer.TryComplete();
        }

        // Lane workers catch their own exceptions, so this await does not throw for a lane fault;
        // ThrowIfFailed reports it.
        await Task.WhenAll(_workers).ConfigureAwait(false);
    }

    public void ThrowIfFailed()
    {
        if (Volatile.Read(ref _failure) is { } failure)
        {
            // Rethrown with its original stack, so the loop can treat it as waitable or as a fault
            // by its type.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    public void Dispose() => _stop.Dispose();

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        await Task.WhenAll(_workers).ConfigureAwait(false);
        _stop.Dispose();
    }
}
