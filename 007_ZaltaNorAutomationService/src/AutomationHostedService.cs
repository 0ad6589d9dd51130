/*
 * Runs the automation engine inside the host. At start it recovers work left unfinished by an
 * earlier run, loads and starts every profile, starts watching the profiles folder and then writes
 * a heartbeat on a fixed interval until the host stops. Change events for profile files are
 * debounced per profile id through a shared dictionary of cancellation sources, and each change
 * leads to one stop-and-restart of that profile alone. When stopping, the watcher goes first and
 * pending reloads are cancelled, then every profile is stopped, and only then does the base class
 * cancel the heartbeat loop.
 */
using System.Collections.Concurrent;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Service.Diagnostics;
using ZaltaNor.Automation.Service.Heartbeat;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZaltaNor.Automation.Service;

/// <summary>
/// Owns the automation engine for the life of the host process.
///
/// Under the Service Control Manager this is the whole service: there is no
/// GUI to hold jobs for. So everything worth knowing — a trigger started, a
/// profile failed to load, an uncaught error — goes to the service log and,
/// past the early start-up, to the Application event log.
///
/// Started with the host, stopped with it.
/// </summary>
public sealed class AutomationHostedService : BackgroundService
{
    private readonly AutomationService _automation;
    private readonly ProfileStore _profileStore;
    private readonly HeartbeatWriter _heartbeat;
    private readonly IServiceEventLog _eventLog;
    private readonly ILogger<AutomationHostedService> _logger;
    private readonly AutomationHostOptions _options;
    private readonly TimeProvider _time;
    /// <summary>
    /// This is null until StartWatchingProfiles runs, and StopWatchingProfiles sets it back to
    /// null.
    /// </summary>
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// The key is the profile id, meaning the file name without its extension; the value is the
    /// cancellation source of that id's newest pending reload. Ordinal comparison keeps ids that
    /// differ only in case apart.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _pendingReloads = new(StringComparer.Ordinal);
    /// <summary>Debounce-and-reload tasks that have not finished yet; StopAsync waits for them.</summary>
    private readonly ConcurrentDictionary<Task, bool> _runningReloads = new();

    public AutomationHostedService(
        AutomationService automation,
        ProfileStore profileStore,
        HeartbeatWriter heartbeat,
        IServiceEventLog eventLog,
        ILogger<AutomationHostedService> logger,
        AutomationHostOptions options,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(automation);
        ArgumentNullException.ThrowIfNull(profileStore);
        ArgumentNullException.ThrowIfNull(heartbeat);
        ArgumentNullException.ThrowIfNull(eventLog);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(options);
        this._automation = automation;
        this._profileStore = profileStore;
        this._heartbeat = heartbeat;
        this._eventLog = eventLog;
        this._logger = logger;
        this._options = options;
        // The time provider is used only by the heartbeat timer, so a test can pass a fake
        // provider and step the ticks itself.
        this._time = timeProvider ?? TimeProvider.System;

        // The engine's own diagnostic channel becomes log lines, so a headless
        // run is not silent about a printer going away mid-stream.
        this._automation.Log += message => _logger.LogInformation("{Message}", message);
    }

    /// <summary>Started and stopped triggers visible to tests and in-process tooling.</summary>
    internal AutomationService Automation => _automation;


    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            _logger.LogInformation(CoreText.Get("Service_Starting"), _options.ProfilesDirectory);

            // Anything a crashed run left unfinished is recovered before a
            // trigger runs.
            int quarantined = await _automation.RecoverAsync(stoppingToken).ConfigureAwait(false);
            // The count is the number of items RecoverAsync quarantined; a warning is logged only
            // when it is above zero.
            if (quarantined > 0)
            {
                _logger.LogWarning(
                    CoreText.Get("Service_QuarantinedAfterPreviousRun"),
                    quarantined);
            }

            IReadOnlyList<AutomationProfile> profiles = await _profileStore.LoadAllAsync(
                (path, ex) => _logger.LogError(ex, CoreText.Get("Service_ProfileLoadFailed"), Path.GetFileName(path), ex.Message),
                stoppingToken).ConfigureAwait(false);

            // For example, five loaded profiles with three enabled are logged as 5 and 3.
            _logger.LogInformation(CoreText.Get("Service_ProfilesLoaded"), profiles.Count, profiles.Count(p => p.Enabled));
            _automation.StartAll(profiles);
            // The watcher starts only after StartAll returns, so a file event cannot trigger a
            // reload while the first start is still in progress.
            StartWatchingProfiles();

            // The Started entry is written only once recovery, loading and watching have all
            // succeeded; a failure before this point goes to the catch below.
            _eventLog.Started();

            // Heartbeat while the engine runs; once the service stops, the
            // file goes stale.
            await RunHeartbeatLoopAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Orderly shutdown; StopAsync records it.
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, CoreText.Get("Service_UnexpectedStop"));
            _eventLog.Fatal(CoreText.Get("Service_EventLogFatal"), ex);
            // The exception is rethrown so the host also sees the failure after it has been logged
            // and recorded in the event log.
            throw;
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation(CoreText.Get("Service_Stopping"));
        // Watching stops before the engine does, so no new file event can schedule a restart
        // during shutdown.
        StopWatchingProfiles();
        // Reloads already past their debounce finish before the profiles are stopped, so none
        // restarts a profile after StopAllAsync.
        await Task.WhenAll(_runningReloads.Keys).ConfigureAwait(false);

        // The heartbeat loop keeps running while the profiles stop, because the stopping token is
        // cancelled only by base.StopAsync below.
        await _automation.StopAllAsync().ConfigureAwait(false);
        _logger.LogInformation(CoreText.Get("Service_AllProfilesStopped"));

        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        // Stopped is recorded only after base.StopAsync has cancelled ExecuteAsync and waited for
        // it.
        _eventLog.Stopped();
        _logger.LogInformation(CoreText.Get("Service_Stopped"));
    }

    private async Task RunHeartbeatLoopAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(_options.HeartbeatInterval, _time);

        // An immediate first beat, so a monitor sees a live file the moment the
        // service is serving rather than only after one interval.
        await WriteHeartbeatAsync(stoppingToken).ConfigureAwait(false);

        // WaitForNextTickAsync throws OperationCanceledException when the token is cancelled, and
        // the filtered catch in ExecuteAsync treats that as an orderly end. Ticks missed during a
        // slow write are not queued up: at most one is waiting.
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            await WriteHeartbeatAsync(stoppingToken).ConfigureAwait(false);
        }
    }

    private async Task WriteHeartbeatAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _heartbeat.WriteAsync(_automation.Statuses(), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that a shutdown is not logged as a failed heartbeat
            // write.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure only logs a warning, so one failed write does not stop the loop or
            // the service.
            _logger.LogWarning(ex, CoreText.Get("Service_HeartbeatWriteFailed"), ex.Message);
        }
    }


    private void StartWatchingProfiles()
    {
        // FileSystemWatcher refuses a directory that does not exist, so the folder is created
        // first.
        Directory.CreateDirectory(_options.ProfilesDirectory);

        var watcher = new FileSystemWatcher(_options.ProfilesDirectory)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            IncludeSubdirectories = false,
        };

        watcher.Created += (_, e) => OnProfileFileEvent(e.FullPath);
        watcher.Changed += (_, e) => OnProfileFileEvent(e.FullPath);
        watcher.Deleted += (_, e) => OnProfileFileEvent(e.FullPath);
        // Both paths are handled: renaming a.json to b.json reloads b, which starts it, and a,
        // whose file is now gone, so it is stopped. Renaming a.json to a.bak passes only the old
        // path through the extension check.
        watcher.Renamed += (_, e) =>
        {
            OnProfileFileEvent(e.FullPath);
            OnProfileFileEvent(e.OldFullPath);
        };
        // A watcher error is only logged; the watcher is not recreated.
        watcher.Error += (_, e) => _logger.LogWarning(e.GetException(), CoreText.Get("Service_ProfileWatcherFailed"));

        // Events are enabled only after every handler is attached.
        watcher.EnableRaisingEvents = true;
        _watcher = watcher;
        _logger.LogInformation(CoreText.Get("Service_ProfileWatcherStarted"), _options.ProfilesDirectory);
    }

    private void StopWatchingProfiles()
    {
        // Calling this twice, or before watching started, does nothing.
        if (_watcher is null) return;
        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
        _watcher = null;
        // Each cancelled source makes its debounce task return without reloading.
        foreach (CancellationTokenSource cts in _pendingReloads.Values)
        {
            cts.Cancel();
        }
    }

    private void OnProfileFileEvent(string fullPath)
    {
        // The check ignores case, so "A.JSON" counts and "a.json.tmp" does not.
        if (!string.Equals(Path.GetExtension(fullPath), ".json", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // For example, the full path of nightly.json gives the id "nightly"; a file named only
        // ".json" gives an empty id and is ignored.
        string profileId = Path.GetFileNameWithoutExtension(fullPath);
        if (string.IsNullOrEmpty(profileId))
        {
            return;
        }

        ScheduleReload(profileId);
    }

    private void ScheduleReload(string profileId)
    {
        var cts = new CancellationTokenSource();
        // The first event for an id stores the new source. A later event cancels and disposes the
        // earlier source and puts its own in its place, so only the newest event for an id leads
        // to a reload.
        _pendingReloads.AddOrUpdate(
            profileId,
            cts,
            (_, previous) =>
            {
                previous.Cancel();
                previous.Dispose();
                return cts;
            });

        // The reload is not awaited, so a watcher event handler returns without waiting for the
        // debounce.
        Task reload = DebounceAndReloadAsync(profileId, cts);
        _runningReloads.TryAdd(reload, true);
        _ = reload.ContinueWith(t => _runningReloads.TryRemove(t, out _), TaskScheduler.Default);
    }

    private async Task DebounceAndReloadAsync(string profileId, CancellationTokenSource cts)
    {
        try
        {
            // Each new event for the same id restarts this wait. With a 500 ms debounce, three
            // saves 100 ms apart give one reload 500 ms after the last save.
            await Task.Delay(_options.ProfileReloadDebounce, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The key-and-value overload removes the entry only if it still holds this source, so a
        // newer source stored in the meantime stays in place.
        _pendingReloads.TryRemove(new KeyValuePair<string, CancellationTokenSource>(profileId, cts));
        cts.Dispose();
        try
        {
            await ReloadProfileAsync(profileId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, CoreText.Get("Service_ProfileReloadFailed"), profileId);
        }
    }

    private async Task ReloadProfileAsync(string profileId)
    {
        // A missing file means the profile was deleted or renamed away, so it is stopped and not
        // reloaded.
        if (!File.Exists(_profileStore.PathFor(profileId)))
        {
            await _automation.StopAsync(profileId).ConfigureAwait(false);
            _logger.LogInformation(CoreText.Get("Service_ProfileFileRemoved"), profileId);
            return;
        }

        AutomationProfile profile;
        try
        {
            // If the file fails to load, the error is logged and the running version of the
            // profile is left as it is, because the stop comes only after a successful load.
            profile = await _profileStore.LoadAsync(profileId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, CoreText.Get("Service_ProfileReloadFailed"), profileId);
            return;
        }

        // The old instance is always stopped, so an enabled profile restarts with its new settings
        // and a disabled one stays stopped.
        await _automation.StopAsync(profileId).ConfigureAwait(false);

        if (profile.Enabled)
        {
            _automation.Start(profile);
            _logger.LogInformation(CoreText.Get("Service_ProfileReloadedStarted"), profile.Name);
        }
        else
        {
            _logger.LogInformation(CoreText.Get("Service_ProfileReloadedDisabled"), profile.Name);
        }
    }
}
