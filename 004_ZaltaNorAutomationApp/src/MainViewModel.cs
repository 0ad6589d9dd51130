using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZaltaNor.Automation.App.Resources;
using ZaltaNor.Automation.App.Services;
using ZaltaNor.Automation.App.Wizard;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Windows;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Engine.Licensing;

namespace ZaltaNor.Automation.App;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly ProfileStore _store;
    private readonly WizardDraftStore _draftStore;
    private readonly AutomationService _service;
    private readonly IJobLedger _ledger;
    private readonly IPrintService _printService;
    private readonly System.Data.Common.DbProviderFactory _dbProviderFactory;
    private readonly LanguageService _languageService;
    private readonly Action<Action> _toUi;
    private readonly ReprintService? _reprint;
    private readonly ProfileRenderCheck? _renderCheck;
    private readonly ZaltaNor.Automation.Core.Running.ProfileLiveTest? _liveTest;
    private readonly HeartbeatReader? _heartbeat;
    private readonly ServiceLogReader? _serviceLog;
    private readonly ServiceControl _serviceControl = new();
    private LanguageOption? _selectedLanguageOption;

    public MainViewModel(ProfileStore store, WizardDraftStore draftStore, AutomationService service, IJobLedger ledger, IPrintService printService, System.Data.Common.DbProviderFactory dbProviderFactory, LanguageService languageService, Action<Action> marshalToUi, ReprintService? reprint = null, ProfileRenderCheck? renderCheck = null, HeartbeatReader? heartbeat = null, ServiceLogReader? serviceLog = null, ProfileLiveTest? liveTest = null)
    {
        _store = store;
        _draftStore = draftStore;
        _service = service;
        _ledger = ledger;
        _printService = printService;
        _dbProviderFactory = dbProviderFactory;
        _languageService = languageService;
        _toUi = marshalToUi;
        _reprint = reprint;
        _renderCheck = renderCheck;
        _heartbeat = heartbeat;
        _serviceLog = serviceLog;
        _liveTest = liveTest;

        _service.Log += message => _toUi(() =>
        {
            // Service events can arrive off the UI thread; the line is added through _toUi because
            // the collection is bound to the view.
            Append(new LogLine(_nextLogSeq++, DateTime.Now, message, String.Empty, LogOrigin.Window));
        });
        // The returned task is discarded; the tally refresh runs without being awaited.
        _service.StatusChanged += _ => _toUi(() => { RefreshTalliesAsync(); });

        LogView = CollectionViewSource.GetDefaultView(Log);
        LogView.Filter = item => item is LogLine line && RowSearch.Matches(LogSearch, line.Message);
        ApplyLogSort();

        HistoryView = CollectionViewSource.GetDefaultView(History);
        HistoryView.Filter = item => item is LedgerRow row && MatchesHistorySearch(row);
        HistoryView.SortDescriptions.Add(new SortDescription(nameof(LedgerRow.UpdatedUtc), System.ComponentModel.ListSortDirection.Descending));
    }

    public IReadOnlyList<LanguageOption> LanguageOptions { get; } =
        LanguageService.AvailableLanguages
            .Select(l => new LanguageOption(l.Code, l.Name))
            .ToArray();

    public LanguageOption SelectedLanguageOption
    {
        get
        {
            // Falls back to the first option when the current language code is not in the list;
            // this needs at least one available language.
            return _selectedLanguageOption ??= LanguageOptions.FirstOrDefault(l => l.Code == _languageService.CurrentLanguage)
                ?? LanguageOptions[0];
        }
        set
        {
            // Choosing the language already in use does nothing, so no reload is triggered by
            // re-selecting it.
            if (value is null || value.Code == _languageService.CurrentLanguage)
            {
                return;
            }
            _languageService.SetLanguage(value.Code);
            _selectedLanguageOption = value;
            OnPropertyChanged(nameof(SelectedLanguageOption));
            // Reloaded so that texts built from resource strings, such as state names and notices,
            // pick up the new language.
            _ = ReloadAsync();
        }
    }

    public ObservableCollection<ProfileRow> Profiles { get; } = new();
    public ObservableCollection<LogLine> Log { get; } = new();
    public ObservableCollection<LedgerRow> History { get; } = new();

    [ObservableProperty]
    private bool _logNewestFirst = true;

    public ObservableCollection<HistoryStepView> HistorySteps { get; } = new();
    public ObservableCollection<DraftRow> Drafts { get; } = new();

    public ICollectionView HistoryView { get; }

    public ICollectionView LogView { get; }

    private const int MaxLogLines = 1000;

    /// <summary>
    /// The log is capped at 1000 lines; the oldest entries by insertion order are removed first,
    /// whatever the view's sort.
    /// </summary>
    private void Append(LogLine line)
    {
        Log.Add(line);
        while (Log.Count > MaxLogLines)
        {
            Log.RemoveAt(0);
        }
    }

    private void AppendServiceLog()
    {
        if (_serviceLog == null)
        {
            return;
        }

        // Each entry read takes the next sequence number, so service and window lines share one
        // ordering for ties.
        foreach (ZaltaNor.Automation.App.Services.ServiceLogEntry entry in _serviceLog.ReadNew())
        {
            Append(new LogLine(_nextLogSeq++, entry.At, entry.Message, entry.Level, LogOrigin.Service));
        }
    }

    private void ApplyLogSort()
    {
        System.ComponentModel.ListSortDirection direction = LogNewestFirst
            ? System.ComponentModel.ListSortDirection.Descending
            : System.ComponentModel.ListSortDirection.Ascending;
        // DeferRefresh makes the view re-sort once after both sort keys are in place, not after
        // each change.
        using (LogView.DeferRefresh())
        {
            LogView.SortDescriptions.Clear();
            // Seq breaks ties between lines with the same timestamp, keeping their arrival order
            // within the chosen direction.
            LogView.SortDescriptions.Add(new SortDescription(nameof(LogLine.At), direction));
            LogView.SortDescriptions.Add(new SortDescription(nameof(LogLine.Seq), direction));
        }
    }

    [ObservableProperty]
    private string? _historySearch;

    [ObservableProperty]
    private string? _logSearch;

    private long _nextLogSeq;

    private bool MatchesHistorySearch(LedgerRow row) =>
        RowSearch.Matches(
            HistorySearch,
            row.ProfileId,
            Profiles.FirstOrDefault(p => p.Profile.Id == row.ProfileId)?.Name,
            row.BatchId,
            row.RowKey,
            Strings.Get("Enum_RowState_" + row.State.ToString()),
            row.PrinterName,
            row.ErrorCode,
            row.ErrorMessage,
            row.ReprintBy,
            row.ReprintComment,
            row.UpdatedUtc.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture));

    [ObservableProperty]
    private LedgerRow? _selectedHistoryRow;

    [ObservableProperty]
    private string? _historyInput;

    [ObservableProperty]
    private string? _historyAttempts;

    [ObservableProperty]
    private string? _reprintComment;

    [ObservableProperty]
    private string? _reprintMessage;

    public bool CanReprintSelected => _reprint is not null && SelectedHistoryRow is { } row && _reprint.CanReprint(row);

    partial void OnHistorySearchChanged(string? value) => HistoryView.Refresh();

    partial void OnLogSearchChanged(string? value) => LogView.Refresh();

    partial void OnLogNewestFirstChanged(bool value) => ApplyLogSort();

    partial void OnSelectedHistoryRowChanged(LedgerRow? value)
    {
        ReprintMessage = null;
        // CanReprintSelected depends on the selection but is not generated, so its change is
        // raised by hand.
        OnPropertyChanged(nameof(CanReprintSelected));
        _ = LoadHistoryDetailAsync(value);
    }

    [RelayCommand]
    private async Task ReprintAsync()
    {
        if (SelectedHistoryRow is not { } row)
        {
            return;
        }
        if (_reprint is null)
        {
            ReprintMessage = Strings.Get("History_ReprintUnavailable");
            return;
        }
        AutomationProfile? profile = Profiles.FirstOrDefault(p => p.Profile.Id == row.ProfileId)?.Profile;
        // A row whose profile is no longer in the list is treated as requiring a comment, because
        // the null-coalescing falls back to true.
        if ((profile?.RequireReprintComment ?? true) && String.IsNullOrWhiteSpace(ReprintComment))
        {
            ReprintMessage = Strings.Get("History_ReprintCommentRequired");
            return;
        }
        // The comment check runs before WhyNot, so a missing comment is reported even when the row
        // could not be reprinted anyway.
        string? refused = _reprint.WhyNot(row);
        if (refused is not null)
        {
            ReprintMessage = refused;
            return;
        }
        try
        {
            string reference = await _reprint.ReprintAsync(row, Environment.UserName, ReprintComment).ConfigureAwait(true);
            ReprintMessage = String.Format(Strings.Get("History_ReprintDoneFormat"), reference);
            // The comment is cleared only after a successful reprint; a refusal or failure keeps
            // it for another attempt.
            ReprintComment = null;   // this comment is spent; never carry it to the next batch
            await RefreshHistoryAsync().ConfigureAwait(true);
        }
        catch (ReprintNotPossibleException ex)
        {
            ReprintMessage = ex.Message;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ReprintMessage = String.Format(Strings.Get("History_ReprintFailedFormat"), ex.Message);
        }
    }

    [ObservableProperty]
    private string _profileFolder = String.Empty;

    [ObservableProperty]
    private string _pdfArchiveFolder = String.Empty;

    /// <summary>
    /// A transient notice (e.g. a file that would not load). It fades away on its own so it
    /// never lingers after the user has moved on.
    /// </summary>
    [ObservableProperty]
    private string? _notice;

    private const int NoticeSeconds = 6;

    private int _noticeStamp;

    partial void OnNoticeChanged(string? value)
    {
        // The stamp is bumped even when the notice is cleared, so a dismissal already waiting from
        // an earlier notice finds a newer stamp and leaves the current value alone.
        int stamp = ++_noticeStamp;
        if (String.IsNullOrEmpty(value))
        {
            return;
        }
        _ = DismissLaterAsync(stamp);
    }

    private async Task DismissLaterAsync(int stamp)
    {
        // ConfigureAwait(true) brings the continuation back to the captured context, so Notice is
        // set on the same thread that set it originally.
        await Task.Delay(TimeSpan.FromSeconds(NoticeSeconds)).ConfigureAwait(true);
        // Only the latest notice may clear itself; a notice replaced within the six seconds keeps
        // its own full span instead of vanishing with the old timer.
        if (_noticeStamp == stamp)
        {
            Notice = null;
        }
    }

    [RelayCommand]
    public void DismissNotice() => Notice = null;

    [ObservableProperty]
    private ProfileRow? _selectedProfile;

    [ObservableProperty]
    private string _serviceStateText = ZaltaNor.Automation.App.Resources.Strings.ServiceState_Checking;

    [ObservableProperty]
    private string? _serviceAccount;

    [ObservableProperty]
    private bool _serviceInstalled;

    [ObservableProperty]
    private bool _serviceRunning;

    [ObservableProperty]
    private bool _serviceActionRunning;

    [RelayCommand]
    public async Task ReloadAsync()
    {
        ProfileFolder = _store.Directory;
        List<string> problems = new();
        // Files that fail to load are collected rather than thrown, so the other profiles still
        // appear; each problem is reported as file name and message.
        IReadOnlyList<AutomationProfile> profiles = await _store.LoadAllAsync((path, ex) => problems.Add(Path.GetFileName(path) + ": " + ex.Message)).ConfigureAwait(true);
        // The selected id is kept because Clear drops the selection; the profile is looked up
        // again by id in the rebuilt list.
        string? selectedId = SelectedProfile?.Profile.Id;
        Profiles.Clear();
        foreach (AutomationProfile profile in profiles)
        {
            Profiles.Add(new ProfileRow { Profile = profile, Enabled = profile.Enabled });
        }
        if (selectedId is not null)
        {
            // If the selected profile is gone after reload, the selection becomes null.
            SelectedProfile = Profiles.FirstOrDefault(p => p.Profile.Id == selectedId);
        }
        if (problems.Count > 0)
        {
            Notice = String.Format(Strings.Notice_LoadFailed, String.Join("; ", problems));
        }
        else if (profiles.Count == 0)
        {
            Notice = Strings.Notice_NoProfiles;
        }
        IReadOnlyList<AutomationProfile> draftProfiles = await _draftStore.LoadAllAsync().ConfigureAwait(true);
        Drafts.Clear();
        foreach (AutomationProfile draftProfile in draftProfiles)
        {
            Drafts.Add(new DraftRow { Profile = draftProfile });
        }
        RefreshServiceState();
        await RefreshHistoryAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task NewProfileAsync()
    {
        await OpenWizardAsync(null);
    }

    [RelayCommand]
    private async Task EditProfileAsync(ProfileRow? row)
    {
        if (row is not null)
        {
            await OpenWizardAsync(row.Profile);
        }
    }

    [RelayCommand]
    private async Task ContinueDraftAsync(DraftRow? row)
    {
        if (row is not null)
        {
            await OpenWizardAsync(row.Profile, isDraft: true);
        }
    }

    [RelayCommand]
    private async Task DeleteDraftAsync(DraftRow? row)
    {
        if (row is null)
        {
            return;
        }
        _draftStore.Delete(row.Profile.Id);
        await ReloadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ExportProfileAsync(ProfileRow? row)
    {
        row ??= SelectedProfile;
        if (row is null)
        {
            Notice = Strings.Notice_SelectProfileToExport;
            return;
        }
        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Title = Strings.Export_DialogTitle,
            Filter = Strings.ProfileFile_Filter,
            FileName = ProfileTransfer.SuggestedFileName(row.Profile),
            DefaultExt = ".json",
            AddExtension = true,
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            await ProfileTransfer.ExportAsync(row.Profile, dialog.FileName).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Notice = String.Format(Strings.Notice_ExportFailed, ex.Message);
            return;
        }
        string exported = String.Format(Strings.Notice_ProfileExported, row.Profile.Name, dialog.FileName);
        // Only SQL Server triggers add the warning; other trigger kinds get the plain exported
        // notice.
        if (row.Profile.Trigger.Kind == TriggerKind.Database)
        {
            // Say so: the export carries a working credential, and people move these files.
            exported += " " + Strings.Notice_ExportContainsConnectionString;
        }
        Notice = exported;
    }

    private async Task OpenWizardAsync(AutomationProfile? existing, bool isDraft = false)
    {
        ProfileWizardViewModel viewModel = new(_store, _draftStore, _printService, _dbProviderFactory, existing, isDraft, _renderCheck, _liveTest);
        bool saved = false;
        // The flag is set by an event handler because the dialog's own result is not used to tell
        // save from cancel.
        viewModel.Saved += () => saved = true;
        ProfileWizardWindow window = new()
        {
            DataContext = viewModel,
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        viewModel.Saved += window.CloseFromViewModel;
        viewModel.Cancelled += window.CloseFromViewModel;
        window.ShowDialog();
        // The list is reloaded even after a cancel, because the wizard may have written a draft.
        await ReloadAsync().ConfigureAwait(true);
        if (saved)
        {
            Notice = String.Format(ZaltaNor.Automation.App.Resources.Strings.Notice_ProfileSaved, viewModel.Name);
        }
    }

    /// <summary>
    /// A refresh that fails because another process holds the journal open is an expected,
    /// recoverable race: skip this pass and let the next one succeed. Anything else propagates.
    /// </summary>
    private static bool IsJournalBusy(Exception ex) =>
        ex is System.Data.Common.DbException or IOException or InvalidOperationException or TimeoutException;

    [RelayCommand]
    public async Task RefreshHistoryAsync()
    {
        IReadOnlyList<LedgerRow> rows;
        try
        {
            // Up to 200 recent rows are requested; the view then filters and sorts them by
            // UpdatedUtc, newest first.
            rows = await _ledger.RecentAsync(null, 200).ConfigureAwait(true);
        }
        catch (Exception ex) when (IsJournalBusy(ex))
        {
            // A busy journal keeps the previous history list and skips the live refresh for this
            // pass.
            return;
        }
        // History is replaced only after a successful read, so the list is never left half-empty
        // by a failed query.
        History.Clear();
        foreach (LedgerRow row in rows)
        {
            History.Add(row);
        }

        // This await has no ConfigureAwait(true); the default also resumes on the captured
        // context.
        await RefreshLiveAsync();
    }

    public async Task LoadHistoryDetailAsync(LedgerRow? row)
    {
        // Details are cleared before the await, so a failed or discarded read leaves an empty
        // panel rather than the previous row's steps.
        HistorySteps.Clear();
        HistoryInput = null;
        HistoryAttempts = null;
        if (row is null)
        {
            return;
        }
        IReadOnlyList<LedgerStep> steps;
        try
        {
            steps = await _ledger.GetStepsAsync(row.ProfileId, row.BatchId, row.RowKey).ConfigureAwait(true);
        }
        catch (Exception ex) when (IsJournalBusy(ex))
        {
            return;
        }
        // A slow read can finish after the selection has already moved on; don't paint the old
        // row's steps over the new one.
        if (!ReferenceEquals(row, SelectedHistoryRow))
        {
            return;
        }
        foreach (LedgerStep step in steps)
        {
            HistorySteps.Add(new HistoryStepView(step.AtUtc.LocalDateTime, Strings.Get("Enum_JobStage_" + step.Stage.ToString()), step.Detail));
        }
        HistoryInput = HistoryDetail.FormatInput(row.InputJson) ?? Strings.History_InputPruned;
        HistoryAttempts = String.Format(Strings.History_AttemptsFormat, row.Attempts);
    }

    [RelayCommand]
    public Task EnableAllAsync() => SetAllEnabledAsync(true);

    [RelayCommand]
    public Task DisableAllAsync() => SetAllEnabledAsync(false);

    private async Task SetAllEnabledAsync(bool enabled)
    {
        int changed = 0;
        // ToArray takes a snapshot because WriteEnabledAsync changes Enabled, which the Where
        // filter reads while enumerating.
        foreach (ProfileRow row in Profiles.Where(r => r.Enabled != enabled).ToArray())
        {
            // Profiles are written one at a time; a failure on one leaves the rest to be tried,
            // and only successful writes count toward the notice.
            if (await WriteEnabledAsync(row, enabled).ConfigureAwait(true))
            {
                changed++;
            }
        }
        if (changed > 0)
        {
            Notice = String.Format(Strings.Get(enabled ? "Notice_ProfilesEnabled" : "Notice_ProfilesDisabled"), changed);
        }
    }

    [RelayCommand]
    public async Task ToggleProfileAsync(ProfileRow? row)
    {
        if (row is null)
        {
            return;
        }
        bool enabled = !row.Enabled;
        if (await WriteEnabledAsync(row, enabled).ConfigureAwait(true))
        {
            Notice = String.Format(Strings.Get(enabled ? "Notice_ProfileEnabled" : "Notice_ProfileDisabled"), row.Profile.Name);
        }
    }

    /// <summary>
    /// Writes the enabled flag to the profile file. On failure the flag is restored in memory
    /// too, so the list never shows a state the file does not hold.
    /// </summary>
    private async Task<bool> WriteEnabledAsync(ProfileRow row, bool enabled)
    {
        AutomationProfile profile = row.Profile;
        // The flag is set on the shared profile object before saving, because SaveAsync writes the
        // object it is given; the catch below puts it back if the write fails.
        profile.Enabled = enabled;
        try
        {
            await _store.SaveAsync(profile).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            profile.Enabled = !enabled;
            Notice = String.Format(Strings.Get("Notice_ProfileToggleFailed"), profile.Name, ex.Message);
            return false;
        }
        // The row's own flag changes only after the file is written, so a failed save never shows
        // as a toggle in the list.
        row.Enabled = enabled;

        // The heartbeat still carries the row as it was until its next write; clearing the
        // live state now keeps the list from showing a stale one.
        if (!enabled)
        {
            row.Live = null;
            row.StartedUtc = null;
        }
        return true;
    }

    [RelayCommand]
    public Task InstallServiceAsync() => ElevateAsync("--install-service", Strings.Notice_ServiceInstalled);

    [RelayCommand]
    public Task UninstallServiceAsync() => ElevateAsync("--uninstall-service", Strings.Notice_ServiceUninstalled);

    [RelayCommand]
    public Task StartServiceAsync() => ElevateAsync("--start-service", Strings.Notice_ServiceStarted);

    [RelayCommand]
    public Task StopServiceAsync() => ElevateAsync("--stop-service", Strings.Notice_ServiceStopped);

    /// <summary>The button installs when the service is missing and removes it otherwise.</summary>
    [RelayCommand]
    public async Task ToggleServiceInstallationAsync()
    {
        if (!ServiceInstalled)
        {
            await InstallServiceAsync().ConfigureAwait(true);
            return;
        }
        // Removing needs a confirmation; installing does not.
        if (!Confirm(Strings.Confirm_UninstallService))
        {
            return;
        }
        await UninstallServiceAsync().ConfigureAwait(true);
    }

    /// <summary>The service button toggles: a running service is stopped, a stopped one
    /// started.</summary>
    [RelayCommand]
    public Task ToggleServiceRunningAsync() => ServiceRunning ? StopServiceAsync() : StartServiceAsync();

    /// <summary>
    /// Sets the account the service logs on as. A running service is stopped for the change
    /// and started again afterwards.
    /// </summary>
    [RelayCommand]
    public async Task SetServiceAccountAsync()
    {
        ServiceAccountWindow dialog = new(ServiceIdentity.Current(ServiceControl.ServiceName))
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        if (dialog.ShowDialog() != true || dialog.Account is not { } account)
        {
            return;
        }
        // The running state is captured before the stop so the service is restarted only if it was
        // running when the dialog closed.
        bool wasRunning = ServiceRunning;
        if (wasRunning)
        {
            await StopServiceAsync().ConfigureAwait(true);
            RefreshServiceState();
        }
        string? credentialPath = null;
        ServiceActionRunning = true;
        try
        {
            // Write sits inside the try so that the finally removes the handoff file whether the
            // elevated call succeeds, is cancelled or throws.
            credentialPath = ServiceCredentialHandoff.Write(account, dialog.Password);
            ElevationResult result = await _serviceControl.RunElevatedAsync("--set-service-account", credentialPath).ConfigureAwait(true);
            Notice = result.Outcome switch
            {
                ElevationOutcome.Succeeded => string.Format(Strings.Get("Notice_ServiceAccountSet"), ServiceIdentity.Normalize(account)),
                ElevationOutcome.Cancelled => Strings.Notice_ElevationDenied,
                _ => DescribeFailure(result),
            };
        }
        finally
        {
            // credentialPath stays null if Write threw, so Delete must accept null.
            ServiceCredentialHandoff.Delete(credentialPath);
            ServiceActionRunning = false;
        }
        // The service state is read again before the restart, so the start below works from the
        // state after the account change.
        RefreshServiceState();
        if (wasRunning)
        {
            await StartServiceAsync().ConfigureAwait(true);
        }
    }

    /// <summary>The trial badge for the current engine licence.</summary>
    public string TrialBadge => AutomationLicense.TrialBadge(EngineLicense.Current.Status);

    private static bool Confirm(string question)
    {
        string title = Strings.Get("App_Title");
        System.Windows.Window? owner = System.Windows.Application.Current?.MainWindow;
        System.Windows.MessageBoxResult answer = owner is null
            ? System.Windows.MessageBox.Show(question, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
            : System.Windows.MessageBox.Show(owner, question, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        return answer == System.Windows.MessageBoxResult.Yes;
    }

    /// <summary>
    /// Hands a service-control verb to an elevated process and reports what happened. A missing
    /// service host is reported as such rather than as a generic failure.
    /// </summary>
    private async Task ElevateAsync(string verb, string success)
    {
        // A missing host is caught before elevation so the user is told the path instead of seeing
        // a generic elevation failure.
        if (verb == "--install-service" && !ServiceControl.ServiceExecutableExists)
        {
            Notice = String.Format(Strings.Notice_ServiceHostMissing, ServiceControl.ServiceExecutablePath);
            RefreshServiceState();
            return;
        }

        // ServiceActionRunning is cleared in the finally so the service buttons are not left
        // disabled if the elevated call throws.
        ServiceActionRunning = true;
        try
        {
            ElevationResult result = await _serviceControl.RunElevatedAsync(verb).ConfigureAwait(true);
            Notice = result.Outcome switch
            {
                ElevationOutcome.Succeeded => success,
                ElevationOutcome.Cancelled => Strings.Notice_ElevationDenied,
                _ => DescribeFailure(result),
            };
        }
        finally
        {
            ServiceActionRunning = false;
        }
        // State is read back from the service rather than inferred from the outcome, because a
        // cancelled or failed action leaves it unchanged.
        RefreshServiceState();
        await RefreshLiveAsync().ConfigureAwait(true);
    }

    private static string DescribeFailure(ElevationResult result) => result.FailureKind switch
    {
        "missing-host" => String.Format(Strings.Notice_ServiceHostMissing, result.Detail),
        "exit-code" => String.Format(Strings.Notice_ElevationFailed, String.Format(Strings.Notice_ElevatedExitCode, result.ExitCode?.ToString() ?? "?")),
        "account-failed" => String.Format(Strings.Get("Notice_ServiceAccountFailed"), result.Detail ?? "?"),
        "no-credentials" => Strings.Get("Notice_ServiceAccountNoCredentials"),
        _ => String.Format(Strings.Notice_ElevationFailed, result.Detail ?? result.FailureKind),
    };

    public void RefreshServiceState()
    {
        ServiceState queried = _serviceControl.State();
        // Any state other than NotInstalled, including unknown ones, counts as installed.
        ServiceInstalled = queried != ServiceState.NotInstalled;
        ServiceRunning = queried == ServiceState.Running;
        ServiceStateText = queried switch
        {
            ServiceState.NotInstalled => Strings.ServiceState_NotInstalled,
            ServiceState.Stopped => Strings.ServiceState_Stopped,
            ServiceState.Running => Strings.ServiceState_Running,
            _ => Strings.ServiceState_Other,
        };
        // The account is read on a worker thread and not awaited, so the state text updates at
        // once and the account follows.
        _ = FillServiceAccountAsync();
    }

    private async Task FillServiceAccountAsync()
    {
        try
        {
            ServiceAccount = await Task.Run(_serviceControl.Account).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            // An account that cannot be read is shown as empty instead of failing the refresh.
            ServiceAccount = null;
        }
    }

    /// <summary>
    /// Starting and Waiting count as active along with Running.
    /// </summary>
    private static bool IsActive(ProfileState state) => state is ProfileState.Running or ProfileState.Waiting or ProfileState.Starting;

    public async Task RefreshLiveAsync()
    {
        // Order matters: service states set StartedUtc and CountsFromService, which
        // RefreshTalliesAsync then reads to choose the window and the rows it fills.
        await ApplyServiceStatesAsync().ConfigureAwait(true);
        await RefreshTalliesAsync().ConfigureAwait(true);
        AppendServiceLog();
    }

    private async Task ApplyServiceStatesAsync()
    {
        foreach (ProfileRow row in Profiles)
        {
            row.ServiceInstalled = ServiceInstalled;
            row.ServiceRunning = ServiceRunning;
            // Each pass copies the profile's desired flag back into the row, so a flag changed by
            // WriteEnabledAsync shows here before the service acts on it.
            row.Enabled = row.Profile.Enabled;   // the desired state, which the service may not have seen yet
        }
        // Without a heartbeat reader or a running service there is no live data, so every row is
        // reset and the tallies fall back to the ledger.
        if (_heartbeat is null || !ServiceRunning)
        {
            foreach (ProfileRow row in Profiles)
            {
                row.Live = null;
                row.CountsFromService = false;
                row.StartedUtc = null;
                row.Events = 0;
            }
            return;
        }
        var serviceStates = await _heartbeat.ReadAsync().ConfigureAwait(true);
        foreach (ProfileRow row in Profiles)
        {
            if (!serviceStates.TryGetValue(row.Profile.Id, out ServiceProfileState state))
            {
                row.Live = null;
                row.CountsFromService = false;
                row.StartedUtc = null;
                row.Events = 0;
                continue;
            }
            // A state name this enum does not know is shown as Stopped rather than failing the
            // refresh.
            ProfileState parsed = Enum.TryParse(state.State, out ProfileState p) ? p : ProfileState.Stopped;
            row.Live = parsed;
            row.LastError = state.LastError;
            row.StartedUtc = state.StartedUtc;
            row.Events = state.Events;
            // The service's own counts are shown for an active profile without a recorded start;
            // otherwise the tally is derived from the ledger below.
            row.CountsFromService = state.StartedUtc is null && IsActive(parsed);
            if (row.CountsFromService)
            {
                row.Printed = state.Printed;
                row.Failed = state.Failed;
            }
        }
    }

    public async Task RefreshTalliesAsync()
    {
        // Tell the ledger when the current run began, per profile, so the tally is *this run*
        // and not everything the journal has ever recorded.
        var since = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        // A profile with no recorded start is left out of the map; how the ledger counts such a
        // profile is up to TallySinceAsync.
        foreach (ProfileRow row in Profiles)
        {
            if (row.StartedUtc is { } started)
            {
                since[row.Profile.Id] = started;
            }
        }
        IReadOnlyDictionary<string, ProfileTally> tallies;
        try
        {
            tallies = await _ledger.TallySinceAsync(since).ConfigureAwait(true);
        }
        catch (Exception ex) when (IsJournalBusy(ex))
        {
            // Another process holds the journal — skip this refresh and let the next one
            // succeed, rather than tearing the background timer down.
            return;
        }
        foreach (ProfileRow row in Profiles)
        {
            if (row.CountsFromService)
            {
                continue;
            }
            // A profile with nothing in the ledger gets an empty tally, so its counts drop to the
            // empty values instead of keeping the last ones shown.
            ProfileTally tally = tallies.TryGetValue(row.Profile.Id, out ProfileTally found) ? found : ProfileTally.Empty(row.Profile.Id);
            row.Printed = tally.Printed;
            row.Failed = tally.Failed;
        }
    }

    public sealed record LanguageOption(string Code, string DisplayName);
}
