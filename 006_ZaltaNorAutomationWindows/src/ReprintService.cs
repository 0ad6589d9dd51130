/*
 * Re-prints a ledger row in five steps. It checks the row with WhyNot, then writes the archived
 * template bytes for the row's fingerprint into the work directory. It turns the recorded input
 * JSON into a case-insensitive column map and hands both to the printer as a new job. Finally it
 * records the result through the ledger. WhyNot and CanReprint share one set of checks, and
 * ReprintAsync repeats them so a caller that skipped CanReprint still gets a
 * ReprintNotPossibleException instead of a partial attempt. Nothing is written to the ledger
 * unless the printer call returns a receipt.
 */
using System.Text.Json;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Automation.Windows;

/// <summary>
/// Re-prints a logged label: the same stored template archive, the same recorded input data, one
/// fresh print job, one ledger row recorded as a reprint. Reprint is how an operator redoes a label
/// without re-importing or re-deciding anything.
/// <para>
/// Rows without a template fingerprint, an archived template, a printer or a recorded input payload
/// are declared not-reprintable; the refusal here is the backstop when it is called anyway.
/// </para>
/// </summary>
public sealed class ReprintService
{
	private readonly IJobPrinter _printer;
	private readonly IJobLedger _ledger;
	private readonly TemplateArchive _archive;
	/// <summary>
	/// Serves two roles: the folder that recovered templates are unpacked into, and the work
	/// directory passed on in every reprint job.
	/// </summary>
	private readonly string _workDirectory;

	/// <param name="printer">Prints the job.</param>
	/// <param name="ledger">Receives the Reprint row.</param>
	/// <param name="archive">Recovers the original template bytes.</param>
	/// <param name="workDirectory">Where recovered templates land for one print.</param>
	public ReprintService(IJobPrinter printer, IJobLedger ledger, TemplateArchive archive, string workDirectory)
	{
		ArgumentNullException.ThrowIfNull(printer);
		ArgumentNullException.ThrowIfNull(ledger);
		ArgumentNullException.ThrowIfNull(archive);
		ArgumentException.ThrowIfNullOrWhiteSpace(workDirectory);
		_printer = printer;
		_ledger = ledger;
		_archive = archive;
		_workDirectory = workDirectory;
	}

	/// <summary>True when the row can be re-printed faithfully (see <see cref="WhyNot"/>).</summary>
	public bool CanReprint(LedgerRow row) => WhyNot(row) is null;

	/// <summary>
	/// The reason a row cannot be re-printed, or <see langword="null"/> when it can.
	/// </summary>
	public string? WhyNot(LedgerRow row)
	{
		ArgumentNullException.ThrowIfNull(row);
		// Checked before the archive lookup because Exists throws on a blank fingerprint; the
		// order also decides which single reason the operator sees when several apply.
		if (string.IsNullOrWhiteSpace(row.TemplateFingerprint))
			return CoreText.Get("Reprint_NoTemplate");
		if (!_archive.Exists(row.TemplateFingerprint))
			return CoreText.Format("Reprint_TemplateMissing", row.TemplateFingerprint);
		if (string.IsNullOrWhiteSpace(row.PrinterName))
			return CoreText.Get("Reprint_NoPrinter");
		if (string.IsNullOrWhiteSpace(row.InputJson))
			return CoreText.Get("Reprint_InputPruned");
		return null;
	}

	/// <summary>
	/// Re-prints the row and records a Reprint row in the ledger; returns what the ledger reports for it.
	/// </summary>
	/// <param name="row">The original ledger row; must satisfy <see cref="CanReprint"/>.</param>
	/// <param name="by">Who asked — required, as the ledger entry of the reprint carries it.</param>
	/// <param name="comment">Optional note on the reprint row.</param>
	/// <param name="cancellationToken">Observed.</param>
	/// <exception cref="ReprintNotPossibleException">The row is missing or not faithfully reprintable.</exception>
	public async Task<string?> ReprintAsync(LedgerRow row, string by, string? comment, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(row);
		ArgumentException.ThrowIfNullOrWhiteSpace(by);

		var why = WhyNot(row);
		if (why is not null)
			throw new ReprintNotPossibleException(why);

		// The null-forgiving operators rest on WhyNot having just confirmed that fingerprint,
		// input and printer are non-blank.
		var templatePath = await UnpackTemplateAsync(row.TemplateFingerprint!, cancellationToken).ConfigureAwait(false);
		var data = ParseData(row.InputJson!);
		// Copies below one, such as a recorded 0 or -2, are raised to 1, so a reprint always asks
		// for at least one label.
		var job = new PrintJob(
			templatePath,
			_workDirectory,
			row.PrinterName!,
			Math.Max(1, row.Copies),
			null,
			null,
			data,
			false,
			default(PrintConfirmation),
			null,
			null);

		// If printing throws, the ledger call below never runs, so a failed reprint leaves no
		// Reprint row.
		var receipt = await _printer.PrintAsync(job, cancellationToken).ConfigureAwait(false);
		return await _ledger.RecordReprintAsync(row, by, comment, receipt, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Writes the archived template out under the work directory and returns its path.</summary>
	private async Task<string> UnpackTemplateAsync(string fingerprint, CancellationToken cancellationToken)
	{
		// A null result means the file vanished after WhyNot saw it, and it is reported with the
		// same missing-template message.
		var bytes = await _archive.LoadAsync(fingerprint, cancellationToken).ConfigureAwait(false)
			?? throw new ReprintNotPossibleException(CoreText.Format("Reprint_TemplateMissing", fingerprint));

		Directory.CreateDirectory(_workDirectory);
		var path = Path.Combine(_workDirectory, TemplateArchive.FileNameFor(fingerprint));
		// A file already present under this fingerprint's name is reused rather than rewritten, so
		// repeated reprints of one template write it only once.
		if (!File.Exists(path))
		{
			var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				await File.WriteAllBytesAsync(temp, bytes, cancellationToken).ConfigureAwait(false);
				File.Move(temp, path, true);
			}
			finally
			{
				File.Delete(temp);
			}
		}
		return path;
	}

	/// <summary>The recorded column → value map, keys matched OrdinalIgnoreCase.</summary>
	private static Dictionary<string, string> ParseData(string inputJson)
	{
		Dictionary<string, string>? parsed;
		// The payload must be a JSON object whose values are strings or null; a number, array or
		// nested object makes the deserializer throw, which surfaces as the unreadable-input
		// message carrying the parser's own text.
		try { parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(inputJson); }
		catch (JsonException ex) { throw new ReprintNotPossibleException(CoreText.Format("Reprint_InputUnreadable", ex.Message)); }
		// The literal JSON null deserializes to null and is treated like a pruned payload.
		if (parsed is null)
			throw new ReprintNotPossibleException(CoreText.Get("Reprint_InputPruned"));

		var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// Null values become empty strings, and keys that differ only in case, such as Name and
		// NAME, collapse into one entry, one overwriting the other.
		foreach (var (key, value) in parsed)
			data[key] = value ?? string.Empty;
		return data;
	}
}

/// <summary>A reprint the application must refuse rather than attempt.</summary>
public sealed class ReprintNotPossibleException : Exception
{
	/// <summary>Creates the exception; <paramref name="message"/> is shown to the operator.</summary>
	public ReprintNotPossibleException(string message) : base(message)
	{
	}
}
