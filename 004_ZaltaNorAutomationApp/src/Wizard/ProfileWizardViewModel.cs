using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Printing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZaltaNor.Automation.App.Resources;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Core.Triggers;
using ZaltaNor.Automation.Windows;
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Documents;

namespace ZaltaNor.Automation.App.Wizard;

/// <summary>
/// The thin profile for one machine. Seven steps: choose how each batch arrives, sample
/// the fields that arrive, map placeholders and print sources, choose the printing and error handling,
/// optionally send the data as a test before saving. The wizard edits one <see cref="AutomationProfile"/>.
/// </summary>
public sealed partial class ProfileWizardViewModel : ObservableObject
{
    private readonly ProfileStore _store;
    private readonly WizardDraftStore _draftStore;
    private readonly IPrintService _printService;
    private readonly DbProviderFactory _dbProviderFactory;
    private readonly ProfileRenderCheck? _renderCheck;
    private readonly bool _isNewProfile;

    private static readonly TimeSpan DefaultLiveTestWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long the live test waits for each job to finish. The wizard uses the short default; the profile
    /// runner's "Test profile now" overrides it for a slow printer.
    /// </summary>
    internal TimeSpan LiveTestWait { get; set; } = DefaultLiveTestWait;

    /// <summary>
    /// Asks the operator to confirm a live test (spends a label). The wizard's default shows a yes/no box;
    /// the profile runner passes its request confirmation - one message carrying the real warning - which the
    /// operator grants once for all the rows.
    /// </summary>
    internal Func<string, bool> ConfirmLiveTest { get; set; } = DefaultConfirmLiveTest;

    private static bool DefaultConfirmLiveTest(string question)
    {
        var title = Strings.Get("App_Title");

        var result = global::System.Windows.Application.Current?.MainWindow is { } window
            ? MessageBox.Show(window, question, title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            : MessageBox.Show(question, title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

        return result == MessageBoxResult.Yes;
    }

    public ProfileWizardViewModel(ProfileStore store, WizardDraftStore draftStore,
        IPrintService printService, DbProviderFactory dbProviderFactory, AutomationProfile? existing,
        bool isDraft = false, ProfileRenderCheck? renderCheck = null,
        ProfileLiveTest? liveTest = null)
    {
        _store = store;
        _draftStore = draftStore;
        _printService = printService;
        _dbProviderFactory = dbProviderFactory;
        _renderCheck = renderCheck;
        _liveTest = liveTest;
        _isNewProfile = existing is null;
        // A draft loaded for editing has a profile object but no saved file, so it counts as new
        // for IsExistingProfile and for reaching steps.
        IsExistingProfile = existing is not null && !isDraft; // an unfinished new one has no stored file yet

        TemplateBinding = new BindingEditorViewModel(Strings.BindingSlot_Template, DetectedColumns, TemplateFiles) { HostsTemplateFolder = true };
        PrinterBinding = new BindingEditorViewModel(Strings.BindingSlot_Printer, DetectedColumns, InstalledPrinters);
        CopiesBinding = new BindingEditorViewModel(Strings.BindingSlot_Copies, DetectedColumns) { Mode = BindingSourceMode.Const, ConstValue = "1" };
        CounterFromBinding = new BindingEditorViewModel(Strings.BindingSlot_CounterFrom, DetectedColumns, isOptional: true) { IsEnabled = false };
        CounterToBinding = new BindingEditorViewModel(Strings.BindingSlot_CounterTo, DetectedColumns, isOptional: true) { IsEnabled = false };

        // Each binding editor refreshes the step's validation when it changes.
        foreach (var editor in MappingEditors)
            editor.Changed += RefreshValidation;

        DataColumnRows.CollectionChanged += (_, _) => RefreshValidation();
        Aliases.CollectionChanged += (_, _) => RefreshValidation();

        // A new profile gets a fresh id in the 32-hex-digit "n" format; an edited one keeps its
        // id, so saving overwrites its own file.
        Id = existing?.Id ?? Guid.NewGuid().ToString("n");
        // A new profile takes the version a default AutomationProfile carries.
        Version = existing?.Version ?? new AutomationProfile().Version;

        if (existing is not null)
            LoadFrom(existing);

        // A stored profile opens with every step reachable; a new profile or a draft has to be
        // walked through from step 0.
        InitializeSteps(allStepsReachable: existing is not null && !isDraft);

        // Started without awaiting; both methods catch their expected failures and report them
        // through message properties.
        _ = LoadInstalledPrintersAsync();
        _ = RefreshTemplateFilesAsync();
    }

    /// <summary>
    /// The folder for an OpenFileDialog/OpenFolderDialog to start in, only when it still exists - a network
    /// share that is offline would otherwise make the dialog itself hang.
    /// </summary>
    private static async Task<string?> StartingFolderAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            // Directory.Exists runs on the pool and is abandoned after 2 seconds; the probe keeps
            // running in the background, but the dialog opens without a starting folder.
            var exists = await Task.Run(() => Directory.Exists(path))
                .WaitAsync(TimeSpan.FromSeconds(2))
                .ConfigureAwait(true);
            return exists ? path : null;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private IEnumerable<BindingEditorViewModel> MappingEditors
    {
        get
        {
            yield return TemplateBinding;
            yield return PrinterBinding;
            yield return CopiesBinding;
            yield return CounterFromBinding;
            yield return CounterToBinding;
        }
    }

    /// <summary>The profile's id; carried unchanged when the wizard edits an existing profile.</summary>
    public string Id { get; }

    /// <summary>The format version to store; bumped only together with a profile migration.</summary>
    public int Version { get; }

    /// <summary>
    /// The title for the wizard's window: the profile's own name ("ZaltaNor Automation - 06"), filled live
    /// as the name is typed so a new profile and an edited one both say which one they are.
    /// </summary>
    public string WindowTitle => string.Format(Strings.Wizard_TitleFormat, Name);

    public event Action? Saved;
    public event Action? Cancelled;

    /// <summary>The seven wizard steps, in order; the last is Finish.</summary>
    public IReadOnlyList<string> StepTitles { get; } =
    [
        Strings.WizardStep_1,
        Strings.WizardStep_2,
        Strings.WizardStep_3,
        Strings.WizardStep_4,
        Strings.WizardStep_5,
        Strings.WizardStep_6,
        Strings.WizardStep_7
    ];

    [ObservableProperty] private int _currentStepIndex;

    public bool IsFirstStep => CurrentStepIndex == 0;
    public bool IsLastStep => CurrentStepIndex == StepTitles.Count - 1;
    public string CurrentStepTitle => StepTitles[CurrentStepIndex];

    /// <summary>The coach text for the current step.</summary>
    public string CurrentStepHelp => Strings.Get("Help_Step" + (CurrentStepIndex + 1));

    /// <summary>
    /// A step's validation message, or null when the step is complete. Advancing is only allowed when null;
    /// <see cref="FinishAsync"/> builds the whole profile through <see cref="BuildProfile"/> regardless.
    /// </summary>
    public string? CurrentStepError => ValidateStep(CurrentStepIndex);

    public bool CanGoNext => CurrentStepError is null;

    /// <summary>
    /// The live status readout has no refresh button (the running panel has none either): Next runs the check.
    /// When the only missing thing is that there has been no successful test yet, the button is Next and it
    /// performs the test itself. Fields not yet filled in keep Next disabled - testing then would only report
    /// those same errors.
    /// </summary>
    public bool CanTryNext => CanGoNext || DetectionNeedsOnlyTheConnectionTest();

    [ObservableProperty] private string? _finishError;

    /// <summary>Whether the current step's coach text is shown.</summary>
    [ObservableProperty] private bool _showHelp = true;

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private bool _enabled = true;
    [ObservableProperty] private string _dataCulture = "cs-CZ";

    /// <summary>Whether this wizard edits a profile that is already stored.</summary>
    public bool IsExistingProfile { get; }

    [RelayCommand]
    private void Back()
    {
        if (CurrentStepIndex > 0)
            CurrentStepIndex--;
    }

    [RelayCommand]
    private async Task NextAsync()
    {
        // Ignores Next while a connection test is running, so a second test is not started over
        // the first.
        if (ConnectionTestRunning)
            return;

        // When only the test is missing, Next runs it; if it fails, CanGoNext stays false and the
        // step does not change.
        if (DetectionNeedsOnlyTheConnectionTest())
            await TestConnectionAsync().ConfigureAwait(true);

        // Never moves past the last step; Finish is a separate command.
        if (CanGoNext && CurrentStepIndex < StepTitles.Count - 1)
            CurrentStepIndex++;
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();

    [RelayCommand]
    private async Task SaveDraftAsync()
    {
        try
        {
            // The draft is built from whatever has been entered, with no step validation, so an
            // unfinished profile can be put aside.
            await _draftStore.SaveAsync(BuildProfile()).ConfigureAwait(true);
        }
        catch (Exception ex) when (IsSaveFailure(ex))
        {
            FinishError = string.Format(Strings.SaveDraftFailedFormat, ex.Message);
            return;
        }

        // A saved draft closes the wizard through Cancelled, not Saved.
        Cancelled?.Invoke();
    }

    /// <summary>
    /// These are the failures a store save is expected to raise; anything else is left to
    /// propagate.
    /// </summary>
    private static bool IsSaveFailure(Exception ex) =>
        ex is InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException;

    [RelayCommand]
    private async Task FinishAsync()
    {
        try
        {
            // BuildProfile does no validation; Finish relies on the steps having been checked when
            // they were passed.
            var profile = BuildProfile();
            await _store.SaveAsync(profile).ConfigureAwait(true);
        }
        catch (Exception ex) when (IsSaveFailure(ex))
        {
            FinishError = ex.Message;
            return;
        }

        // The draft is deleted only after the real save succeeded, so a failed save still leaves
        // the draft to come back to.
        _draftStore.Delete(Id);
        FinishError = null;
        Saved?.Invoke();
    }

    private void RefreshValidation()
    {
        OnPropertyChanged(nameof(CurrentStepError));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanTryNext));
        OnPropertyChanged(nameof(RemainingColumnsPreview));
    }

    private string? ValidateStep(int step) => step switch
    {
        0 => ValidateDetectionStep(),
        1 => ValidateDataStep(),
        2 => ValidateMappingStep(),
        3 => ValidatePrintingStep(),
        4 => ValidateErrorHandlingStep(),
        5 => ValidateTestStep(),
        _ => null
    };

    private TriggerSettings BuildTriggerSettings() => new()
    {
        Kind = TriggerKind,
        BatchLimit = BatchLimit,
        Path = NullIfBlank(FolderPath),
        FilePattern = FolderFilePattern,
        HasHeader = FolderHasHeader,
        IncludeSubfolders = FolderIncludeSubfolders,
        Order = FolderOrder,
        StaleAfterHours = FolderStaleAfterHours,
        ScanIntervalSeconds = FolderScanIntervalSeconds,
        SettleMilliseconds = FolderSettleMilliseconds,
        Delimiter = NullIfBlank(FolderDelimiter),
        ConnectionString = NullIfBlank(DatabaseConnectionString),
        Claim = DatabaseClaim,
        SelectSql = NullIfBlank(DatabaseSelectSql),
        OnSuccessSql = NullIfBlank(DatabaseOnSuccessSql),
        OnFailureSql = NullIfBlank(DatabaseOnFailureSql),
        RowKeyColumn = NullIfBlank(DatabaseRowKeyColumn),
        WatermarkColumn = NullIfBlank(DatabaseWatermarkColumn),
        PollSeconds = DatabasePollSeconds,
        Port = TcpPort,
        Framing = TcpFraming,
        FramingValue = NullIfBlank(TcpFramingValue),
        Encoding = TriggerKind == TriggerKind.Tcp ? NullIfBlank(TcpEncoding) : NullIfBlank(FolderEncoding)
    };

    private JobMapping BuildMapping()
    {
        // A missing binding is saved as an empty Binding, so the printer always has an object the
        // aliases can be attached to.
        var printer = PrinterBinding.ToBinding() ?? new Binding();
        // Alias rows with a blank From are dropped; two rows that differ only in case make
        // ToDictionary throw ArgumentException.
        var aliases = Aliases.Where(alias => !string.IsNullOrWhiteSpace(alias.From)).ToArray();
        if (aliases.Length > 0)
            printer.Aliases = aliases.ToDictionary(alias => alias.From!, alias => alias.To, StringComparer.OrdinalIgnoreCase);

        var mapping = new JobMapping
        {
            Template = TemplateBinding.ToBinding() ?? new Binding(),
            Printer = printer,
            Copies = CopiesBinding.ToBinding() ?? new Binding(),
            CounterFrom = CounterFromBinding.ToBinding(),
            CounterTo = CounterToBinding.ToBinding(),
            TemplateRoot = NullIfBlank(TemplateRoot),
            Data = DataMode,
            Filter = NullIfBlank(Filter),
            MaxCopies = MaxCopies
        };

        if (DataMode == DataMode.Listed)
        {
            // DataColumns is filled only in per-row mode; in other modes it keeps the value a new
            // JobMapping gives it.
            mapping.DataColumns = DataColumnRows
                .Where(row => !string.IsNullOrWhiteSpace(row.Placeholder) && !string.IsNullOrWhiteSpace(row.SourceColumn))
                .ToDictionary(row => row.Placeholder!, row => row.SourceColumn!, StringComparer.OrdinalIgnoreCase);
        }

        return mapping;
    }

    private ErrorHandling BuildErrorHandling() => new()
    {
        Retries = Retries,
        RetryDelaySeconds = RetryDelaySeconds,
        ContinueBatchOnRowFailure = ContinueBatchOnRowFailure,
        StopAfterConsecutiveFailures = StopAfterConsecutiveFailures
    };

    private AutomationProfile BuildProfile() => new()
    {
        Version = Version,
        Id = Id,
        Name = Name,
        Enabled = Enabled,
        Trigger = BuildTriggerSettings(),
        Mapping = BuildMapping(),
        OnError = BuildErrorHandling(),
        DataCulture = string.IsNullOrWhiteSpace(DataCulture) ? "cs-CZ" : DataCulture,
        ArchivePdf = ArchivePdf,
        PrintConfirmation = PrintConfirmation,
        PrintWaitSeconds = PrintWaitSeconds,
        RequireReprintComment = RequireReprintComment
    };

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private void LoadFrom(AutomationProfile profile)
    {
        Name = profile.Name;
        Enabled = profile.Enabled;
        DataCulture = profile.DataCulture;
        ArchivePdf = profile.ArchivePdf;
        PrintConfirmation = profile.PrintConfirmation;
        PrintWaitSeconds = profile.PrintWaitSeconds;
        RequireReprintComment = profile.RequireReprintComment;

        var trigger = profile.Trigger;
        TriggerKind = trigger.Kind;
        BatchLimit = trigger.BatchLimit;
        FolderPath = trigger.Path ?? string.Empty;
        FolderFilePattern = trigger.FilePattern;
        FolderHasHeader = trigger.HasHeader;
        FolderIncludeSubfolders = trigger.IncludeSubfolders;
        FolderOrder = trigger.Order;
        FolderStaleAfterHours = trigger.StaleAfterHours;
        FolderScanIntervalSeconds = trigger.ScanIntervalSeconds;
        FolderSettleMilliseconds = trigger.SettleMilliseconds;
        // SelectEncoding can add a custom entry to the shared list, so a stored encoding outside
        // the common ones stays selected.
        FolderEncoding = SelectEncoding(FolderEncodingChoices, trigger.Encoding);
        FolderDelimiter = trigger.Delimiter ?? string.Empty;
        DatabaseConnectionString = trigger.ConnectionString ?? string.Empty;
        DatabaseClaim = trigger.Claim;
        DatabaseSelectSql = trigger.SelectSql ?? string.Empty;
        DatabaseOnSuccessSql = trigger.OnSuccessSql ?? string.Empty;
        DatabaseOnFailureSql = trigger.OnFailureSql ?? string.Empty;
        DatabaseRowKeyColumn = trigger.RowKeyColumn ?? string.Empty;
        DatabaseWatermarkColumn = trigger.WatermarkColumn ?? string.Empty;
        DatabasePollSeconds = trigger.PollSeconds;
        TcpPort = trigger.Port;
        TcpFraming = trigger.Framing;
        TcpFramingValue = trigger.FramingValue ?? string.Empty;
        // Both encoding fields read the same stored value; only the one for the active trigger
        // kind is written back.
        TcpEncoding = SelectEncoding(TcpEncodingChoices, trigger.Encoding);

        var mapping = profile.Mapping;
        TemplateBinding.LoadFrom(mapping.Template);
        PrinterBinding.LoadFrom(mapping.Printer);
        CopiesBinding.LoadFrom(mapping.Copies);
        CounterFromBinding.LoadFrom(mapping.CounterFrom);
        CounterToBinding.LoadFrom(mapping.CounterTo);
        TemplateRoot = mapping.TemplateRoot ?? string.Empty;
        DataMode = mapping.Data;
        Filter = mapping.Filter ?? string.Empty;
        MaxCopies = mapping.MaxCopies;

        DataColumnRows.Clear();
        // Rows are loaded whatever the data mode, so switching to per-row data shows the stored
        // pairs again.
        foreach (var pair in mapping.DataColumns ?? new Dictionary<string, string>())
            DataColumnRows.Add(new DataColumnMappingRow { Placeholder = pair.Key, SourceColumn = pair.Value });

        Aliases.Clear();
        foreach (var pair in mapping.Printer.Aliases ?? new Dictionary<string, string>())
            Aliases.Add(new AliasRow { InstalledPrinters = InstalledPrinters, From = pair.Key, To = pair.Value });

        var onError = profile.OnError;
        Retries = onError.Retries;
        RetryDelaySeconds = onError.RetryDelaySeconds;
        ContinueBatchOnRowFailure = onError.ContinueBatchOnRowFailure;
        StopAfterConsecutiveFailures = onError.StopAfterConsecutiveFailures;

        // The columns the stored bindings name are offered before any sample is loaded.
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Columns named by the stored bindings are offered before any sample exists, so their
        // dropdowns show the saved choice. Counter bindings may be null.
        foreach (var column in new[] { mapping.Template.Column, mapping.Printer.Column, mapping.Copies.Column, mapping.CounterFrom?.Column, mapping.CounterTo?.Column })
        {
            if (column is not null)
                known.Add(column);
        }

        // Added in case-insensitive order on top of whatever is already in the list; a later
        // sample replaces the list through ColumnList.Sync.
        foreach (var column in known.OrderBy(column => column, StringComparer.OrdinalIgnoreCase))
            DetectedColumns.Add(column);
    }

    /// <summary>The column names the sample found - the global dropdown options.</summary>
    public ObservableCollection<string> DetectedColumns { get; } = new();
    [ObservableProperty] private DataView? _previewView;
    [ObservableProperty] private string? _sampleDescription;
    [ObservableProperty] private string? _dataStepMessage;
    [ObservableProperty] private bool _dataLoading;

    private CancellationTokenSource? _captureCts;

    [ObservableProperty] private bool _tcpListening;

    // Detection step - how batches arrive.

    public IReadOnlyList<TriggerKind> TriggerKindChoices { get; } = new[]
    {
        TriggerKind.Folder, TriggerKind.Database, TriggerKind.Tcp
    };

    [ObservableProperty] private TriggerKind _triggerKind;

    [ObservableProperty] private int _batchLimit = 500;

    [ObservableProperty] private string _folderPath = string.Empty;

    [ObservableProperty] private string _folderFilePattern = "*.csv";
    [ObservableProperty] private bool _folderHasHeader = true;
    [ObservableProperty] private bool _folderIncludeSubfolders;
    [ObservableProperty] private FileOrder _folderOrder;
    [ObservableProperty] private int _folderStaleAfterHours = 24;
    [ObservableProperty] private int _folderScanIntervalSeconds = 5;
    [ObservableProperty] private int _folderSettleMilliseconds = 500;
    [ObservableProperty] private string _folderEncoding = string.Empty;
    [ObservableProperty] private string _folderDelimiter = string.Empty;

    // The "Encoding" combo's shared content: offers the common choices plus - always - whatever the profile
    // being edited already names. A freshly created combo selects the first matching entry, so a profile
    // storing "windows-1250" would otherwise open on Auto-detect and a single opening would change it.
    public ObservableCollection<EncodingChoice> FolderEncodingChoices { get; } =
        BuildEncodingChoices(Strings.Encoding_Auto, offerUtf8: true);

    public ObservableCollection<EncodingChoice> TcpEncodingChoices { get; } =
        BuildEncodingChoices(Strings.Encoding_Utf8Default, offerUtf8: false);

    /// <summary>The common encodings, after the empty choice that leaves the decision to the reader.</summary>
    private static ObservableCollection<EncodingChoice> BuildEncodingChoices(string emptyLabel, bool offerUtf8)
    {
        // The first entry has an empty value, which the trigger saves as null and the reader then
        // decides on its own.
        var choices = new ObservableCollection<EncodingChoice> { new(emptyLabel, string.Empty) };
        if (offerUtf8)
            choices.Add(new EncodingChoice("UTF-8", "utf-8"));
        choices.Add(new EncodingChoice($"{Strings.Encoding_CentralEuropean} (Windows-1250)", "windows-1250"));
        choices.Add(new EncodingChoice($"{Strings.Encoding_WesternEuropean} (Windows-1252)", "windows-1252"));
        choices.Add(new EncodingChoice($"{Strings.Encoding_CentralEuropean} (ISO-8859-2)", "iso-8859-2"));
        choices.Add(new EncodingChoice("UTF-16", "utf-16"));
        return choices;
    }

    /// <summary>
    /// Returns the value the combo should select; a stored name that is not yet offered is appended
    /// as a custom choice, so it is not lost when the profile is saved again.
    /// </summary>
    private static string SelectEncoding(ObservableCollection<EncodingChoice> choices, string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return string.Empty;

        // Compared without regard to case, so "UTF-8" stored selects the "utf-8" entry and the
        // canonical value is returned.
        var match = choices.FirstOrDefault(c => string.Equals(c.Value, stored, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
            return match.Value;

        choices.Add(new EncodingChoice(string.Format(Strings.Encoding_Custom, stored), stored));
        return stored;
    }

    [ObservableProperty] private string _databaseConnectionString = string.Empty;

    public IReadOnlyList<FileOrder> FileOrderChoices { get; } = Enum.GetValues<FileOrder>();
    public IReadOnlyList<ClaimMode> ClaimModeChoices { get; } = Enum.GetValues<ClaimMode>();
    public IReadOnlyList<MessageFraming> MessageFramingChoices { get; } = Enum.GetValues<MessageFraming>();

    [ObservableProperty] private ClaimMode _databaseClaim;
    [ObservableProperty] private string _databaseSelectSql = string.Empty;
    [ObservableProperty] private string _databaseOnSuccessSql = string.Empty;
    [ObservableProperty] private string _databaseOnFailureSql = string.Empty;
    [ObservableProperty] private string _databaseRowKeyColumn = string.Empty;
    [ObservableProperty] private string _databaseWatermarkColumn = string.Empty;
    [ObservableProperty] private int _databasePollSeconds = 10;
    [ObservableProperty] private int _tcpPort = 9000;
    [ObservableProperty] private MessageFraming _tcpFraming;
    [ObservableProperty] private string _tcpFramingValue = string.Empty;
    [ObservableProperty] private string _tcpEncoding = string.Empty;

    /// <summary>True when the current connection test passed; reset when connection settings change.</summary>
    [ObservableProperty] private bool? _connectionTestSucceeded;
    [ObservableProperty] private string? _connectionTestMessage;
    [ObservableProperty] private bool _connectionTestRunning;

    // Live test - sends the whole batch to the printer from this step.

    private readonly ProfileLiveTest? _liveTest;
    private CancellationTokenSource? _liveTestCts;

    /// <summary>
    /// True while either "Run the batch" is going - the wizard's own or the runner's live test. Cancel
    /// stops whichever is going; "Run" is not pressable while the other is.
    /// </summary>
    public bool AnyTestRunning => TestRunning || LiveTestRunning;

    /// <summary>Whether the live test is available at all - it needs the settings the wizard runs with.</summary>
    public bool CanRunLiveTest => _liveTest is not null;

    /// <summary>Whether the live test can be pressed now: available and nothing running.</summary>
    public bool CanPressLiveTest => CanRunLiveTest && !AnyTestRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AnyTestRunning), nameof(CanPressLiveTest))]
    private bool _liveTestRunning;

    [ObservableProperty] private string? _liveTestMessage;
    [ObservableProperty] private bool _liveTestHasRun;

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        // Clears the previous message; validation is refreshed in finally, whether or not the
        // sample loaded.
        DataLoading = true;
        DataStepMessage = null;
        try
        {
            switch (TriggerKind)
            {
                case TriggerKind.Folder:
                    await LoadFolderSampleAsync().ConfigureAwait(true);
                    break;
                case TriggerKind.Database:
                    await LoadDatabaseSampleAsync().ConfigureAwait(true);
                    break;
                case TriggerKind.Tcp:
                    await LoadTcpSampleAsync().ConfigureAwait(true);
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException
            or DbException or SocketException or TimeoutException or ArgumentException)
        {
            DataStepMessage = string.Format(Strings.DataStep_ReadFailedFormat, ex.Message);
        }
        finally
        {
            DataLoading = false;
            RefreshValidation();
        }
    }

    [RelayCommand]
    private void CancelCapture() => _captureCts?.Cancel();

    private async Task LoadFolderSampleAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = Strings.LoadFolderSample_DialogTitle,
            Filter = $"{Strings.LoadFolderSample_FilterData} ({FolderFilePattern})|{FolderFilePattern}|{Strings.LoadFolderSample_FilterAllFiles}|*.*",
            InitialDirectory = await StartingFolderAsync(FolderPath).ConfigureAwait(true)
        };

        // A cancelled file dialog leaves everything as it was.
        if (dialog.ShowDialog() != true)
            return;

        var definition = new DataSourceDefinition
        {
            FilePath = dialog.FileName,
            Encoding = string.IsNullOrWhiteSpace(FolderEncoding) ? null : FolderEncoding,
            CsvDelimiter = string.IsNullOrWhiteSpace(FolderDelimiter) ? null : FolderDelimiter,
            HasHeaderRow = FolderHasHeader
        };

        // Only the first 50 rows are read, and the read runs off the UI thread.
        var table = await Task.Run(() => CsvDataProvider.PreviewData(definition, 50)).ConfigureAwait(true);

        // Sync brings the shared column list in line with this sample; it is the same collection
        // the binding editors and filter editor were given.
        ColumnList.Sync(DetectedColumns, table.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToArray());
        PreviewView = table.DefaultView;

        var effectiveEncoding = string.IsNullOrWhiteSpace(FolderEncoding) ? Strings.AutoDetectedEncoding : FolderEncoding;
        var effectiveDelimiter = string.IsNullOrWhiteSpace(FolderDelimiter) ? Strings.AutoDetectedDelimiter : FolderDelimiter;

        SampleDescription = string.Format(
            Strings.FolderSampleDescriptionFormat,
            Path.GetFileName(dialog.FileName), table.Rows.Count, table.Columns.Count, effectiveEncoding, effectiveDelimiter);
    }

    private async Task LoadDatabaseSampleAsync()
    {
        var sampler = new DatabaseSampler(_dbProviderFactory);
        // The database sample is limited to 20 rows; the test step reads up to BatchLimit instead.
        var result = await sampler.SampleAsync(BuildTriggerSettings(), 20).ConfigureAwait(true);

        ColumnList.Sync(DetectedColumns, result.Columns);
        PreviewView = BuildPreviewTable(result.Columns, result.Rows).DefaultView;
        SampleDescription = string.Format(Strings.DatabaseSampleDescriptionFormat, result.Rows.Count, result.Columns.Count);
    }

    private async Task LoadTcpSampleAsync()
    {
        // The capture gives up after 60 seconds, or earlier through CancelCapture.
        _captureCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        TcpListening = true;
        try
        {
            var sampler = new TcpSampler();
            var result = await sampler.CaptureOnceAsync(BuildTriggerSettings(), Name, _captureCts.Token).ConfigureAwait(true);
            // Null means nothing arrived before the capture ended; the earlier sample and columns
            // stay.
            if (result is null)
            {
                DataStepMessage = Strings.TcpSample_Nothing;
                return;
            }

            // Kept so the TCP test step can run on the same batch, since a TCP source cannot be
            // read again on demand.
            LastTcpSample = result;
            // Rows can carry different fields; the column set is the case-insensitive union, with
            // the first spelling seen kept.
            var columns = result.Rows.SelectMany(row => row.Fields.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            ColumnList.Sync(DetectedColumns, columns);
            PreviewView = BuildPreviewTable(columns, result.Rows.Select(row => row.Fields)).DefaultView;
            SampleDescription = string.Format(Strings.TcpSampleDescriptionFormat, result.Remote, result.ByteCount, result.Rows.Count);
        }
        finally
        {
            TcpListening = false;
            // Set to null after disposal, so CancelCapture issued later finds nothing to cancel.
            _captureCts.Dispose();
            _captureCts = null;
        }
    }

    /// <summary>The last received TCP batch, kept so the test step can run on it.</summary>
    private TcpSampleResult? LastTcpSample { get; set; }

    private static DataTable BuildPreviewTable(
        IReadOnlyList<string> columns, IEnumerable<IReadOnlyDictionary<string, string>> rows)
    {
        var table = new DataTable();
        foreach (var column in columns)
            table.Columns.Add(column, typeof(string));

        foreach (var source in rows)
        {
            var row = table.NewRow();
            foreach (var column in columns)
                row[column] = source.TryGetValue(column, out var value) ? value : string.Empty;
            table.Rows.Add(row);
        }

        return table;
    }

    private string? ValidateDataStep() => DetectedColumns.Count == 0 ? Strings.ValidateData_NotLoaded : null;

    [RelayCommand]
    private async Task BrowseFolderAsync()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Strings.BrowseFolderDialogTitle,
            InitialDirectory = await StartingFolderAsync(FolderPath).ConfigureAwait(true)
        };
        if (dialog.ShowDialog() == true)
            FolderPath = dialog.FolderName;
    }

    private void ResetConnectionTest()
    {
        ConnectionTestSucceeded = null;
        ConnectionTestMessage = null;
        RefreshValidation();
    }

    /// <summary>Tests the configured connection or folder without starting the worker.</summary>
    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        ConnectionTestRunning = true;
        try
        {
            var (ok, message) = TriggerKind switch
            {
                TriggerKind.Folder => await Task.Run(TestFolder).ConfigureAwait(true),
                TriggerKind.Database => await TestDatabaseAsync().ConfigureAwait(true),
                TriggerKind.Tcp => await Task.Run(TestTcpPort).ConfigureAwait(true),
                _ => (false, string.Format(Strings.TriggerUnsupportedFormat, TriggerKind))
            };

            ConnectionTestSucceeded = ok;
            ConnectionTestMessage = message;
        }
        finally
        {
            ConnectionTestRunning = false;
            RefreshValidation();
        }
    }

    private (bool Ok, string Message) TestFolder()
    {
        if (string.IsNullOrWhiteSpace(FolderPath))
            return (false, Strings.TestFolder_EmptyPath);

        try
        {
            // CreateDirectory makes the folder if it does not exist, so the test passes for a path
            // that was not there yet.
            Directory.CreateDirectory(FolderPath);
            // A uniquely named empty file is written and removed to prove the folder can be
            // written to, not just seen.
            var probe = Path.Combine(FolderPath, $".zaltanor-probe-{Guid.NewGuid():n}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return (true, string.Format(Strings.TestFolder_OkFormat, FolderPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (false, string.Format(Strings.TestFolder_FailFormat, FolderPath, ex.Message));
        }
    }

    private async Task<(bool Ok, string Message)> TestDatabaseAsync()
    {
        if (string.IsNullOrWhiteSpace(DatabaseConnectionString))
            return (false, Strings.TestDatabase_EmptyConnectionString);

        var sampler = new DatabaseSampler(_dbProviderFactory);
        var error = await sampler.TestConnectionAsync(DatabaseConnectionString).ConfigureAwait(true);
        return error is null
            ? (true, Strings.TestDatabase_Ok)
            : (false, string.Format(Strings.TestDatabase_FailFormat, error));
    }

    private (bool Ok, string Message) TestTcpPort()
    {
        var sampler = new TcpSampler();
        var error = sampler.TestPort(TcpPort);
        return error is null
            ? (true, string.Format(Strings.TestTcp_OkFormat, TcpPort))
            : (false, string.Format(Strings.TestTcp_FailFormat, TcpPort, error));
    }

    private string? ValidateDetectionFields()
    {
        if (string.IsNullOrWhiteSpace(Name))
            return Strings.ValidateDetection_NoName;

        try
        {
            // The trigger settings check their own rules and throw InvalidOperationException,
            // whose message becomes the step's error.
            BuildTriggerSettings().Validate();
        }
        catch (InvalidOperationException ex)
        {
            return ex.Message;
        }

        return null;
    }

    private string? ValidateDetectionStep()
    {
        var fieldsError = ValidateDetectionFields();
        if (fieldsError is not null)
            return fieldsError;

        // A null result means not tested yet, and it blocks the step the same way a failed test
        // does.
        return ConnectionTestSucceeded == true ? null : Strings.ValidateDetection_NotTested;
    }

    /// <summary>
    /// The connection test is the one detection check that can pass without the operator doing anything
    /// else first - so it is also the one that gets performed by Next.
    /// </summary>
    private bool DetectionNeedsOnlyTheConnectionTest() =>
        CurrentStepIndex == 0 && ConnectionTestSucceeded != true && ValidateDetectionFields() is null;

    [RelayCommand]
    private void CancelLiveTest() => _liveTestCts?.Cancel();

    /// <summary>
    /// Sends the WHOLE current batch to the printer, one row after another, through the same job assembly the
    /// runner uses - the transport decides what "send" means. Asks first: this spends
    /// labels on the printer the profile is built against.
    /// </summary>
    [RelayCommand]
    private async Task RunLiveTestAsync()
    {
        if (_liveTest is null)
        {
            LiveTestMessage = Strings.Get("Step6_LiveUnavailable");
            return;
        }

        AutomationProfile profile;
        try
        {
            profile = BuildProfile();
            profile.Validate();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            LiveTestMessage = string.Format(Strings.TestRun_MappingInvalidFormat, ex.Message);
            return;
        }

        // Asked only after the profile validates, so the operator never confirms spending labels
        // on a profile that would be refused anyway.
        if (!ConfirmLiveTest(BuildLiveTestQuestion(profile)))
        {
            // Declined: nothing is sent and nothing shown changes.
            return;
        }

        // Earlier results are wiped only after the operator agrees; a declined question leaves the
        // previous run on screen.
        LiveTestRunning = true;
        LiveTestMessage = null;
        TestSummary = null;
        TestRows.Clear();

        _liveTestCts = new CancellationTokenSource();
        try
        {
            // LiveTestWait is how long each job may take; the token lets CancelLiveTest stop the
            // run between rows.
            var result = await _liveTest.RunOnceAsync(profile, LiveTestWait, _liveTestCts.Token).ConfigureAwait(true);
            ApplyLiveTestResult(result);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException
            or DbException or SocketException or TimeoutException or NotSupportedException or ArgumentException)
        {
            // Any other exception type propagates out of the command; the finally still disposes
            // the token source and clears the running flag.
            LiveTestMessage = string.Format(Strings.Get("Step6_LiveFailedFormat"), LedgerAccess.Explain(ex));
        }
        finally
        {
            // Disposed and set to null together, so a later CancelLiveTest finds null and does
            // nothing.
            _liveTestCts.Dispose();
            _liveTestCts = null;
            LiveTestRunning = false;
            RefreshValidation();
        }
    }

    private void ApplyLiveTestResult(ProfileLiveTestResult result)
    {
        switch (result.Outcome)
        {
            case LiveTestOutcome.NoWork:
                LiveTestMessage = Strings.Get("Step6_LiveNoWork");
                return;
            case LiveTestOutcome.Cancelled:
                LiveTestMessage = Strings.Get("Step6_LiveCancelled");
                // A cancelled live run may already have printed some rows, so it is still marked
                // as run; pressing Run again would print those labels a second time.
                LiveTestHasRun = true; // some labels may already have gone out - re-running now would duplicate
                return;
        }

        // The rows are cleared a second time here because NoWork and Cancelled return above and
        // keep the empty list set before the run started.
        TestRows.Clear();
        foreach (var row in result.RowDetails)
            TestRows.Add(ProfileTestRunRowView.FromLive(row));

        TestSummary = string.Format(Strings.Get("Step6_LiveSummaryFormat"),
            result.Printed, result.Failed, result.Skipped, result.Rows);
        // A real cross-template deviation is not "printed" from the operator's point of view: say so.
        LiveTestMessage = result.Failed > 0 ? Strings.Get("Step6_LiveFailedRowsWarning") : null;
        LiveTestHasRun = true;
        // A completed live run also satisfies the test step, with the printed count standing in
        // for the mapped count: 0 printed still fails ValidateTestStep.
        TestHasRun = true;
        TestMappedCount = result.Printed;
    }

    private string BuildLiveTestQuestion(AutomationProfile profile)
    {
        // The real printer the rows will go to, by name - "the selected printer" alone does not say which one.
        var printer = PrinterBinding.Mode == BindingSourceMode.Const && !string.IsNullOrWhiteSpace(PrinterBinding.ConstValue)
            ? PrinterBinding.ConstValue
            : Strings.Get("Step6_LiveConfirmPrinterUnknown");

        return string.Format(Strings.Get("Step6_LiveConfirmFormat"), profile.Name, printer);
    }

    //  Step 3 - mapping.

    public BindingEditorViewModel TemplateBinding { get; }
    public BindingEditorViewModel PrinterBinding { get; }
    public BindingEditorViewModel CopiesBinding { get; }
    public BindingEditorViewModel CounterFromBinding { get; }
    public BindingEditorViewModel CounterToBinding { get; }

    /// <summary>Whether the counter range bindings are in use.</summary>
    public bool CounterRangeEnabled
    {
        get => CounterFromBinding.IsEnabled;
        set
        {
            // Both counter editors are switched together, so From and To are always both on or
            // both off.
            if (CounterFromBinding.IsEnabled == value)
                return;

            CounterFromBinding.IsEnabled = value;
            CounterToBinding.IsEnabled = value;
            OnPropertyChanged(nameof(CounterRangeEnabled));
        }
    }

    /// <summary>The folder the templates are taken from; every .lpx inside it is offered by its relative path.</summary>
    [ObservableProperty] private string _templateRoot = string.Empty;

    public ObservableCollection<string> TemplateFiles { get; } = new();

    [RelayCommand]
    private async Task BrowseTemplateRootAsync()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Strings.BrowseTemplateRootDialogTitle,
            InitialDirectory = await StartingFolderAsync(TemplateRoot).ConfigureAwait(true)
        };
        if (dialog.ShowDialog() == true)
            TemplateRoot = dialog.FolderName;
    }

    private async Task RefreshTemplateFilesAsync()
    {
        // Read once into a local so the background task works on the root as it was when the
        // refresh started.
        var root = TemplateRoot;
        TemplateFilesMessage = null;

        if (string.IsNullOrWhiteSpace(root))
        {
            TemplateFiles.Clear();
            return;
        }

        // Off the UI thread with a timeout and a cap: a network root re-read here has frozen the window before.
        string[] relative;
        try
        {
            relative = await Task.Run(() =>
                {
                    if (!Directory.Exists(root))
                        return [];

                    return Directory.EnumerateFiles(root, "*.lpx", SearchOption.AllDirectories)
                        .Select(file => Path.GetRelativePath(root, file))
                        .OrderBy(file => file, StringComparer.CurrentCultureIgnoreCase)
                        .Take(500)
                        .ToArray();
                })
                .WaitAsync(TimeSpan.FromSeconds(5))
                .ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            if (root != TemplateRoot)
                return;

            TemplateFiles.Clear();
            TemplateFilesMessage = string.Format(Strings.Get("Step3_TemplatesUnreadable"), ex.Message);
            return;
        }

        if (root != TemplateRoot)
            return;

        TemplateFiles.Clear();
        foreach (var file in relative)
            TemplateFiles.Add(file);

        TemplateFilesMessage = relative.Length == 0
            ? Strings.Get("Step3_TemplatesNone")
            : string.Format(Strings.Get("Step3_TemplatesFoundFormat"), relative.Length);
    }

    public TriggerRow? SampleRow { get; private set; }

    private static TriggerRow? FirstRow(DataView? view)
    {
        var table = view?.Table;
        // An empty view or one without a table gives no sample row, and the filter preview then
        // has no answer.
        if (table is null || view!.Count == 0)
            return null;

        var source = view[0];
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataColumn column in table.Columns)
            fields[column.ColumnName] = source[column.ColumnName]?.ToString() ?? string.Empty;

        // The sample row always gets key "1"; it is used only for previews.
        return new TriggerRow("1", fields);
    }

    /// <summary>The whole-job filter editor; created on first use.</summary>
    private ConditionEditorViewModel? _filterCondition;

    public ConditionEditorViewModel FilterCondition
    {
        get
        {
            // Created on first use and then kept, so the Changed handler is attached only once.
            if (_filterCondition is null)
            {
                _filterCondition = new ConditionEditorViewModel(DetectedColumns);
                _filterCondition.Changed += OnFilterConditionChanged;
            }
            return _filterCondition;
        }
    }

    [ObservableProperty] private bool _filterEnabled;

    /// <summary>
    /// The job filter as text; empty when switched off.
    /// </summary>
    public string Filter
    {
        // When switched off the filter text is empty, but the condition editor keeps its contents
        // for turning it back on.
        get => FilterEnabled ? FilterCondition.ToText() ?? string.Empty : string.Empty;
        set
        {
            FilterCondition.LoadFrom(value);
            // An empty filter loaded from a profile leaves the filter switched off.
            FilterEnabled = !string.IsNullOrWhiteSpace(value);
        }
    }

    /// <summary>
    /// A null result from Matches, for instance with no sample row, shows no preview text.
    /// </summary>
    public string? FilterPreview => !FilterEnabled ? null : FilterCondition.Matches(SampleRow) switch
    {
        true => Strings.Filter_PreviewPasses,
        false => Strings.Filter_PreviewSkipped,
        _ => null
    };

    private void OnFilterConditionChanged()
    {
        OnPropertyChanged(nameof(FilterPreview));
        RefreshValidation();
    }

    [ObservableProperty] private int _maxCopies = 1000;

    [RelayCommand]
    private void AddDataColumnRow() => DataColumnRows.Add(new DataColumnMappingRow());

    [RelayCommand]
    private void RemoveDataColumnRow(DataColumnMappingRow? row)
    {
        if (row is not null)
            DataColumnRows.Remove(row);
    }

    public ObservableCollection<DataColumnMappingRow> DataColumnRows { get; } = new();

    /// <summary>
    /// The detected columns that no enabled binding takes from a column - the ones left over for the
    /// template's placeholders.
    /// </summary>
    public string RemainingColumnsPreview
    {
        get
        {
            var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var binding in new[] { TemplateBinding, PrinterBinding, CopiesBinding, CounterFromBinding, CounterToBinding })
            {
                // Only enabled bindings in column mode use up a column; constants and disabled
                // counters leave it free for placeholders.
                if (binding is not null && binding.IsEnabled && binding.Mode == BindingSourceMode.Column && binding.SelectedColumn is { } column)
                    consumed.Add(column);
            }

            var remaining = DetectedColumns.Where(column => !consumed.Contains(column));
            return string.Join(", ", remaining);
        }
    }

    public ObservableCollection<string> InstalledPrinters { get; } = new();

    [ObservableProperty] private bool _printersLoading;
    [ObservableProperty] private string? _printersMessage;

    [RelayCommand]
    private Task RefreshPrintersAsync() => LoadInstalledPrintersAsync();

    private async Task LoadInstalledPrintersAsync()
    {
        PrintersLoading = true;
        try
        {
            // Run without a guard against overlap, so pressing Refresh during the constructor's
            // own load reads the list twice; each load clears it first.
            var printers = await _printService.GetAvailablePrintersAsync().ConfigureAwait(true);
            InstalledPrinters.Clear();
            foreach (var printer in printers)
                InstalledPrinters.Add(printer);

            // A list with no printers is a message, not an error; the mapping step still accepts a
            // printer by alias or column.
            PrintersMessage = printers.Count == 0
                ? Strings.Printers_NoneInstalled
                : string.Format(Strings.Printers_FoundFormat, printers.Count);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or PrintSystemException)
        {
            PrintersMessage = string.Format(Strings.Printers_LoadFailedFormat, ex.Message);
        }
        finally
        {
            PrintersLoading = false;
        }
    }

    public ObservableCollection<AliasRow> Aliases { get; } = new();

    [RelayCommand]
    private void AddAlias() => Aliases.Add(new AliasRow { InstalledPrinters = InstalledPrinters });

    [RelayCommand]
    private void RemoveAlias(AliasRow? row)
    {
        if (row is not null)
            Aliases.Remove(row);
    }

    private string? ValidateMappingStep()
    {
        var templateError = TemplateBinding.Validate();
        if (templateError is not null)
            return templateError;

        var printerError = PrinterBinding.Validate();
        if (printerError is not null)
            return printerError;

        var copiesError = CopiesBinding.Validate();
        if (copiesError is not null)
            return copiesError;

        // Counter bindings are checked only when the range is on; disabled editors may hold
        // anything.
        if (CounterRangeEnabled)
        {
            var counterFromError = CounterFromBinding.Validate();
            if (counterFromError is not null)
                return counterFromError;

            var counterToError = CounterToBinding.Validate();
            if (counterToError is not null)
                return counterToError;
        }

        if (FilterEnabled)
        {
            var filterError = FilterCondition.Validate(Strings.Filter_SlotName);
            if (filterError is not null)
                return filterError;
        }

        if (DataMode == DataMode.Listed)
        {
            if (DataColumnRows.Count == 0)
                return Strings.ValidateMapping_NoListedColumns;

            // Placeholders compared without regard to case, matching the dictionary BuildMapping
            // builds.
            var duplicate = DataColumnRows.Where(row => !string.IsNullOrWhiteSpace(row.Placeholder))
                .GroupBy(row => row.Placeholder!, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);

            if (duplicate is not null)
                return string.Format(Strings.ValidateMapping_DuplicatePlaceholderFormat, duplicate.Key);
        }

        // Runs last, after the wizard's own checks, so the more specific messages above show
        // first.
        try
        {
            BuildMapping().Validate();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return ex.Message;
        }

        return null;
    }

    //  Step 4 - printing.

    public IReadOnlyList<PrintConfirmation> PrintConfirmationChoices { get; } = Enum.GetValues<PrintConfirmation>();

    [ObservableProperty] private bool _archivePdf;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WaitApplies))]
    private PrintConfirmation _printConfirmation;

    [ObservableProperty] private int _printWaitSeconds = 600;

    [ObservableProperty] private bool _requireReprintComment = true;

    /// <summary>Whether the wait range below means anything at all.</summary>
    public bool WaitApplies => PrintConfirmation != PrintConfirmation.Handover;

    private string? ValidatePrintingStep()
    {
        // Without print confirmation the wait is not used, so any value is accepted.
        if (PrintConfirmation == PrintConfirmation.Handover)
            return null;

        // The wait must be between 5 and 3600 seconds inclusive; the default 600 passes.
        return PrintWaitSeconds is >= 5 and <= 3600
            ? null
            : string.Format(Strings.Get("ValidateStep4PrintWait"), 5, 3600);
    }

    // Step 5 - what happens when something goes wrong.

    [ObservableProperty] private int _retries = 3;
    [ObservableProperty] private int _retryDelaySeconds = 15;
    [ObservableProperty] private bool _continueBatchOnRowFailure = true;
    [ObservableProperty] private int _stopAfterConsecutiveFailures = 5;

    [ObservableProperty] private string? _templateFilesMessage;

    [ObservableProperty] private DataMode _dataMode;

    public IReadOnlyList<DataMode> DataModeChoices { get; } = Enum.GetValues<DataMode>();

    private string? ValidateErrorHandlingStep()
    {
        try
        {
            BuildErrorHandling().Validate();
            return null;
        }
        catch (InvalidOperationException ex)
        {
            return ex.Message;
        }
    }

    // Step navigation.

    public ObservableCollection<WizardStepItem> StepItems { get; } = new();

    /// <summary>The furthest step reached so far; every step up to it can be jumped to.</summary>
    public int MaxReachedStep { get; private set; }

    private void InitializeSteps(bool allStepsReachable)
    {
        // MaxReachedStep only ever grows; going back never locks a step already reached.
        MaxReachedStep = allStepsReachable ? StepTitles.Count - 1 : 0;
        for (var index = 0; index < StepTitles.Count; index++)
            StepItems.Add(new WizardStepItem { Index = index, Title = StepTitles[index] });

        PropertyChanged += (_, e) =>
        {
            // Step items are also refreshed when a connection test starts or ends, because jumping
            // is blocked while one runs.
            if (e.PropertyName is nameof(CurrentStepIndex) or nameof(ConnectionTestRunning))
                RefreshStepItems();
        };

        RefreshStepItems();
    }

    private void RefreshStepItems()
    {
        MaxReachedStep = Math.Max(MaxReachedStep, CurrentStepIndex);
        foreach (var item in StepItems)
        {
            item.IsCurrent = item.Index == CurrentStepIndex;
            item.IsReachable = item.Index <= MaxReachedStep;
        }

        GoToStepCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanGoToStep))]
    private void GoToStep(int index)
    {
        // Checked again here because the command can be run directly, without CanExecute being
        // consulted.
        if (CanGoToStep(index))
            CurrentStepIndex = index;
    }

    private bool CanGoToStep(int index) =>
        index >= 0 && index < StepTitles.Count && index <= MaxReachedStep && !ConnectionTestRunning;

    // Finish step - the summary of the whole profile.

    public string TriggerSummary
    {
        get
        {
            var kind = Strings.Get("Enum_TriggerKind_" + TriggerKind);
            return TriggerKind switch
            {
                TriggerKind.Folder => string.Format(Strings.Summary_FolderFormat, kind,
                    string.IsNullOrWhiteSpace(FolderPath) ? Strings.Summary_NotSet : FolderPath, FolderFilePattern),
                TriggerKind.Database => string.Format(Strings.Summary_DatabaseFormat, kind,
                    Strings.Get("Enum_ClaimMode_" + DatabaseClaim)),
                TriggerKind.Tcp => string.Format(Strings.Summary_TcpFormat, kind, TcpPort),
                _ => kind
            };
        }
    }

    public string? CounterSummary => !CounterRangeEnabled
        ? null
        : string.Format(Strings.Summary_CounterFormat, CounterFromBinding.Summary, CounterToBinding.Summary);

    public string FilterSummary => !FilterEnabled
        ? Strings.Summary_AllRows
        : FilterCondition.Summary ?? Strings.Summary_NotSet;

    public string DataSummary
    {
        get
        {
            if (DataMode != DataMode.Listed)
                return string.Format(Strings.Summary_DataRemainingFormat, RemainingColumnsPreview);

            var pairs = DataColumnRows.Where(row => !string.IsNullOrWhiteSpace(row.Placeholder))
                .Select(row => string.Format(Strings.Summary_DataPairFormat, row.Placeholder, row.SourceColumn))
                .ToArray();

            return pairs.Length != 0 ? string.Join(", ", pairs) : Strings.Summary_NotSet;
        }
    }

    private void RefreshSummary()
    {
        foreach (var editor in MappingEditors)
            editor.RefreshSummary();

        OnPropertyChanged(nameof(TriggerSummary));
        OnPropertyChanged(nameof(CounterSummary));
        OnPropertyChanged(nameof(FilterSummary));
        OnPropertyChanged(nameof(DataSummary));
    }

    // Test step.

    [ObservableProperty] private string? _testSummary;
    [ObservableProperty] private string? _testMessage;

    public ObservableCollection<ProfileTestRunRowView> TestRows { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AnyTestRunning), nameof(CanPressLiveTest))]
    private bool _testRunning;

    /// <summary>Set true only after a run completes, so the step's validation cannot pass on the default contract.</summary>
    [ObservableProperty] private bool _testHasRun;
    [ObservableProperty] private int _testMappedCount;

    public string TestNote => TriggerKind switch
    {
        TriggerKind.Folder => Strings.TestNote_Folder,
        TriggerKind.Database => Strings.TestNote_Database,
        TriggerKind.Tcp => Strings.TestNote_Tcp,
        _ => string.Empty
    };

    [RelayCommand]
    private async Task RunTestAsync()
    {
        TestRunning = true;
        TestMessage = null;
        TestMappedCount = 0;
        LiveTestMessage = null;

        try
        {
            var rows = TriggerKind switch
            {
                TriggerKind.Folder => await LoadFolderTestBatchAsync().ConfigureAwait(true),
                TriggerKind.Database => await LoadDatabaseTestBatchAsync().ConfigureAwait(true),
                TriggerKind.Tcp => LoadTcpTestBatch(),
                _ => null
            };

            // Null means the loader has already put the reason in TestMessage; the finally still
            // resets TestRunning.
            if (rows is null)
                return;

            var mapping = BuildMapping();
            // Validate throws InvalidOperationException, which the first catch turns into the
            // "mapping invalid" message.
            mapping.Validate();

            var result = ProfileTestRun.Run(mapping, rows);

            // The headless rendering check: the per-row survey's name binding only ever
            // reads the first row, so a template that paints the NAMES on a second or third label would
            // otherwise sail through here - exactly when a deviation is about to cost several labels.
            var renderIssues = _renderCheck is null
                ? Array.Empty<RenderIssue>()
                : await _renderCheck.CheckAsync(result.Rows, mapping.TemplateRoot).ConfigureAwait(true);

            TestRows.Clear();
            foreach (var row in result.Rows)
            {
                // Issues are matched to rows by exact, case-sensitive key; an issue whose key
                // matches no row is counted in the summary but shown on no row.
                var messages = renderIssues.Where(issue => string.Equals(issue.RowKey, row.RowKey, StringComparison.Ordinal))
                    .Select(issue => issue.Message)
                    .ToArray();

                TestRows.Add(ProfileTestRunRowView.From(row, messages));
            }

            // An empty batch gets its own summary, but TestHasRun is still set below with a mapped
            // count of 0, so the step stays blocked.
            TestSummary = rows.Count == 0
                ? Strings.TestSummary_Empty
                : string.Format(
                    Strings.TestSummary_Format,
                    result.MappedCount, result.SkippedCount, result.FailedCount) + RenderSummary(renderIssues.Count);

            TestMappedCount = result.MappedCount;
            TestHasRun = true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            TestMessage = string.Format(Strings.TestRun_MappingInvalidFormat, ex.Message);
        }
        catch (Exception ex) when (ex is IOException or DbException)
        {
            TestMessage = string.Format(Strings.TestRun_FailedFormat, ex.Message);
        }
        finally
        {
            TestRunning = false;
            RefreshValidation();
        }
    }

    private string? ValidateTestStep()
    {
        // Validation passes only after a run in this visit with at least one mapped or printed
        // row; skipped rows alone do not count.
        if (!TestHasRun)
            return Strings.ValidateStep6NotRun;

        // Row-level skips are normal; only an empty mapped result is a real problem.
        return TestMappedCount == 0 ? Strings.Get("ValidateStep6NothingMapped") : null;
    }

    /// <summary>The rendering-check line appended to the test summary.</summary>
    private string RenderSummary(int issueCount)
    {
        if (_renderCheck is null)
            return string.Empty;

        // Appended only when a render check exists; without one the summary carries no render line
        // at all.
        return "  " + (issueCount == 0
            ? Strings.Get("TestSummary_NoIssues")
            : string.Format(Strings.Get("TestSummary_IssuesFormat"), issueCount));
    }

    /// <summary>
    /// One bounded batch of the configured folder's files - PeekAsync, never the runtime's TryClaimAsync, so
    /// the test does not move a single file.
    /// </summary>
    private async Task<IReadOnlyList<TriggerRow>?> LoadFolderTestBatchAsync()
    {
        var settings = BuildTriggerSettings();
        // Zero switches off the staleness cut-off, so with the default of 24, a file that is 30
        // hours old still shows up in the test.
        settings.StaleAfterHours = 0; // a test wants what is in the folder, not the runtime's staleness horizon

        using var source = new FolderTriggerSource(Id, Name, settings);
        var notes = new List<string>();
        source.Log += notes.Add;

        // PeekAsync only reads; the files stay where they are, so running the test several times
        // sees the same batch each time.
        var rows = await source.PeekAsync().ConfigureAwait(true);
        if (rows.Count == 0)
        {
            TestMessage = string.Join(Environment.NewLine,
                notes.Prepend(string.Format(Strings.TestBatch_NoFilesFormat, settings.Path, settings.FilePattern)));
            return null;
        }

        return rows;
    }

    private async Task<IReadOnlyList<TriggerRow>?> LoadDatabaseTestBatchAsync()
    {
        var sampler = new DatabaseSampler(_dbProviderFactory);
        var result = await sampler.SampleAsync(BuildTriggerSettings(), BatchLimit).ConfigureAwait(true);
        if (result.Rows.Count == 0)
        {
            TestMessage = Strings.TestBatch_NoRows;
            return null;
        }

        var keyColumn = DatabaseRowKeyColumn;
        var rows = new List<TriggerRow>(result.Rows.Count);
        for (var index = 0; index < result.Rows.Count; index++)
        {
            var fields = result.Rows[index];

            // The configured key column is used only when the row has it and it is non-empty;
            // otherwise the 1-based position is the key, so the third row gets "3".
            var key = !string.IsNullOrWhiteSpace(keyColumn) && fields.TryGetValue(keyColumn, out var value) && value.Length > 0
                ? value
                : (index + 1).ToString();

            rows.Add(new TriggerRow(key, fields));
        }

        return rows;
    }

    private IReadOnlyList<TriggerRow>? LoadTcpTestBatch()
    {
        // A TCP test needs a sample captured on the data step; there is no way to ask the sender
        // for another batch from here.
        if (LastTcpSample is null)
        {
            TestMessage = Strings.TestBatch_NoTcpSample;
            return null;
        }

        return LastTcpSample.Rows;
    }

    // Change hooks of the observable properties.

    partial void OnCurrentStepIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsFirstStep));
        OnPropertyChanged(nameof(IsLastStep));
        OnPropertyChanged(nameof(CurrentStepTitle));
        OnPropertyChanged(nameof(CurrentStepHelp));
        RefreshValidation();

        // The summary properties are read only on the last step, so they are recalculated on
        // arrival there instead of on every change.
        if (value == StepTitles.Count - 1)
            RefreshSummary();

        // Index 5 is the test step; entering it forgets any earlier run, so a test made before
        // going back and changing the mapping cannot carry the step's validation forward.
        if (value == 5)
        {
            // Cleared on every arrival, also when coming back from Finish, so the operator has to
            // run the test again before Next is allowed.
            TestHasRun = false;
            TestRows.Clear();
            TestSummary = null;
        }
    }

    partial void OnNameChanged(string value)
    {
        RefreshValidation();
        OnPropertyChanged(nameof(WindowTitle));
    }

    partial void OnPreviewViewChanged(DataView? value)
    {
        // The first row of a new sample feeds every binding editor's and the filter's preview.
        SampleRow = FirstRow(value);
        foreach (var editor in MappingEditors)
            editor.SampleRow = SampleRow;

        OnPropertyChanged(nameof(SampleRow));
        OnPropertyChanged(nameof(FilterPreview));
    }

    /// <summary>
    /// Columns sampled from a different kind of source do not apply; clearing them also makes the
    /// data step invalid until a new sample is loaded.
    /// </summary>
    partial void OnTriggerKindChanged(TriggerKind value)
    {
        ResetConnectionTest();
        // Only the column list is cleared; PreviewView and SampleRow still hold the old sample
        // until the next load.
        DetectedColumns.Clear();
        RefreshValidation();
    }

    /// <summary>
    /// Every setting the connection test depends on clears its result, so a passed test never stays
    /// valid for settings it did not check.
    /// </summary>
    partial void OnBatchLimitChanged(int value) => ResetConnectionTest();
    partial void OnFolderPathChanged(string value) => ResetConnectionTest();
    partial void OnFolderFilePatternChanged(string value) => ResetConnectionTest();
    partial void OnFolderHasHeaderChanged(bool value) => ResetConnectionTest();
    partial void OnDatabaseConnectionStringChanged(string value) => ResetConnectionTest();
    partial void OnDatabaseClaimChanged(ClaimMode value) => ResetConnectionTest();
    partial void OnDatabaseSelectSqlChanged(string value) => ResetConnectionTest();
    /// <summary>
    /// The key and watermark columns affect only validation, not the connection test, so the test
    /// result is kept.
    /// </summary>
    partial void OnDatabaseRowKeyColumnChanged(string value) => RefreshValidation();
    partial void OnDatabaseWatermarkColumnChanged(string value) => RefreshValidation();
    partial void OnTcpPortChanged(int value) => ResetConnectionTest();
    partial void OnTcpFramingChanged(MessageFraming value) => ResetConnectionTest();
    partial void OnTcpFramingValueChanged(string value) => ResetConnectionTest();
    partial void OnRetriesChanged(int value) => RefreshValidation();
    partial void OnRetryDelaySecondsChanged(int value) => RefreshValidation();
    partial void OnStopAfterConsecutiveFailuresChanged(int value) => RefreshValidation();

    partial void OnTemplateRootChanged(string value)
    {
        RefreshValidation();
        _ = RefreshTemplateFilesAsync();
    }

    partial void OnDataModeChanged(DataMode value) => RefreshValidation();
    partial void OnMaxCopiesChanged(int value) => RefreshValidation();
    partial void OnFilterEnabledChanged(bool value) => OnFilterConditionChanged();
    partial void OnPrintConfirmationChanged(PrintConfirmation value) => RefreshValidation();
    partial void OnPrintWaitSecondsChanged(int value) => RefreshValidation();
}
