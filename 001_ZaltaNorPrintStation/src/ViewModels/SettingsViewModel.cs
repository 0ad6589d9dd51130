/*
 * Backs the settings window: LoadFrom copies an AppSettings object into observable fields, the
 * user edits them, Validate checks the password pair and the scan setup, and SaveTo writes the
 * fields back, hashing a new password with SettingsLock.Create. Every change to a data-source
 * field schedules a background load of column names. Each new change cancels the pending load, and
 * a finished load fills AvailableColumns and aligns the chosen scan columns with them. The printer
 * list is rebuilt from the installed printers but always keeps the saved choice. InvalidField
 * names the single field that failed scan validation and drives the per-field highlight flags.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;
using ZaltaNor.PrintStation.Models;
using ZaltaNor.PrintStation.Resources;
using ZaltaNor.PrintStation.Services;
using Microsoft.Data.SqlClient;
using System.Threading;

namespace ZaltaNor.PrintStation.ViewModels;

// Editor zdroje dat a nastavení z AppSettings. Heslo se do něj nikdy
// nenačítá – zůstává jen příznak, že je heslo nastavené.
public sealed partial class SettingsViewModel(
	LanguageService languageService,
	IPrintService printService) : ObservableObject
{
	private readonly LanguageService _languageService = languageService;
	private readonly IPrintService _printService = printService;

	/// <summary>Klíče typů zdroje dat.</summary>
	public const string DataSourceNoneKey = "None";

	/// <summary>Klíče sekcí okna nastavení.</summary>
	public const string SectionGeneral = "General";
	public const string SectionPrinting = "Printing";
	public const string SectionData = "Data";
	public const string SectionScan = "Scan";
	public const string SectionSecurity = "Security";

	/// <summary>
	/// Checked by Validate only when a new password is typed, and passed into the too-short
	/// message, so "abc" entered twice fails with 4 in the text.
	/// </summary>
	public const int MinPasswordLength = 4;

	/// <summary>
	/// Built anew on every read, so Strings.Get returns labels in the current language; LoadFrom
	/// raises PropertyChanged for this list and for DataSourceTypes so an open view reads them
	/// again.
	/// </summary>
	public IReadOnlyList<SettingsSectionOption> Sections =>
	[
		new SettingsSectionOption(SectionGeneral, Strings.Get("Settings_SectionGeneral"), "\uE713"),
		new SettingsSectionOption(SectionPrinting, Strings.Get("Settings_SectionPrinting"), "\uE749"),
		new SettingsSectionOption(SectionData, Strings.Get("Settings_SectionData"), "\uE9D9"),
		new SettingsSectionOption(SectionScan, Strings.Get("Settings_SectionScan"), "\uEE6F"),
		new SettingsSectionOption(SectionSecurity, Strings.Get("Settings_SectionSecurity"), "\uE72E"),
	];

	/// <summary>
	/// These keys are the strings that LoadFrom, BuildDataSource and SaveTo map to DataSourceType;
	/// only the None entry has a translated label.
	/// </summary>
	public IReadOnlyList<DataSourceOption> DataSourceTypes =>
	[
		new DataSourceOption(DataSourceNoneKey, Strings.Get("Settings_DataSourceNone")),
		new DataSourceOption("CSV", "CSV"),
		new DataSourceOption("Excel", "Excel"),
		new DataSourceOption("SQL", "SQL"),
	];

	[ObservableProperty]
	private string _templateFolderPath = null!;

	/// <summary>
	/// Any value other than CSV, Excel or SQL maps to DataSourceType.None in BuildDataSource.
	/// </summary>
	[ObservableProperty]
	private string _dataSourceTypeKey = DataSourceNoneKey;

	[ObservableProperty]
	private string _dataSourceFilePath = null!;

	[ObservableProperty]
	private string _dataSourceSheetName = null!;

	[ObservableProperty]
	private string _dataSourceConnectionString = null!;

	[ObservableProperty]
	private string _dataSourceQuery = null!;

	[ObservableProperty]
	private LanguageOption? _selectedLanguage;

	/// <summary>
	/// An empty key matches the first entry ResetPrinters adds (printer from template), and SaveTo
	/// stores it as null.
	/// </summary>
	[ObservableProperty]
	private string _printerKey = "";

	[ObservableProperty]
	private bool _lockPrinter;

	/// <summary>
	/// Set only from settings.Lock in LoadFrom; SaveTo does not update it.
	/// </summary>
	[ObservableProperty]
	private bool _hasPassword;

	[ObservableProperty]
	private string _newPassword = "";

	[ObservableProperty]
	private string _confirmPassword = "";

	/// <summary>
	/// SaveTo reads this only when NewPassword is empty, so a typed password takes precedence over
	/// removal.
	/// </summary>
	[ObservableProperty]
	private bool _removePassword;

	[ObservableProperty]
	private string? _validationError;

	[ObservableProperty]
	private string _section = SectionGeneral;

	[ObservableProperty]
	private bool _scanEnabled;

	[ObservableProperty]
	private bool _scanOpenOnStart;

	[ObservableProperty]
	private bool _scanPrintImmediately;

	[ObservableProperty]
	private string? _scanCodeColumn;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ScanTemplateFixed))]
	private bool _scanTemplateFromColumn;

	[ObservableProperty]
	private string? _scanTemplateFile;

	[ObservableProperty]
	private string? _scanTemplateColumn;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ScanCopiesManual))]
	private bool _scanCopiesFromColumn;

	[ObservableProperty]
	private string? _scanCopiesColumn;

	/// <summary>
	/// Kept as text so any input can be typed; ParsePositive turns it into a number in ValidateScan
	/// and SaveScanTo.
	/// </summary>
	[ObservableProperty]
	private string _scanDefaultCopies = "1";

	[ObservableProperty]
	private string _scanMaxCopies = "100";

	/// <summary>
	/// Also notifies PrinterScanHintVisible; its other input, ScanEnabled, is notified from
	/// OnScanEnabledChanged.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ScanPrinterFromStation))]
	[NotifyPropertyChangedFor(nameof(PrinterScanHintVisible))]
	private bool _scanPrinterFromColumn;

	[ObservableProperty]
	private string? _scanPrinterColumn;

	/// <summary>
	/// Status text for the column pickers: a loading message while reading, then the result, an
	/// error, or null when there is nothing to load.
	/// </summary>
	[ObservableProperty]
	private string? _columnsInfo;

	[ObservableProperty]
	private string? _scanValidationError;

	/// <summary>Pole, které neprošlo ověřením skenování (zvýrazní se v editoru).</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(DataSourceInvalid), nameof(ScanCodeColumnInvalid),
		nameof(ScanTemplateFileInvalid), nameof(ScanTemplateColumnInvalid),
		nameof(ScanCopiesColumnInvalid), nameof(ScanCopiesInvalid),
		nameof(ScanPrinterColumnInvalid))]
	private string? _invalidField;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(NoColumns))]
	private bool _hasColumns;

	/// <summary>
	/// Belongs to the newest column request; ScheduleColumns cancels it and replaces it, so only
	/// the latest request can write results.
	/// </summary>
	private CancellationTokenSource? _columnsCts;

	public ObservableCollection<PrinterOption> Printers { get; } = new();

	/// <summary>Sloupce načtené ze zdroje dat pro výběr v sekci skenování.</summary>
	public ObservableCollection<string> AvailableColumns { get; } = new();

	/// <summary>
	/// Kept from the last LoadFrom so BuildDataSource can carry over CsvDelimiter and Encoding,
	/// which have no editor fields.
	/// </summary>
	private DataSourceDefinition _loadedDataSource = new();

	public IReadOnlyList<LanguageOption> Languages => [.. LanguageService.AvailableLanguages.Select(l => new LanguageOption(l.Code, l.Name))];

	/// <summary>
	/// Each flag compares InvalidField with a name written by ValidateScan; the InvalidField
	/// property notifies all of them on change.
	/// </summary>
	public bool DataSourceInvalid => InvalidField == "DataSource";
	public bool ScanCodeColumnInvalid => InvalidField == "CodeColumn";
	public bool ScanTemplateFileInvalid => InvalidField == "TemplateFile";
	public bool ScanTemplateColumnInvalid => InvalidField == "TemplateColumn";
	public bool ScanCopiesColumnInvalid => InvalidField == "CopiesColumn";
	public bool ScanCopiesInvalid => InvalidField == "Copies";
	public bool ScanPrinterColumnInvalid => InvalidField == "PrinterColumn";

	/// <summary>
	/// Inverse of ScanTemplateFromColumn; only assigning true has an effect, so writing false
	/// cannot switch column mode on. ScanCopiesManual and ScanPrinterFromStation work the same way.
	/// </summary>
	public bool ScanTemplateFixed
	{
		get => !ScanTemplateFromColumn;
		set
		{
			if (value)
			{
				ScanTemplateFromColumn = false;
			}
		}
	}

	public bool ScanCopiesManual
	{
		get => !ScanCopiesFromColumn;
		set
		{
			if (value)
			{
				ScanCopiesFromColumn = false;
			}
		}
	}

	public bool ScanPrinterFromStation
	{
		get => !ScanPrinterFromColumn;
		set
		{
			if (value)
			{
				ScanPrinterFromColumn = false;
			}
		}
	}

	public bool PrinterScanHintVisible => ScanEnabled && ScanPrinterFromColumn;

	public bool NoColumns => !HasColumns;

	/// <summary>Načte nastavení do editoru.</summary>
	public void LoadFrom(AppSettings settings)
	{
		// Both lists are rebuilt on read, so raising their change makes a reopened window show
		// labels in the current language.
		OnPropertyChanged(nameof(DataSourceTypes));
		OnPropertyChanged(nameof(Sections));
		Section = SectionGeneral;
		TemplateFolderPath = settings.TemplateFolderPath;
		// Stored before the field setters below run, because each of them can schedule a column
		// load that calls BuildDataSource.
		_loadedDataSource = settings.DataSource;
		DataSourceFilePath = settings.DataSource.FilePath;
		DataSourceSheetName = settings.DataSource.SheetName;
		DataSourceConnectionString = settings.DataSource.ConnectionString;
		DataSourceQuery = settings.DataSource.Query;
		DataSourceTypeKey = settings.DataSource.Type switch
		{
			DataSourceType.Csv => "CSV",
			DataSourceType.Excel => "Excel",
			DataSourceType.Sql => "SQL",
			_ => DataSourceNoneKey,
		};

		// Null when the active language code is not in the list; ApplyLanguage then does nothing.
		SelectedLanguage = Languages.FirstOrDefault(l => l.Code == _languageService.CurrentLanguage);

		PrinterKey = settings.Printer ?? "";
		LockPrinter = settings.LockPrinter;

		// Leaves only the template entry and the saved printer, so the selector has its value
		// before LoadPrintersAsync adds the installed printers.
		ResetPrinters(Array.Empty<string>());

		// The password boxes are emptied on every load, so a reopened editor never shows text
		// typed earlier.
		HasPassword = settings.Lock != null;
		NewPassword = "";
		ConfirmPassword = "";
		RemovePassword = false;
		ValidationError = null;

		// Also empties the column list and starts a fresh column load for the loaded source.
		LoadScanFrom(settings.Scan);
	}

	/// <summary>Asynchronně načte seznam uživateli viditelných tiskáren a
	/// sjednotí ho s uloženou volbou (která se zachová i tehdy, je-li
	/// tiskárna odstraněna). Panel Nastavení přebírá seznam automaticky.</summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage(
		"Style", "IDE0028:Zjednodušit inicializaci kolekce",
		Justification = "Prázdné pole se přiřazuje do proměnné typu IReadOnlyList<string>.")]
	public async Task LoadPrintersAsync()
	{
		IReadOnlyList<string> installed;
		// On any exception the list keeps only the template entry and the saved printer.
		try
		{
			installed = await _printService.GetAvailablePrintersAsync();
		}
		catch
		{
			// Nedostupnost spooleru nesmí bránit úpravě ostatních polí; seznam
			// zůstane jen z uloženého nastavení.
			installed = Array.Empty<string>();
		}
		ResetPrinters(installed);
	}

	private void ResetPrinters(IReadOnlyList<string> installed)
	{
		// Read before Clear and assigned back at the end, so the stored choice is restored
		// whatever happens to PrinterKey while the items are replaced.
		var saved = PrinterKey ?? "";
		Printers.Clear();
		Printers.Add(new PrinterOption("", Strings.Get("Settings_PrinterFromTemplate")));
		foreach (var name in installed)
		{
			Printers.Add(new PrinterOption(name, name));
		}

		// Uložená tiskárna, která teď ve Windows není (odebraná nebo vyměněná
		// za jinou), se nabídne i tak – uložená hodnota se tím nenahrazuje.
		if (saved.Length > 0 && !installed.Contains(saved))
		{
			Printers.Add(new PrinterOption(saved, saved));
		}

		PrinterKey = saved;
	}

	/// <summary>Ověří zadané hodnoty. Vrací false při chybě; přepne se přitom
	/// na sekci, ve které chyba je.</summary>
	public bool Validate()
	{
		// Cleared first so an error from an earlier attempt does not remain once it is fixed.
		ValidationError = null;
		// Both boxes empty means the password stays as it is, so nothing is checked; "abcd" with
		// confirmation "abce" gives the mismatch message.
		if (NewPassword.Length > 0 || ConfirmPassword.Length > 0)
		{
			if (NewPassword != ConfirmPassword)
			{
				ValidationError = Strings.Get("Settings_PasswordMismatch");
			}
			else if (NewPassword.Length < MinPasswordLength)
			{
				ValidationError = Strings.Format(
					"Settings_PasswordTooShort", MinPasswordLength);
			}
		}

		// Runs even when the password has already failed, so scan marks are always refreshed; it
		// may switch Section to Data or Scan.
		var scanValid = ValidateScan();

		// Set after ValidateScan, so a password error wins the section switch over a scan error.
		if (ValidationError != null)
		{
			Section = SectionSecurity;
		}
		return ValidationError == null && scanValid;
	}

	/// <summary>Přenese hodnoty do nastavení před uložením. Heslo se převádí
	/// na hash jen tehdy, když uživatel zadal nové; jinak se necháva
	/// beze změny (a případné odstranění je samostatné).</summary>
	/// <param name="settings">nastavení k doplnění</param>
	public void SaveTo(AppSettings settings)
	{
		settings.TemplateFolderPath = TemplateFolderPath;
		// Only the type comes from BuildDataSource's key mapping; the other data-source fields are
		// copied as typed.
		settings.DataSource.Type = BuildDataSource().Type;
		settings.DataSource.FilePath = DataSourceFilePath;
		settings.DataSource.SheetName = DataSourceSheetName;
		settings.DataSource.ConnectionString = DataSourceConnectionString;
		settings.DataSource.Query = DataSourceQuery;
		settings.Printer = string.IsNullOrEmpty(PrinterKey) ? null : PrinterKey;
		settings.LockPrinter = LockPrinter;
		SaveScanTo(settings.Scan);

		// A new password replaces any lock even when RemovePassword is ticked; nothing here checks
		// the confirmation, so Validate must run first.
		if (NewPassword.Length > 0)
		{
			settings.Lock = SettingsLock.Create(NewPassword);
		}
		else if (RemovePassword)
		{
			settings.Lock = null;
		}

		// Plain text is dropped once hashed; HasPassword is not changed here.
		NewPassword = "";
		ConfirmPassword = "";
	}

	/// <summary>Sestaví zdroj dat z editačních polí. Uchovává odvozené
	/// hodnoty (např. CSV oddělovač), které Settings neslouží k editaci.</summary>
	private DataSourceDefinition BuildDataSource() => new()
	{
		CsvDelimiter = _loadedDataSource.CsvDelimiter,
		Encoding = _loadedDataSource.Encoding,
		Type = DataSourceTypeKey switch
		{
			"CSV" => DataSourceType.Csv,
			"Excel" => DataSourceType.Excel,
			"SQL" => DataSourceType.Sql,
			_ => DataSourceType.None,
		},
		FilePath = Trimmed(DataSourceFilePath),
		SheetName = Trimmed(DataSourceSheetName),
		ConnectionString = Trimmed(DataSourceConnectionString),
		Query = Trimmed(DataSourceQuery),
		HasHeaderRow = true,
	};

	/// <summary>Aplikuje zvolený jazyk přes <see cref="LanguageService"/>,
	/// pokud se liší od aktivního (změna se okamžitě projeví).</summary>
	public void ApplyLanguage()
	{
		if (SelectedLanguage != null && SelectedLanguage.Code != _languageService.CurrentLanguage)
		{
			_languageService.SetLanguage(SelectedLanguage.Code);
		}
	}

	/// <summary>Zruší zvýraznění chyby, pokud patří poli <paramref name="field"/>.</summary>
	private void ClearMark(string field)
	{
		// A mark that belongs to another field stays, so editing one field does not hide the error
		// of a different one.
		if (InvalidField != field)
		{
			return;
		}
		InvalidField = null;
		ScanValidationError = null;
	}

	/// <summary>Naplánuje nové načtení sloupců; předchozí načítání se zruší.</summary>
	private void ScheduleColumns()
	{
		// Cancelling makes the old request's pending delay throw, so that request exits without
		// touching ColumnsInfo or the list.
		_columnsCts?.Cancel();
		var cts = _columnsCts = new CancellationTokenSource();
		// Not awaited; results reach the view only through ColumnsInfo and AvailableColumns.
		_ = LoadColumnsAsync(cts.Token);
	}

	private async Task LoadColumnsAsync(CancellationToken token)
	{
		// Krátká prodleva, aby se při psaní nenačítalo po každém znaku.
		try
		{
			// Example: five keystrokes 100 ms apart cancel four waits, and only the last goes on
			// after 400 ms.
			await Task.Delay(400, token);
		}
		catch (OperationCanceledException)
		{
			return;
		}

		// Built after the delay, so it reflects the fields as they stand once typing stops.
		var source = BuildDataSource();
		IReadOnlyList<string> columns = Array.Empty<string>();
		string? info;
		if (source.Type == DataSourceType.None)
		{
			info = null;
		}
		else if ((source.Type is DataSourceType.Csv or DataSourceType.Excel)
			&& !File.Exists(source.FilePath))
		{
			// File.Exists is false for a blank path too, but only a path that is set and not found
			// gives the missing-file message.
			info = string.IsNullOrWhiteSpace(source.FilePath)
				? null
				: Strings.Get("Settings_ColumnsFileMissing");
		}
		else if (source.Type == DataSourceType.Sql
			&& (string.IsNullOrWhiteSpace(source.ConnectionString)
				|| string.IsNullOrWhiteSpace(source.Query)))
		{
			// Incomplete SQL settings give no message and an empty list.
			info = null;
		}
		else if (ScanCatalog.QueriesPerScan(source))
		{
			// When ScanCatalog.QueriesPerScan returns true, no columns are read here; only an
			// explanatory message is shown.
			info = Strings.Get("Settings_ScanColumnsPerScan");
		}
		else
		{
			ColumnsInfo = Strings.Get("Settings_ScanColumnsLoading");
			try
			{
				// The token only stops Task.Run from starting, so a read that is already running
				// still finishes and is discarded by the check below.
				var factory = new DataProviderFactory(SqlClientFactory.Instance);
				columns = await Task.Run(
					() => factory.CreateProvider(source.Type).GetColumnNamesAsync(source),
					token);
				info = columns.Count == 0
					? Strings.Get("Settings_ScanColumnsNone")
					: Strings.Format("Settings_ColumnsLoaded", columns.Count);
			}
			catch (OperationCanceledException)
			{
				return;
			}
			catch (Exception ex)
			{
				// Any other failure becomes a status message with the exception text, and the
				// column list stays empty.
				info = Strings.Format("Settings_ScanColumnsError", ex.Message);
			}
		}

		// A newer request started during the read, so it owns ColumnsInfo and the list, and this
		// one stops without writing.
		if (token.IsCancellationRequested)
		{
			return;
		}
		ColumnsInfo = info;
		// Also runs with an empty list in the no-source and incomplete cases; SetColumns then
		// keeps the current choices.
		SetColumns(columns);
	}

	/// <summary>Nastaví nabídku sloupců. Zvolené sloupce skenování se
	/// přizpůsobí skutečnému zápisu názvu; neexistující se vyprázdní.</summary>
	private void SetColumns(IReadOnlyList<string> columns)
	{
		// Current choices are captured first and written back after remapping.
		string?[] selected = [ScanCodeColumn, ScanTemplateColumn, ScanCopiesColumn, ScanPrinterColumn];
		AvailableColumns.Clear();
		foreach (var column in columns)
		{
			AvailableColumns.Add(column);
		}
		// Choices are remapped only when columns exist. Example: "ean" with columns "EAN" and
		// "Name" becomes "EAN", and "Qty" becomes null.
		if (columns.Count > 0)
		{
			for (int i = 0; i < selected.Length; i++)
			{
				var current = selected[i];
				selected[i] = current != null
					? columns.FirstOrDefault(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase))
					: null;
			}
		}
		// Each changed value runs its change hook, which clears a validation mark on that field.
		ScanCodeColumn = selected[0];
		ScanTemplateColumn = selected[1];
		ScanCopiesColumn = selected[2];
		ScanPrinterColumn = selected[3];
		HasColumns = columns.Count > 0;
	}

	private void LoadScanFrom(ScanSettings scan)
	{
		ScanEnabled = scan.Enabled;
		ScanOpenOnStart = scan.OpenOnStart;
		ScanPrintImmediately = scan.PrintImmediately;
		ScanCodeColumn = scan.CodeColumn;
		ScanTemplateFromColumn = scan.TemplateMode == ScanTemplateMode.FromColumn;
		ScanTemplateFile = scan.TemplateFile;
		ScanTemplateColumn = scan.TemplateColumn;
		ScanCopiesFromColumn = scan.CopiesMode == ScanCopiesMode.FromColumn;
		ScanCopiesColumn = scan.CopiesColumn;
		// Values below 1 load as 1, so a stored 0 shows as "1".
		ScanDefaultCopies = Math.Max(1, scan.DefaultCopies).ToString(CultureInfo.InvariantCulture);
		ScanMaxCopies = Math.Max(1, scan.MaxCopies).ToString(CultureInfo.InvariantCulture);
		ScanPrinterFromColumn = scan.PrinterMode == ScanPrinterMode.FromColumn;
		ScanPrinterColumn = scan.PrinterColumn;
		ScanValidationError = null;
		InvalidField = null;
		// Empties the pickers but keeps the loaded choices, because SetColumns leaves them alone
		// for an empty list.
		SetColumns(Array.Empty<string>());
		// Called explicitly because the data-source hooks in LoadFrom fire only when a value
		// changes, so reopening with identical settings would otherwise load no columns.
		ScheduleColumns();
	}

	private void SaveScanTo(ScanSettings scan)
	{
		scan.Enabled = ScanEnabled;
		scan.OpenOnStart = ScanOpenOnStart;
		scan.PrintImmediately = ScanPrintImmediately;
		// Always cleared on save; ValidateScan and the column load work only from the main data
		// source.
		scan.DataSource = null;
		// Blank or whitespace-only entries are saved as null, and other entries are trimmed.
		scan.CodeColumn = Trimmed(ScanCodeColumn);
		scan.TemplateMode = ScanTemplateFromColumn ? ScanTemplateMode.FromColumn : ScanTemplateMode.Fixed;
		scan.TemplateFile = Trimmed(ScanTemplateFile);
		scan.TemplateColumn = Trimmed(ScanTemplateColumn);
		scan.CopiesMode = ScanCopiesFromColumn ? ScanCopiesMode.FromColumn : ScanCopiesMode.Manual;
		scan.CopiesColumn = Trimmed(ScanCopiesColumn);
		// Unparsable or non-positive text falls back, so "abc" saves as 1 and a max of "0" saves
		// as 100. This applies when scanning is off, because ValidateScan then checks nothing.
		scan.DefaultCopies = ParsePositive(ScanDefaultCopies) ?? 1;
		scan.MaxCopies = ParsePositive(ScanMaxCopies) ?? 100;
		scan.PrinterMode = ScanPrinterFromColumn ? ScanPrinterMode.FromColumn : ScanPrinterMode.Station;
		scan.PrinterColumn = Trimmed(ScanPrinterColumn);
	}

	/// <summary>Ověří nastavení skenování. Při chybě označí pole a přepne
	/// na sekci, kde leží.</summary>
	private bool ValidateScan()
	{
		ScanValidationError = null;
		InvalidField = null;
		// Disabled scanning is not checked, so incomplete scan settings can still be saved.
		if (!ScanEnabled)
		{
			return true;
		}

		var source = BuildDataSource();
		// When true, no code column is required below.
		var perScan = ScanCatalog.QueriesPerScan(source);
		string? errorKey;
		string? field;
		// Checks run in this order and the first failure wins, so only one field is marked at a
		// time. Example: default copies 5 with max 3 passes every earlier check and marks Copies.
		if (source.Type == DataSourceType.None)
		{
			(errorKey, field) = ("Settings_ScanErrorNoDataSource", "DataSource");
		}
		else if ((source.Type is DataSourceType.Csv or DataSourceType.Excel)
			&& string.IsNullOrWhiteSpace(source.FilePath))
		{
			(errorKey, field) = ("Settings_ScanErrorFile", "DataSource");
		}
		else if (source.Type == DataSourceType.Sql
			&& (string.IsNullOrWhiteSpace(source.ConnectionString)
				|| string.IsNullOrWhiteSpace(source.Query)))
		{
			(errorKey, field) = ("Settings_ScanErrorSql", "DataSource");
		}
		else if (!perScan && string.IsNullOrWhiteSpace(ScanCodeColumn))
		{
			(errorKey, field) = ("Settings_ScanErrorCodeColumn", "CodeColumn");
		}
		else if (!ScanTemplateFromColumn && string.IsNullOrWhiteSpace(ScanTemplateFile))
		{
			(errorKey, field) = ("Settings_ScanErrorTemplate", "TemplateFile");
		}
		else if (ScanTemplateFromColumn && string.IsNullOrWhiteSpace(ScanTemplateColumn))
		{
			(errorKey, field) = ("Settings_ScanErrorTemplateColumn", "TemplateColumn");
		}
		else if (ScanCopiesFromColumn && string.IsNullOrWhiteSpace(ScanCopiesColumn))
		{
			(errorKey, field) = ("Settings_ScanErrorCopiesColumn", "CopiesColumn");
		}
		else if (ScanPrinterFromColumn && string.IsNullOrWhiteSpace(ScanPrinterColumn))
		{
			(errorKey, field) = ("Settings_ScanErrorPrinterColumn", "PrinterColumn");
		}
		else if (ParsePositive(ScanDefaultCopies) is not int defaultCopies
			|| ParsePositive(ScanMaxCopies) is not int maxCopies
			|| defaultCopies > maxCopies)
		{
			(errorKey, field) = ("Settings_ScanErrorCopiesNumbers", "Copies");
		}
		else
		{
			(errorKey, field) = (null, null);
		}

		if (errorKey == null)
		{
			return true;
		}
		ScanValidationError = Strings.Get(errorKey);
		InvalidField = field;
		// DataSource problems open the Data page; all others open the Scan page.
		Section = field == "DataSource" ? SectionData : SectionScan;
		return false;
	}

	/// <summary>Nastaví šablonu pro skenování. Leží-li ve složce šablon,
	/// uloží se jen název souboru, jinak celá cesta.</summary>
	public void SetScanTemplate(string path)
	{
		// Example: with folder C:\Labels\ and path c:\labels\box.lbl, both sides become C:\Labels
		// and compare equal ignoring case, so only box.lbl is stored; a file in a subfolder keeps
		// its full path.
		var folder = TemplateFolderPath;
		if (!string.IsNullOrWhiteSpace(folder)
			&& string.Equals(
				Path.GetFullPath(Path.GetDirectoryName(path)!).TrimEnd('\\'),
				Path.GetFullPath(folder).TrimEnd('\\'),
				StringComparison.OrdinalIgnoreCase))
		{
			ScanTemplateFile = Path.GetFileName(path);
			return;
		}
		ScanTemplateFile = path;
	}

	private static string? Trimmed(string? s) =>
		string.IsNullOrWhiteSpace(s) ? null : s.Trim();

	/// <summary>
	/// " 12 " gives 12; "0", "-3", "1,000" and "" give null, since NumberStyles.Integer allows only
	/// a sign, digits and surrounding whitespace.
	/// </summary>
	private static int? ParsePositive(string? s)
	{
		if (!int.TryParse((s ?? "").Trim(), NumberStyles.Integer,
				CultureInfo.InvariantCulture, out var value) || value < 1)
		{
			return null;
		}
		return value;
	}

	/// <summary>
	/// Changing the type or the file clears a DataSource mark and reloads the columns.
	/// </summary>
	partial void OnDataSourceTypeKeyChanged(string value)
	{
		ClearMark("DataSource");
		ScheduleColumns();
	}

	partial void OnDataSourceFilePathChanged(string value)
	{
		ClearMark("DataSource");
		ScheduleColumns();
	}

	/// <summary>
	/// Every keystroke in these fields reschedules the load; the delay in LoadColumnsAsync merges
	/// them into one read.
	/// </summary>
	partial void OnDataSourceSheetNameChanged(string value) => ScheduleColumns();

	partial void OnDataSourceConnectionStringChanged(string value) => ScheduleColumns();

	partial void OnDataSourceQueryChanged(string value) => ScheduleColumns();

	/// <summary>
	/// ScanEnabled has no NotifyPropertyChangedFor attribute, so the hint's change is raised here.
	/// </summary>
	partial void OnScanEnabledChanged(bool value) => OnPropertyChanged(nameof(PrinterScanHintVisible));

	partial void OnScanCodeColumnChanged(string? value) => ClearMark("CodeColumn");

	partial void OnScanTemplateFileChanged(string? value) => ClearMark("TemplateFile");

	partial void OnScanTemplateColumnChanged(string? value) => ClearMark("TemplateColumn");

	partial void OnScanCopiesColumnChanged(string? value) => ClearMark("CopiesColumn");

	/// <summary>
	/// Both copy fields share the Copies mark, so editing either one clears the error about the
	/// pair.
	/// </summary>
	partial void OnScanDefaultCopiesChanged(string value) => ClearMark("Copies");

	partial void OnScanMaxCopiesChanged(string value) => ClearMark("Copies");

	partial void OnScanPrinterColumnChanged(string? value) => ClearMark("PrinterColumn");
}
