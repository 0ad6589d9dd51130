/*
 * Turns a trigger rule's template reference into a full .lpx path plus the loaded label document,
 * and reuses a cached load while the file's last-write time is unchanged. FindFile does the path
 * work and raises TemplateNotFoundException; ResolveAsync checks the cache under a lock, loads
 * outside it and stores the result.
 */
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Automation.Windows;

/// <summary>
/// A template ready to drive a print, with the source file's last-write time when it was loaded.
/// </summary>
/// <param name="FilePath">Absolute, validated path.</param>
/// <param name="LastWriteUtc">The file's last-write time (UTC) when <see cref="Document"/> was read.</param>
/// <param name="Document">The loaded label document.</param>
public sealed record ResolvedTemplate(string FilePath, DateTime LastWriteUtc, LabelDocument Document);

/// <summary>
/// Resolves the template reference a trigger rule names to an actual .lpx file and loads it via the
/// core <see cref="ILpxFileService"/>.
/// </summary>
public sealed class TemplateResolver
{
	private readonly ILpxFileService _lpxFileService;

	/// <summary>
	/// Guards the cache only; no lock is held while a file loads.
	/// </summary>
	private readonly object _gate = new();
	// Keyed by the resolved full path, valid while the file's last-write stamp is unchanged: a
	// saved file re-resolves on the next print, an unchanged one is not parsed again.
	private readonly Dictionary<string, ResolvedTemplate> _cache = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Creates the resolver over the given file service.</summary>
	public TemplateResolver(ILpxFileService lpxFileService)
	{
		ArgumentNullException.ThrowIfNull(lpxFileService);
		_lpxFileService = lpxFileService;
	}

	/// <summary>
	/// Resolves <paramref name="templateReference"/>: absolute paths are used as-is; relative paths
	/// resolve against <paramref name="templateRoot"/> when one is given; a missing ".lpx" extension
	/// is added.
	/// </summary>
	/// <exception cref="TemplateNotFoundException">The reference is empty or the file does not exist.</exception>
	public async Task<ResolvedTemplate> ResolveAsync(string templateReference, string? templateRoot, CancellationToken cancellationToken = default)
	{
		var path = FindFile(templateReference, templateRoot);
		// The stamp is read before loading, so a save that lands during the load leaves an older
		// stamp in the entry and forces a reload next time.
		var lastWriteUtc = File.GetLastWriteTimeUtc(path);
		lock (_gate)
		{
			if (_cache.TryGetValue(path, out var cached) && cached.LastWriteUtc == lastWriteUtc)
				return cached;
		}

		// Two callers that miss the cache at once both load the file, and the later store replaces
		// the earlier entry.
		var document = await _lpxFileService.LoadAsync(path).ConfigureAwait(false);
		var resolved = new ResolvedTemplate(path, lastWriteUtc, document);
		lock (_gate) _cache[path] = resolved;
		return resolved;
	}

	/// <summary>Drops the load cache — for tests.</summary>
	internal void ClearCache()
	{
		lock (_gate) _cache.Clear();
	}

	private static string FindFile(string templateReference, string? templateRoot)
	{
		if (string.IsNullOrWhiteSpace(templateReference))
			throw new TemplateNotFoundException(CoreText.Get("Template_ReferenceEmpty"));

		var candidate = templateReference;
		// Only a relative reference uses the root: with root C:\T, Shipping\box becomes
		// C:\T\Shipping\box.lpx. An absolute reference ignores the root, and a blank root leaves
		// GetFullPath to resolve against the current directory.
		if (!Path.IsPathRooted(candidate) && !string.IsNullOrWhiteSpace(templateRoot))
			candidate = Path.Combine(templateRoot, candidate);

		// The extension test ignores case, so Box.LPX is kept as it is.
		if (!candidate.EndsWith(".lpx", StringComparison.OrdinalIgnoreCase))
			candidate += ".lpx";

		var full = Path.GetFullPath(candidate);
		if (!File.Exists(full))
			throw new TemplateNotFoundException(CoreText.Format("Template_NotFound", templateReference, full));
		return full;
	}
}

/// <summary>Raised when a trigger rule's template reference cannot be resolved to a file.</summary>
public sealed class TemplateNotFoundException : Exception
{
	/// <summary>Creates the exception; <paramref name="message"/> names the reference and the path tried.</summary>
	public TemplateNotFoundException(string message) : base(message)
	{
	}
}
