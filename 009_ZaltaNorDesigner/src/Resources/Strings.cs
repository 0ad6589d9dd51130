/*
 * Looks up localized UI text from the assembly's embedded resources through one shared
 * ResourceManager. The culture it uses is held in its own static field, not taken from the thread.
 * Callers read text either through the static named properties, each of which passes its own name
 * as the key, or through the indexer on the singleton Instance, which XAML binds to by key.
 * Switching language takes two steps in this order: set CurrentCulture, then call
 * NotifyLanguageChanged so that indexer bindings read their text again. Nothing in the class
 * signals a change for the static properties.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace ZaltaNor.Designer.Resources;

/// <summary>
/// Type-safe access to resource strings. A missing key yields the key
/// itself in square brackets.
/// </summary>
public sealed class Strings : INotifyPropertyChanged
{
    /// <summary>
    /// The one instance, exposed so XAML can bind to its indexer and receive its change event. Its
    /// empty constructor touches none of the static fields, so creating it before the fields below
    /// are set has no effect on them.
    /// </summary>
    public static readonly Strings Instance = new Strings();
    /// <summary>
    /// Resolves the embedded resources whose root name is ZaltaNor.Designer.Resources.Strings in
    /// this class's assembly. If that name matches no embedded resource, lookups throw
    /// MissingManifestResourceException instead of returning null.
    /// </summary>
    private static readonly ResourceManager _resourceManager = new("ZaltaNor.Designer.Resources.Strings", typeof(Strings).Assembly);
    /// <summary>
    /// Private, so every indexer binding goes through Instance, the only object
    /// NotifyLanguageChanged raises the event on.
    /// </summary>
    private Strings() { }

    /// <summary>
    /// Taken once from the thread's UI culture when the type is first used. After that only the
    /// CurrentCulture setter changes it, so later changes to CultureInfo.CurrentUICulture do not
    /// alter lookups.
    /// </summary>
    private static CultureInfo _currentCulture = CultureInfo.CurrentUICulture;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// WPF treats the property name "Item[]" as a change of the indexer. Every binding such as
    /// Path=[App_Title] on Instance therefore reads its text again through Get.
    /// </summary>
    public static void NotifyLanguageChanged() => Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs("Item[]"));

    public static CultureInfo CurrentCulture
    {
        get => _currentCulture;
        // Null throws, so Get and Format always have a culture. Setting the value sends no
        // notification, so call NotifyLanguageChanged afterwards or bound text stays in the old
        // language.
        set => _currentCulture = value ?? throw new ArgumentNullException(nameof(value));
    }

    public static string Get(string key)
    {
        // A null key fails here with ArgumentNullException and never reaches the ResourceManager.
        ArgumentNullException.ThrowIfNull(key, nameof(key));
        // The lookup falls back from the specific culture to its parent and then to the neutral
        // resources. For example, de-CH tries de-CH, then de, then neutral. A null result means no
        // level has the key.
        var text = _resourceManager.GetString(key, _currentCulture);
        return text ?? $"[{key}]";
    }

    /// <summary>
    /// Lets XAML bind by key on Instance, for example Path=[Menu_File]. This is the path that
    /// NotifyLanguageChanged refreshes. It also reaches keys that have no named property below.
    /// </summary>
    public string this[string key] => Get(key);

    /// <summary>The text of <paramref name="key"/> with its {0}, {1}... filled in.</summary>
    public static string Format(string key, params object?[] args) => string.Format(_currentCulture, Get(key), args);

    /// <summary>
    /// Each named property looks up its key on every read, and that key is its own name through
    /// nameof. Renaming a property therefore renames the resource key it needs, and a mismatch
    /// shows up only at run time. These properties return the raw text, so text with {0}-style
    /// placeholders goes through Format, which fills them using the current culture.
    /// </summary>
    public static string App_Title => Get(nameof(App_Title));
    public static string Menu_ExportZpl => Get(nameof(Menu_ExportZpl));
    public static string Menu_ExportDriverData => Get(nameof(Menu_ExportDriverData));
    /// <summary>
    /// Menu and toolbar print-preview captions are separate keys, each resolved on its own.
    /// </summary>
    public static string Menu_PrintPreview => Get(nameof(Menu_PrintPreview));
    public static string Menu_ToggleTheme => Get(nameof(Menu_ToggleTheme));
    public static string Menu_Language => Get(nameof(Menu_Language));
    public static string Menu_Alignment => Get(nameof(Menu_Alignment));
    /// <summary>
    /// Menu_DataPreview and Menu_Data_Preview, further down, are different keys, each with its own
    /// resource entry.
    /// </summary>
    public static string Menu_DataPreview => Get(nameof(Menu_DataPreview));
    public static string Toolbar_PrintPreview => Get(nameof(Toolbar_PrintPreview));
    public static string Toolbar_Zoom => Get(nameof(Toolbar_Zoom));
    public static string Toolbar_CloseTab => Get(nameof(Toolbar_CloseTab));
    public static string Panel_Tools => Get(nameof(Panel_Tools));
    public static string Panel_Objects => Get(nameof(Panel_Objects));
    public static string Panel_Properties => Get(nameof(Panel_Properties));
    public static string Canvas_EmptyHint => Get(nameof(Canvas_EmptyHint));
    public static string ColorPicker_Title => Get(nameof(ColorPicker_Title));
    public static string ColorPicker_CustomColor => Get(nameof(ColorPicker_CustomColor));
    public static string Validation_InvalidValue => Get(nameof(Validation_InvalidValue));
    public static string Validation_RequiredField => Get(nameof(Validation_RequiredField));
    public static string Validation_MustBeNumber => Get(nameof(Validation_MustBeNumber));
    public static string Validation_MustBeDate => Get(nameof(Validation_MustBeDate));
    public static string Validation_CounterValue => Get(nameof(Validation_CounterValue));
    public static string Validation_CounterStep => Get(nameof(Validation_CounterStep));
    public static string Validation_CounterPadding => Get(nameof(Validation_CounterPadding));
    public static string Trial_Title => Get(nameof(Trial_Title));
    public static string Trial_RdpBlocked => Get(nameof(Trial_RdpBlocked));
    public static string Trial_Expired => Get(nameof(Trial_Expired));
    public static string Trial_DaysRemaining => Get(nameof(Trial_DaysRemaining));
    public static string Trial_Day1 => Get(nameof(Trial_Day1));
    public static string Trial_Days2to4 => Get(nameof(Trial_Days2to4));
    public static string Trial_Days5plus => Get(nameof(Trial_Days5plus));
    public static string Data_Number => Get(nameof(Data_Number));

    // Menüs
    public static string Menu_File => Get(nameof(Menu_File));
    /// <summary>
    /// Each menu group pairs a top-level caption key, here Menu_File, with one key per item whose
    /// name starts with that caption key.
    /// </summary>
    public static string Menu_File_New => Get(nameof(Menu_File_New));
    public static string Menu_File_Open => Get(nameof(Menu_File_Open));
    public static string Menu_File_OpenTemplate => Get(nameof(Menu_File_OpenTemplate));
    public static string Menu_File_Save => Get(nameof(Menu_File_Save));
    public static string Menu_File_SaveAs => Get(nameof(Menu_File_SaveAs));
    public static string Menu_File_Export_PDF => Get(nameof(Menu_File_Export_PDF));
    public static string Menu_File_Print => Get(nameof(Menu_File_Print));
    public static string Menu_File_Exit => Get(nameof(Menu_File_Exit));

    public static string Menu_Edit => Get(nameof(Menu_Edit));
    public static string Menu_Edit_Undo => Get(nameof(Menu_Edit_Undo));
    public static string Menu_Edit_Redo => Get(nameof(Menu_Edit_Redo));
    public static string Menu_Edit_Cut => Get(nameof(Menu_Edit_Cut));
    public static string Menu_Edit_Copy => Get(nameof(Menu_Edit_Copy));
    public static string Menu_Edit_Paste => Get(nameof(Menu_Edit_Paste));
    public static string Menu_Edit_Delete => Get(nameof(Menu_Edit_Delete));
    public static string Menu_Edit_SelectAll => Get(nameof(Menu_Edit_SelectAll));

    public static string Menu_View => Get(nameof(Menu_View));
    public static string Menu_View_ZoomIn => Get(nameof(Menu_View_ZoomIn));
    public static string Menu_View_ZoomOut => Get(nameof(Menu_View_ZoomOut));
    public static string Menu_View_ZoomFit => Get(nameof(Menu_View_ZoomFit));
    public static string Menu_View_Grid => Get(nameof(Menu_View_Grid));
    public static string Menu_View_Rulers => Get(nameof(Menu_View_Rulers));
    public static string Menu_View_Snapping => Get(nameof(Menu_View_Snapping));

    public static string Menu_Tools => Get(nameof(Menu_Tools));
    public static string Menu_Tools_AlignLeft => Get(nameof(Menu_Tools_AlignLeft));
    public static string Menu_Tools_AlignCenter => Get(nameof(Menu_Tools_AlignCenter));
    public static string Menu_Tools_AlignRight => Get(nameof(Menu_Tools_AlignRight));
    public static string Menu_Tools_AlignTop => Get(nameof(Menu_Tools_AlignTop));
    public static string Menu_Tools_AlignMiddle => Get(nameof(Menu_Tools_AlignMiddle));
    public static string Menu_Tools_AlignBottom => Get(nameof(Menu_Tools_AlignBottom));
    public static string Menu_Tools_DistributeH => Get(nameof(Menu_Tools_DistributeH));
    public static string Menu_Tools_DistributeV => Get(nameof(Menu_Tools_DistributeV));
    public static string Menu_Tools_Rotate90 => Get(nameof(Menu_Tools_Rotate90));
    public static string Menu_Tools_Rotate180 => Get(nameof(Menu_Tools_Rotate180));
    public static string Menu_Tools_Rotate270 => Get(nameof(Menu_Tools_Rotate270));

    public static string Menu_Data => Get(nameof(Menu_Data));
    public static string Menu_Data_Configure => Get(nameof(Menu_Data_Configure));
    public static string Menu_Data_Preview => Get(nameof(Menu_Data_Preview));
    public static string Menu_Data_Counter => Get(nameof(Menu_Data_Counter));

    // Toolbox
    public static string Toolbox_Select => Get(nameof(Toolbox_Select));
    public static string Toolbox_Text => Get(nameof(Toolbox_Text));
    public static string Toolbox_RichText => Get(nameof(Toolbox_RichText));
    public static string Toolbox_Barcode => Get(nameof(Toolbox_Barcode));
    public static string Toolbox_Shape => Get(nameof(Toolbox_Shape));
    public static string Toolbox_Image => Get(nameof(Toolbox_Image));
    public static string Toolbox_Line => Get(nameof(Toolbox_Line));

    // Properties
    public static string Properties_Title => Get(nameof(Properties_Title));
    public static string Properties_Position => Get(nameof(Properties_Position));
    public static string Properties_Size => Get(nameof(Properties_Size));
    public static string Properties_Rotation => Get(nameof(Properties_Rotation));
    public static string Properties_Font => Get(nameof(Properties_Font));
    public static string Properties_Color => Get(nameof(Properties_Color));
    public static string Properties_Content => Get(nameof(Properties_Content));
    public static string Properties_BarcodeType => Get(nameof(Properties_BarcodeType));
    public static string Properties_ShowHumanReadable => Get(nameof(Properties_ShowHumanReadable));
    public static string Properties_Stroke => Get(nameof(Properties_Stroke));
    public static string Properties_Fill => Get(nameof(Properties_Fill));

    // Status
    public static string Status_Ready => Get(nameof(Status_Ready));
    public static string Status_Modified => Get(nameof(Status_Modified));
    public static string Status_Zoom => Get(nameof(Status_Zoom));
    public static string Status_Position => Get(nameof(Status_Position));
    public static string Status_Size => Get(nameof(Status_Size));

    // Dialoge
    public static string Dialog_OK => Get(nameof(Dialog_OK));
    public static string Dialog_Cancel => Get(nameof(Dialog_Cancel));
    public static string Dialog_Yes => Get(nameof(Dialog_Yes));
    public static string Dialog_No => Get(nameof(Dialog_No));
    public static string Dialog_SaveChanges => Get(nameof(Dialog_SaveChanges));
    public static string Dialog_SaveChanges_Title => Get(nameof(Dialog_SaveChanges_Title));
    public static string Dialog_Error => Get(nameof(Dialog_Error));
    public static string Dialog_Confirm => Get(nameof(Dialog_Confirm));

    public static string Document_DefaultName => Get(nameof(Document_DefaultName));

    // Datei-Dialoge
    public static string Dialog_Open_Title => Get(nameof(Dialog_Open_Title));
    public static string Dialog_OpenTemplate_Title => Get(nameof(Dialog_OpenTemplate_Title));
    public static string Dialog_Save_Title => Get(nameof(Dialog_Save_Title));
    public static string Dialog_ExportPdf_Title => Get(nameof(Dialog_ExportPdf_Title));
    public static string Filter_Lpx => Get(nameof(Filter_Lpx));
    public static string Filter_Pdf => Get(nameof(Filter_Pdf));

    // Status-Texte
    public static string Status_NewDocument => Get(nameof(Status_NewDocument));
    /// <summary>
    /// Status texts are plain strings at the moment they are read. A text already shown keeps its
    /// language until it is read again after a switch.
    /// </summary>
    public static string Status_Opened => Get(nameof(Status_Opened));
    public static string Status_Saving => Get(nameof(Status_Saving));
    public static string Status_Saved => Get(nameof(Status_Saved));
    public static string Status_Exporting => Get(nameof(Status_Exporting));
    public static string Status_Exported => Get(nameof(Status_Exported));
    public static string Status_Printing => Get(nameof(Status_Printing));
    public static string Status_Printed => Get(nameof(Status_Printed));
    public static string Status_UndoNotAvailable => Get(nameof(Status_UndoNotAvailable));
    public static string Status_RedoNotAvailable => Get(nameof(Status_RedoNotAvailable));
    public static string Status_Undo => Get(nameof(Status_Undo));
    public static string Status_Redo => Get(nameof(Status_Redo));
    public static string Status_Deleted => Get(nameof(Status_Deleted));
    public static string Status_Copied => Get(nameof(Status_Copied));
    public static string Status_Cut => Get(nameof(Status_Cut));
    public static string Status_Pasted => Get(nameof(Status_Pasted));
    public static string Status_NothingToPaste => Get(nameof(Status_NothingToPaste));
    public static string Status_Aligned => Get(nameof(Status_Aligned));
    public static string Error_OpenFailed => Get(nameof(Error_OpenFailed));
    public static string Error_SaveFailed => Get(nameof(Error_SaveFailed));
    public static string Error_ExportFailed => Get(nameof(Error_ExportFailed));
    public static string Error_PrintFailed => Get(nameof(Error_PrintFailed));

    public static string Status_DataSourceConfigured => Get(nameof(Status_DataSourceConfigured));
    public static string Prop_ConfigureDataSource => Get(nameof(Prop_ConfigureDataSource));
    public static string Prop_DataSourceNone => Get(nameof(Prop_DataSourceNone));
    public static string Prop_DataSourceSegments => Get(nameof(Prop_DataSourceSegments));
    public static string DsChain_Title => Get(nameof(DsChain_Title));
    public static string DsChain_SegmentsHeader => Get(nameof(DsChain_SegmentsHeader));
    public static string DsChain_DetailHeader => Get(nameof(DsChain_DetailHeader));
    public static string DsChain_NoSelection => Get(nameof(DsChain_NoSelection));
    public static string DsChain_Preview => Get(nameof(DsChain_Preview));
    public static string DsChain_Transformations => Get(nameof(DsChain_Transformations));

    // Zaehler-Dialog
    public static string Ctr_Increment => Get(nameof(Ctr_Increment));
    /// <summary>
    /// The extra spaces only line up the code. The keys are unchanged because nameof takes the bare
    /// identifier.
    /// </summary>
    public static string Ctr_Decrement   => Get(nameof(Ctr_Decrement));
    public static string Ctr_Method       => Get(nameof(Ctr_Method));
    public static string Ctr_Letters      => Get(nameof(Ctr_Letters));
    public static string Ctr_IncrementBy  => Get(nameof(Ctr_IncrementBy));
    public static string Ctr_PreserveLength => Get(nameof(Ctr_PreserveLength));
    public static string Ctr_PreviewSequence => Get(nameof(Ctr_PreviewSequence));

    // Transformationen
    public static string Tx_Suppression => Get(nameof(Tx_Suppression));
    public static string Tx_Compression => Get(nameof(Tx_Compression));
    public static string Tx_CharacterFilter => Get(nameof(Tx_CharacterFilter));
    public static string Tx_Offset => Get(nameof(Tx_Offset));
    public static string Tx_RangeCheck => Get(nameof(Tx_RangeCheck));
    public static string Tx_Truncation => Get(nameof(Tx_Truncation));
    public static string Tx_CharCount => Get(nameof(Tx_CharCount));
    public static string Tx_CharTemplate => Get(nameof(Tx_CharTemplate));
    public static string Tx_SearchReplace => Get(nameof(Tx_SearchReplace));
    public static string Tx_PrefixSuffix => Get(nameof(Tx_PrefixSuffix));
}
