using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace ZaltaNor.Automation.App.Resources;

/// <summary>
/// Facade over the <see cref="ResourceManager"/> for <c>Strings.resx</c>.
/// UI strings resolve through here, so switching cultures is a single
/// assignment to <see cref="CurrentCulture"/>.
/// </summary>
public sealed class Strings : INotifyPropertyChanged
{
    /// <summary>
    /// The constructor is private so that `Instance` stays the only object. A second instance would
    /// have its own `PropertyChanged` that `NotifyLanguageChanged` never raises.
    /// </summary>
    private Strings()
    {
    }

    /// <summary>
    /// The base name must match the manifest name of the embedded `Strings.resx`, which is the
    /// default namespace plus folder plus file name. If the file or namespace moves without this
    /// string changing, lookups find no resource set. The resource manager then throws
    /// `MissingManifestResourceException` instead of returning placeholders.
    /// </summary>
    private static readonly ResourceManager _resourceManager =
        new("ZaltaNor.Automation.App.Resources.Strings", typeof(Strings).Assembly);

    /// <summary>
    /// The UI culture is read once, when the type is first touched, and from whichever thread
    /// touches it first. Changing `CultureInfo.CurrentUICulture` after that has no effect on
    /// lookups; only the `CurrentCulture` setter does.
    /// </summary>
    private static CultureInfo _currentCulture = CultureInfo.CurrentUICulture;

    /// <summary>
    /// This is declared after `_resourceManager` and `_currentCulture`, and static initializers run
    /// in textual order. Both fields are therefore set before any code can reach the instance. This
    /// is the only instance, and it is the one XAML binds to, so it is also the only object whose
    /// `PropertyChanged` reaches the UI.
    /// </summary>
    public static readonly Strings Instance = new();

    /// <remarks>
    /// Whoever changes <see cref="CurrentCulture"/> at runtime must raise it on
    /// <see cref="Instance"/> so a live UI re-reads the indexer binding.
    /// </remarks>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raises <see cref="PropertyChanged"/> for the indexer, so XAML
    /// <c>{Binding Source={x:Static resources:Strings.Instance}, Path=[Key]}</c>
    /// bindings refresh after this class's lookups start returning a new
    /// culture's text.</summary>
    public static void NotifyLanguageChanged() =>
        Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs("Item[]"));

    /// <summary>The culture all lookups resolve against. Defaults to the
    /// current UI culture.</summary>
    public static CultureInfo CurrentCulture
    {
        get => _currentCulture;
        // Assigning here only changes what later lookups return. It raises no event, so the caller
        // has to follow it with `NotifyLanguageChanged` or already-rendered text stays in the old
        // language. Null is rejected so `Get` never passes a null culture to the resource manager.
        set => _currentCulture = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// The translation for <paramref name="key"/>, or a visible
    /// <c>[key]</c> placeholder if the key is absent.
    /// </summary>
    public static string Get(string key)
    {
        // Null is rejected up front rather than formatted into a "[]" placeholder, so a null key
        // fails at the call site instead of showing up as odd text.
        ArgumentNullException.ThrowIfNull(key);
        // `GetString` walks the culture's fallback chain, for example "de-AT", then "de", then the
        // neutral resources. It returns null only when no level has the key. That null becomes a
        // visible placeholder instead of an empty label, so `Get("Main_Reload")` with the key
        // missing everywhere yields "[Main_Reload]". A key that exists with an empty value is
        // returned as empty, not as a placeholder.
        return _resourceManager.GetString(key, _currentCulture) is { } value
            ? value
            : $"[{key}]";
    }

    /// <summary>
    /// WPF bindings need an instance to bind a path to, so the indexer exists on the singleton even
    /// though all lookup state is static. `Path=[Key]` resolves here, and only bindings through
    /// this indexer see the "Item[]" change notification.
    /// </summary>
    public string this[string key] => Get(key);

    /// <summary>
    /// Each property name repeats its key as a string literal. A typo in the literal still compiles
    /// and only shows up at runtime as a "[Key]" placeholder. Each read performs a fresh lookup
    /// against the current culture, so nothing here is cached across a language change.
    /// </summary>
    public static string App_Title => Get("App_Title");
    public static string Common_Install => Get("Common_Install");
    public static string Common_Start => Get("Common_Start");
    public static string Common_Stop => Get("Common_Stop");
    public static string Common_Uninstall => Get("Common_Uninstall");
    public static string Common_Edit => Get("Common_Edit");
    public static string Common_Continue => Get("Common_Continue");
    public static string Common_Delete => Get("Common_Delete");
    public static string Common_Remove => Get("Common_Remove");
    public static string Common_Search => Get("Common_Search");
    public static string Search_Hint => Get("Search_Hint");
    public static string Log_NewestFirst => Get("Log_NewestFirst");
    public static string Log_Copy => Get("Log_Copy");
    public static string Log_CopyAll => Get("Log_CopyAll");
    public static string Main_Language => Get("Main_Language");
    public static string Main_ServiceHeading => Get("Main_ServiceHeading");
    public static string Main_StatusLabel => Get("Main_StatusLabel");
    public static string Main_AccountLabel => Get("Main_AccountLabel");
    public static string Main_ProfilesLabel => Get("Main_ProfilesLabel");
    public static string Main_NewProfile => Get("Main_NewProfile");
    public static string Main_Reload => Get("Main_Reload");
    public static string Main_StartAll => Get("Main_StartAll");
    public static string Main_StopAll => Get("Main_StopAll");
    public static string Main_RefreshHistory => Get("Main_RefreshHistory");
    public static string Tab_Profiles => Get("Tab_Profiles");
    public static string Tab_History => Get("Tab_History");
    public static string Tab_Log => Get("Tab_Log");
    public static string Main_DraftsHeading => Get("Main_DraftsHeading");
    public static string Grid_Profile => Get("Grid_Profile");
    public static string Grid_Trigger => Get("Grid_Trigger");
    public static string Grid_State => Get("Grid_State");
    public static string Grid_Printed => Get("Grid_Printed");
    public static string Grid_Failed => Get("Grid_Failed");
    public static string Grid_ManagedByService => Get("Grid_ManagedByService");
    public static string History_When => Get("History_When");
    public static string History_Batch => Get("History_Batch");
    public static string History_Row => Get("History_Row");
    public static string History_Printer => Get("History_Printer");
    public static string History_ErrorCode => Get("History_ErrorCode");
    public static string Trigger_Folder => Get("Trigger_Folder");
    public static string Trigger_Database => Get("Trigger_Database");
    public static string Trigger_Tcp => Get("Trigger_Tcp");
    public static string Trigger_Http => Get("Trigger_Http");
    public static string Trigger_Schedule => Get("Trigger_Schedule");
    public static string State_StoppedInitial => Get("State_StoppedInitial");
    public static string Draft_Unnamed => Get("Draft_Unnamed");
    public static string Notice_NoProfiles => Get("Notice_NoProfiles");
    public static string Notice_LoadFailed => Get("Notice_LoadFailed");
    public static string Notice_ProfileSaved => Get("Notice_ProfileSaved");
    public static string Notice_ServiceInstalled => Get("Notice_ServiceInstalled");
    public static string Notice_ServiceUninstalled => Get("Notice_ServiceUninstalled");
    public static string Notice_ServiceStarted => Get("Notice_ServiceStarted");
    public static string Notice_ServiceStopped => Get("Notice_ServiceStopped");
    public static string Notice_ElevationDenied => Get("Notice_ElevationDenied");
    public static string Notice_ElevationFailed => Get("Notice_ElevationFailed");
    public static string Notice_ServiceHostMissing => Get("Notice_ServiceHostMissing");
    /// <summary>
    /// Keys ending in "Format" are presumably passed to a formatting call by their users. When such
    /// a key is missing, the "[Key]" placeholder comes back without format items, so the arguments
    /// are dropped and none of them appear in the text.
    /// </summary>
    public static string Notice_ElevatedExitCode => Get("Notice_ElevatedExitCode");
    public static string Encoding_Auto => Get("Encoding_Auto");
    public static string Encoding_Utf8Default => Get("Encoding_Utf8Default");
    public static string Encoding_CentralEuropean => Get("Encoding_CentralEuropean");
    public static string Encoding_WesternEuropean => Get("Encoding_WesternEuropean");
    public static string Encoding_Custom => Get("Encoding_Custom");
    public static string BrowseTemplateRootDialogTitle => Get("BrowseTemplateRootDialogTitle");
    public static string ProfileState_Waiting => Get("ProfileState_Waiting");
    public static string History_Message => Get("History_Message");
    public static string History_Steps => Get("History_Steps");
    public static string History_Input => Get("History_Input");
    public static string History_NoSelection => Get("History_NoSelection");
    public static string History_AttemptsFormat => Get("History_AttemptsFormat");
    public static string History_InputPruned => Get("History_InputPruned");
    public static string Confirm_UninstallService => Get("Confirm_UninstallService");
    public static string ProfileFile_Filter => Get("ProfileFile_Filter");
    public static string Export_DialogTitle => Get("Export_DialogTitle");
    public static string Import_DialogTitle => Get("Import_DialogTitle");
    public static string Import_ConflictFormat => Get("Import_ConflictFormat");
    public static string Import_CopyNameFormat => Get("Import_CopyNameFormat");
    public static string Import_CopyNameNumberedFormat => Get("Import_CopyNameNumberedFormat");
    public static string Notice_SelectProfileToExport => Get("Notice_SelectProfileToExport");
    public static string Notice_ProfileExported => Get("Notice_ProfileExported");
    /// <summary>
    /// This is an ordinary lookup like the others. Whatever this notice says about connection
    /// strings, the text comes entirely from the resource file.
    /// </summary>
    public static string Notice_ExportContainsConnectionString => Get("Notice_ExportContainsConnectionString");
    public static string Notice_ExportFailed => Get("Notice_ExportFailed");
    public static string Notice_ImportFailed => Get("Notice_ImportFailed");
    public static string Notice_ProfileImported => Get("Notice_ProfileImported");
    public static string Summary_NotSet => Get("Summary_NotSet");
    public static string Summary_ColumnFormat => Get("Summary_ColumnFormat");
    public static string Summary_ConstFormat => Get("Summary_ConstFormat");
    public static string Summary_ExprFormat => Get("Summary_ExprFormat");
    public static string Summary_RuleFormat => Get("Summary_RuleFormat");
    public static string Summary_OtherwiseFormat => Get("Summary_OtherwiseFormat");
    public static string Summary_ConditionFormat => Get("Summary_ConditionFormat");
    public static string Summary_UnaryConditionFormat => Get("Summary_UnaryConditionFormat");
    public static string Summary_AdjustmentsFormat => Get("Summary_AdjustmentsFormat");
    public static string Summary_AdjustTrim => Get("Summary_AdjustTrim");
    public static string Summary_AdjustFileName => Get("Summary_AdjustFileName");
    public static string Summary_AdjustExtensionFormat => Get("Summary_AdjustExtensionFormat");
    public static string Summary_AdjustUpper => Get("Summary_AdjustUpper");
    public static string Summary_AdjustLower => Get("Summary_AdjustLower");
    public static string Summary_DefaultFormat => Get("Summary_DefaultFormat");
    public static string Summary_CounterFormat => Get("Summary_CounterFormat");
    public static string Summary_AllRows => Get("Summary_AllRows");
    public static string Summary_DataRemainingFormat => Get("Summary_DataRemainingFormat");
    public static string Summary_DataPairFormat => Get("Summary_DataPairFormat");
    public static string Summary_FolderFormat => Get("Summary_FolderFormat");
    public static string Summary_DatabaseFormat => Get("Summary_DatabaseFormat");
    public static string Summary_TcpFormat => Get("Summary_TcpFormat");
    public static string TestBatch_NoFilesFormat => Get("TestBatch_NoFilesFormat");
    public static string Headless_StartFormat => Get("Headless_StartFormat");
    public static string Headless_ProfileLoadFailedFormat => Get("Headless_ProfileLoadFailedFormat");
    public static string Headless_LoadedFormat => Get("Headless_LoadedFormat");
    public static string Preview_NoSample => Get("Preview_NoSample");
    public static string Preview_Empty => Get("Preview_Empty");
    public static string Condition_UnreadableFormat => Get("Condition_UnreadableFormat");
    public static string Condition_NeedColumnFormat => Get("Condition_NeedColumnFormat");
    public static string Condition_ColumnUnsupportedFormat => Get("Condition_ColumnUnsupportedFormat");
    public static string Rule_NeedThenFormat => Get("Rule_NeedThenFormat");
    public static string Filter_PreviewPasses => Get("Filter_PreviewPasses");
    public static string Filter_PreviewSkipped => Get("Filter_PreviewSkipped");
    public static string Filter_SlotName => Get("Filter_SlotName");
    public static string ServiceState_Checking => Get("ServiceState_Checking");
    public static string ServiceState_NotInstalled => Get("ServiceState_NotInstalled");
    public static string ServiceState_Stopped => Get("ServiceState_Stopped");
    public static string ServiceState_Running => Get("ServiceState_Running");
    public static string ServiceState_Other => Get("ServiceState_Other");
    public static string ProfileState_Running => Get("ProfileState_Running");
    public static string ProfileState_Starting => Get("ProfileState_Starting");
    public static string ProfileState_Faulted => Get("ProfileState_Faulted");
    public static string ProfileState_Stopped => Get("ProfileState_Stopped");
    public static string Wizard_TitleFormat => Get("Wizard_TitleFormat");
    public static string Wizard_Cancel => Get("Wizard_Cancel");
    public static string Wizard_SaveDraft => Get("Wizard_SaveDraft");
    public static string Wizard_Back => Get("Wizard_Back");
    public static string Wizard_Next => Get("Wizard_Next");
    public static string Wizard_FinishSave => Get("Wizard_FinishSave");
    /// <summary>
    /// The step keys are numbered one through seven. Adding a wizard step means adding both the
    /// resource entry and a property here, because nothing derives these from a step count.
    /// </summary>
    public static string WizardStep_1 => Get("WizardStep_1");
    public static string WizardStep_2 => Get("WizardStep_2");
    public static string WizardStep_3 => Get("WizardStep_3");
    public static string WizardStep_4 => Get("WizardStep_4");
    public static string WizardStep_5 => Get("WizardStep_5");
    public static string WizardStep_6 => Get("WizardStep_6");
    public static string WizardStep_7 => Get("WizardStep_7");
    public static string BindingEditor_Column => Get("BindingEditor_Column");
    public static string BindingEditor_Const => Get("BindingEditor_Const");
    public static string BindingEditor_Expr => Get("BindingEditor_Expr");
    public static string BindingEditor_Rules => Get("BindingEditor_Rules");
    public static string Rule_When => Get("Rule_When");
    public static string Rule_Then => Get("Rule_Then");
    public static string Rule_Add => Get("Rule_Add");
    public static string Rule_Otherwise => Get("Rule_Otherwise");
    public static string Step1_Heading => Get("Step1_Heading");
    public static string Step1_ProfileName => Get("Step1_ProfileName");
    public static string Step1_Trigger => Get("Step1_Trigger");
    public static string Step1_TriggerFolder => Get("Step1_TriggerFolder");
    public static string Step1_TriggerDatabase => Get("Step1_TriggerDatabase");
    public static string Step1_TriggerTcp => Get("Step1_TriggerTcp");
    public static string Step1_FolderPath => Get("Step1_FolderPath");
    public static string Step1_Browse => Get("Step1_Browse");
    public static string Step1_FilePattern => Get("Step1_FilePattern");
    public static string Step1_IncludeSubfolders => Get("Step1_IncludeSubfolders");
    public static string Step1_FileOrder => Get("Step1_FileOrder");
    public static string Step1_StaleAfter => Get("Step1_StaleAfter");
    public static string Step1_Encoding => Get("Step1_Encoding");
    public static string Step1_CsvDelimiter => Get("Step1_CsvDelimiter");
    public static string Step1_ConnectionString => Get("Step1_ConnectionString");
    public static string Step1_ClaimMode => Get("Step1_ClaimMode");
    public static string Step1_SelectSql => Get("Step1_SelectSql");
    public static string Step1_RowKeyColumn => Get("Step1_RowKeyColumn");
    public static string Step1_WatermarkColumn => Get("Step1_WatermarkColumn");
    public static string Step1_OnSuccessSql => Get("Step1_OnSuccessSql");
    public static string Step1_OnFailureSql => Get("Step1_OnFailureSql");
    public static string Step1_PollSeconds => Get("Step1_PollSeconds");
    public static string Step1_TcpPort => Get("Step1_TcpPort");
    public static string Step1_MessageFraming => Get("Step1_MessageFraming");
    public static string Step1_FramingValue => Get("Step1_FramingValue");
    public static string Step1_TcpEncoding => Get("Step1_TcpEncoding");
    public static string Step1_BatchLimit => Get("Step1_BatchLimit");
    public static string Step1_TestConnection => Get("Step1_TestConnection");
    public static string Step1_Testing => Get("Step1_Testing");
    public static string Step2_Heading => Get("Step2_Heading");
    public static string Step2_LoadData => Get("Step2_LoadData");
    public static string Step2_CancelWait => Get("Step2_CancelWait");
    public static string Step2_Loading => Get("Step2_Loading");
    public static string Step3_Heading => Get("Step3_Heading");
    public static string Step3_TemplateRoot => Get("Step3_TemplateRoot");
    public static string Step3_CounterRangeEnabled => Get("Step3_CounterRangeEnabled");
    public static string Step3_MaxCopies => Get("Step3_MaxCopies");
    public static string Step3_RemainingLabel => Get("Step3_RemainingLabel");
    public static string Step3_ModeRemaining => Get("Step3_ModeRemaining");
    public static string Step3_ModeListed => Get("Step3_ModeListed");
    /// <summary>
    /// Entries named as prefixes and suffixes are lookups like any other. Any spacing between them
    /// and the value they surround must come from the resource text or from the caller.
    /// </summary>
    public static string Step3_RemainingPreviewPrefix => Get("Step3_RemainingPreviewPrefix");
    public static string Grid_Placeholder => Get("Grid_Placeholder");
    public static string Grid_SourceColumn => Get("Grid_SourceColumn");
    public static string Step3_AddRow => Get("Step3_AddRow");
    public static string Step4_Heading => Get("Step4_Heading");
    public static string Step4_RefreshPrinters => Get("Step4_RefreshPrinters");
    public static string Step4_PrinterHint => Get("Step4_PrinterHint");
    public static string Step4_AliasesLabel => Get("Step4_AliasesLabel");
    public static string Grid_AliasFrom => Get("Grid_AliasFrom");
    public static string Grid_AliasTo => Get("Grid_AliasTo");
    public static string Step4_AddAlias => Get("Step4_AddAlias");
    public static string Step4_ArchivePdf => Get("Step4_ArchivePdf");
    public static string Step4_RequireReprintComment => Get("Step4_RequireReprintComment");
    public static string Step5_Heading => Get("Step5_Heading");
    public static string Step5_Retries => Get("Step5_Retries");
    public static string Step5_RetryDelay => Get("Step5_RetryDelay");
    public static string Step5_ContinueOnRowFailure => Get("Step5_ContinueOnRowFailure");
    public static string Step5_StopAfterFailures => Get("Step5_StopAfterFailures");
    public static string Step6_Heading => Get("Step6_Heading");
    public static string Step6_RunTest => Get("Step6_RunTest");
    public static string Step6_Running => Get("Step6_Running");
    public static string Grid_RowKey => Get("Grid_RowKey");
    public static string Grid_Outcome => Get("Grid_Outcome");
    public static string Grid_Template => Get("Grid_Template");
    public static string Grid_Printer => Get("Grid_Printer");
    public static string Grid_Copies => Get("Grid_Copies");
    public static string Grid_CounterRange => Get("Grid_CounterRange");
    public static string Grid_Data => Get("Grid_Data");
    public static string Grid_Message => Get("Grid_Message");
    public static string Step7_Heading => Get("Step7_Heading");
    public static string Step7_Enabled => Get("Step7_Enabled");
    public static string Step7_NamePrefix => Get("Step7_NamePrefix");
    public static string Step7_TriggerPrefix => Get("Step7_TriggerPrefix");
    public static string Step7_BatchLimitPrefix => Get("Step7_BatchLimitPrefix");
    public static string Step7_MappingHeading => Get("Step7_MappingHeading");
    public static string Step7_TemplateModePrefix => Get("Step7_TemplateModePrefix");
    public static string Step7_PrinterModePrefix => Get("Step7_PrinterModePrefix");
    public static string Step7_MaxCopiesPrefix => Get("Step7_MaxCopiesPrefix");
    public static string Step7_ErrorHandlingHeading => Get("Step7_ErrorHandlingHeading");
    public static string Step7_RetriesPrefix => Get("Step7_RetriesPrefix");
    public static string Step7_RetriesSuffix => Get("Step7_RetriesSuffix");
    public static string Step7_StopAfterPrefix => Get("Step7_StopAfterPrefix");
    public static string Step7_StopAfterSuffix => Get("Step7_StopAfterSuffix");
    public static string Step7_LastTestHeading => Get("Step7_LastTestHeading");
    public static string Step7_SaveHint => Get("Step7_SaveHint");
    public static string BindingSlot_Template => Get("BindingSlot_Template");
    public static string BindingSlot_Printer => Get("BindingSlot_Printer");
    public static string BindingSlot_Copies => Get("BindingSlot_Copies");
    public static string BindingSlot_CounterFrom => Get("BindingSlot_CounterFrom");
    public static string BindingSlot_CounterTo => Get("BindingSlot_CounterTo");
    public static string SaveDraftFailedFormat => Get("SaveDraftFailedFormat");
    public static string ValidateStep6NotRun => Get("ValidateStep6NotRun");
    public static string BrowseFolderDialogTitle => Get("BrowseFolderDialogTitle");
    public static string TriggerUnsupportedFormat => Get("TriggerUnsupportedFormat");
    public static string TestFolder_EmptyPath => Get("TestFolder_EmptyPath");
    public static string TestFolder_OkFormat => Get("TestFolder_OkFormat");
    public static string TestFolder_FailFormat => Get("TestFolder_FailFormat");
    public static string TestDatabase_EmptyConnectionString => Get("TestDatabase_EmptyConnectionString");
    public static string TestDatabase_Ok => Get("TestDatabase_Ok");
    public static string TestDatabase_FailFormat => Get("TestDatabase_FailFormat");
    public static string TestTcp_OkFormat => Get("TestTcp_OkFormat");
    public static string TestTcp_FailFormat => Get("TestTcp_FailFormat");
    public static string ValidateDetection_NoName => Get("ValidateDetection_NoName");
    public static string ValidateDetection_NotTested => Get("ValidateDetection_NotTested");
    public static string LoadFolderSample_DialogTitle => Get("LoadFolderSample_DialogTitle");
    public static string LoadFolderSample_FilterData => Get("LoadFolderSample_FilterData");
    public static string LoadFolderSample_FilterAllFiles => Get("LoadFolderSample_FilterAllFiles");
    public static string DataStep_ReadFailedFormat => Get("DataStep_ReadFailedFormat");
    public static string AutoDetectedEncoding => Get("AutoDetectedEncoding");
    public static string AutoDetectedDelimiter => Get("AutoDetectedDelimiter");
    public static string FolderSampleDescriptionFormat => Get("FolderSampleDescriptionFormat");
    public static string DatabaseSampleDescriptionFormat => Get("DatabaseSampleDescriptionFormat");
    public static string TcpSample_Nothing => Get("TcpSample_Nothing");
    public static string TcpSampleDescriptionFormat => Get("TcpSampleDescriptionFormat");
    public static string ValidateData_NotLoaded => Get("ValidateData_NotLoaded");
    public static string ValidateMapping_NoListedColumns => Get("ValidateMapping_NoListedColumns");
    public static string ValidateMapping_DuplicatePlaceholderFormat => Get("ValidateMapping_DuplicatePlaceholderFormat");
    public static string Printers_NoneInstalled => Get("Printers_NoneInstalled");
    public static string Printers_FoundFormat => Get("Printers_FoundFormat");
    public static string Printers_LoadFailedFormat => Get("Printers_LoadFailedFormat");
    public static string TestNote_Folder => Get("TestNote_Folder");
    public static string TestNote_Database => Get("TestNote_Database");
    public static string TestNote_Tcp => Get("TestNote_Tcp");
    public static string TestBatch_NoRows => Get("TestBatch_NoRows");
    public static string TestBatch_NoTcpSample => Get("TestBatch_NoTcpSample");
    public static string TestSummary_Empty => Get("TestSummary_Empty");
    public static string TestSummary_Format => Get("TestSummary_Format");
    public static string TestRun_MappingInvalidFormat => Get("TestRun_MappingInvalidFormat");
    public static string TestRun_FailedFormat => Get("TestRun_FailedFormat");
    public static string BindingEditor_NeedColumnFormat => Get("BindingEditor_NeedColumnFormat");
    public static string BindingEditor_NeedConstFormat => Get("BindingEditor_NeedConstFormat");
    public static string BindingEditor_NeedExprFormat => Get("BindingEditor_NeedExprFormat");
    public static string BindingEditor_NeedRuleFormat => Get("BindingEditor_NeedRuleFormat");
    public static string Outcome_Mapped => Get("Outcome_Mapped");
    public static string Outcome_Skipped => Get("Outcome_Skipped");
    public static string Outcome_Failed => Get("Outcome_Failed");
    public static string Tcp_UnknownSender => Get("Tcp_UnknownSender");
    public static string Tcp_UnknownEncodingFormat => Get("Tcp_UnknownEncodingFormat");
    public static string Database_NoConnectionFromFactory => Get("Database_NoConnectionFromFactory");
}
