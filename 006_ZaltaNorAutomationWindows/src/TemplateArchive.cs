/*
 * Stores template files in a flat directory under names derived from a content fingerprint, and
 * reads them back by that fingerprint. StoreAsync reads the file and takes its fingerprint from
 * the zip entry integrity.hmac when that holds a Base64 tag, or from a SHA-256 of all the bytes
 * otherwise. It writes a copy only when no file of that name exists yet. LoadAsync, Exists and the
 * public FileNameFor all go through the same naming rule, which ReprintService also uses for its
 * unpacked copies.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace ZaltaNor.Automation.Windows;

/// <summary>
/// Content-addressed storage for the exact .lpx bytes a trigger printed. The ledger row keeps only
/// the fingerprint; Reprint fetches the bytes that produced the original label, not whatever the
/// template file on disk is today. Files are named by their fingerprint with the unfriendly
/// characters replaced, so the directory is a flat, human-identifiable archive.
/// </summary>
public sealed class TemplateArchive
{
	private const string HmacPrefix = "hmac:";
	private const string Sha256Prefix = "sha256:";

	private readonly string _rootDirectory;

	/// <summary>Creates the archive over <paramref name="rootDirectory"/> (created if missing).</summary>
	public TemplateArchive(string rootDirectory)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
		_rootDirectory = rootDirectory;
		// Created at construction so StoreAsync can write straight into the directory.
		Directory.CreateDirectory(_rootDirectory);
	}

	/// <summary>
	/// Reads the template bytes, archives them under their fingerprint, and returns the fingerprint.
	/// Storing the same template again is a no-op — the file already exists with the same name.
	/// </summary>
	public async Task<string> StoreAsync(string templateFilePath, CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(templateFilePath);
		var bytes = await File.ReadAllBytesAsync(templateFilePath, cancellationToken).ConfigureAwait(false);
		// The bytes are read once and used for both the fingerprint and the stored copy, so both
		// describe the same content even if the source file changes meanwhile.
		var fingerprint = ComputeFingerprint(bytes);
		var target = PathFor(fingerprint);
		if (!File.Exists(target))
		{
			// Write through a temp file and move, so a concurrently storing worker never serves a
			// half-written archive.
			var temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
			await File.WriteAllBytesAsync(temporary, bytes, cancellationToken).ConfigureAwait(false);
			try { File.Move(temporary, target, overwrite: false); }
			catch (IOException) when (File.Exists(target)) { File.Delete(temporary); }
		}
		return fingerprint;
	}

	/// <summary>The archived bytes for <paramref name="fingerprint"/>, or <see langword="null"/> if unknown.</summary>
	public async Task<byte[]?> LoadAsync(string fingerprint, CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
		var path = PathFor(fingerprint);
		// A fingerprint whose file is absent yields null; one that cannot form a file name throws
		// from FileNameFor instead.
		return File.Exists(path)
			? await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false)
			: null;
	}

	/// <summary>True when the archive holds the file for <paramref name="fingerprint"/>.</summary>
	public bool Exists(string fingerprint)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
		return File.Exists(PathFor(fingerprint));
	}

	/// <summary>The full path of the archived file for <paramref name="fingerprint"/>.</summary>
	private string PathFor(string fingerprint) => Path.Combine(_rootDirectory, FileNameFor(fingerprint));

	/// <summary>
	/// The file an archived template gets for <paramref name="fingerprint"/> — the shared naming
	/// rule, so the UI and any other tool reading the archive resolve the same file the archive
	/// wrote. Throws when the fingerprint cannot be a file name at all.
	/// </summary>
	public static string FileNameFor(string fingerprint)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
		// Example: sha256:ab12 becomes sha256_ab12.lpx, and hmac:Qk+/Zg== becomes
		// hmac_Qk+-Zg==.lpx; the slash must go because Base64 tags may contain one.
		var safe = fingerprint.Replace(':', '_').Replace('/', '-');
		// Any character still invalid in a file name, such as a backslash, or a double dot makes
		// the fingerprint unusable and throws an ArgumentException.
		if (safe.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || safe.Contains(".."))
			throw new ArgumentException($"Not a template fingerprint: '{fingerprint}'.", nameof(fingerprint));
		return safe + ".lpx";
	}

	/// <summary>The signing tag's alphabet (Base64), so a made-up fingerprint cannot sneak through.</summary>
	private static bool IsBase64Tag(string tag) =>
		tag.Length is > 0 and <= 128
		&& System.Text.RegularExpressions.Regex.IsMatch(tag, "^[A-Za-z0-9+/]+={0,2}$");

	/// <summary>
	/// The template's identity. A signed .lpx already carries its own integrity tag
	/// (<c>integrity.hmac</c>) — that is a content fingerprint, so it is used as-is under an
	/// <c>hmac:</c> prefix. Unsigned templates fall back to the SHA-256 of the whole archive
	/// (<c>sha256:</c>): always content-derived, never random, so identical template content is
	/// archived once.
	/// </summary>
	private static string ComputeFingerprint(byte[] archiveBytes)
	{
		var signingTag = TryReadIntegrityEntry(archiveBytes);
		// The tag is a file path component later: it must be in the Base64 alphabet, not whatever
		// an arbitrary .lpx put in integrity.hmac.
		if (signingTag is not null && IsBase64Tag(signingTag))
			return HmacPrefix + signingTag;

		// Lowercase hex of the 32-byte hash gives 64 characters after the sha256: prefix.
		var hash = SHA256.HashData(archiveBytes);
		return Sha256Prefix + Convert.ToHexString(hash).ToLowerInvariant();
	}

	/// <summary>The archive's integrity tag, or <see langword="null"/> for an unsigned archive.</summary>
	private static string? TryReadIntegrityEntry(byte[] archiveBytes)
	{
		using var stream = new MemoryStream(archiveBytes, writable: false);
		// Bytes that are not a zip archive make ZipArchive throw here, so StoreAsync fails for a
		// non-zip file.
		using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
		var entry = zip.GetEntry("integrity.hmac");
		if (entry is null)
			return null;
		using var entryStream = entry.Open();
		// ASCII decoding turns any non-ASCII byte into a question mark, which fails the Base64
		// check and sends the template to the SHA-256 fingerprint.
		using var reader = new StreamReader(entryStream, System.Text.Encoding.ASCII);
		// Returning null for an empty tag is deliberate: a signed blob without a tag is a malformed
		// package, not a content-addressable template.
		var content = reader.ReadToEnd().Trim();
		return string.IsNullOrEmpty(content) ? null : content;
	}
}
