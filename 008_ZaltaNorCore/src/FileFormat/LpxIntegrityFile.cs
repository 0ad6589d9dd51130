using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace ZaltaNor.Core.FileFormat;

/// <summary>
/// Reads and writes the integrity entries of an .lpx archive: the content hash (computed over
/// every entry except the integrity files), the stamp in <c>integrity.json</c>, the label JSON,
/// and the legacy tag in <c>integrity.hmac</c> (read only).
/// </summary>
public static class LpxIntegrityFile
{
    /// <summary>Content hash: SHA-256 over every archive entry except the integrity files and
    /// directories, in ordinal-name order, each as UTF-8(name) + 0x00 + int64 length + bytes.
    /// Ordering and the length prefix make the hash deterministic and unambiguous.</summary>
    public static byte[] ComputeContentHash(IEnumerable<(string Name, byte[] Bytes)> entries)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Integrity entries are excluded so writing a stamp never changes the hash it covers.
        // Directory entries end in '/' and carry no content.
        foreach (var (name, bytes) in entries.Where(e => !IsIntegrityEntry(e.Name) && !e.Name.EndsWith('/')).OrderBy(e => e.Name, StringComparer.Ordinal))
        {
            h.AppendData(Encoding.UTF8.GetBytes(name));
            h.AppendData(new byte[] { 0 });
            // BitConverter uses machine byte order, so this hash matches across hosts only when
            // they share endianness.
            h.AppendData(BitConverter.GetBytes((long)bytes.Length));
            h.AppendData(bytes);
        }
        return h.GetHashAndReset();
    }

    /// <summary>Reads the integrity data from an .lpx archive at <paramref name="filePath"/>.</summary>
    public static async Task<LpxIntegrity> ReadAsync(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var bytes = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);
        var entries = ReadEntries(bytes);
        // Dictionary keys are already unique case-insensitively, so duplicate names differing only
        // in case hash as the last one read.
        var entryBytes = entries.Select(e => (e.Key, e.Value)).ToList();
        return new LpxIntegrity(
            ComputeContentHash(entryBytes),
            Text("integrity.json", entries),
            Text("integrity.hmac", entries),
            entries.TryGetValue("label.json", out var label) ? label : Array.Empty<byte>());
    }

    /// <summary>Computes the content hash of an existing .lpx file.</summary>
    public static async Task<byte[]> ComputeContentHashAsync(string filePath)
    {
        var bytes = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);
        return ComputeContentHash(ReadEntries(bytes).Select(e => (e.Key, e.Value)));
    }

    /// <summary>Writes <paramref name="stamp"/> as the archive's <c>integrity.json</c>, replacing
    /// any existing one (rewrites the zip to swap a single entry).</summary>
    public static async Task WriteStampAsync(string filePath, string? stamp)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var original = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);
        using var output = new MemoryStream();
        using (var input = new ZipArchive(new MemoryStream(original, false), ZipArchiveMode.Read))
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in input.Entries)
            {
                // Case-insensitive so any casing of an old stamp is dropped and only one
                // integrity.json remains. integrity.hmac is copied through unchanged.
                if (string.Equals(entry.FullName, "integrity.json", StringComparison.OrdinalIgnoreCase)) continue;
                // Every entry is recompressed, and the original timestamps and compression
                // settings are not carried over.
                var dst = archive.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                await using var src = entry.Open();
                await using var target = dst.Open();
                await src.CopyToAsync(target).ConfigureAwait(false);
            }
            // A null stamp removes the stamp entry entirely.
            if (stamp is not null)
            {
                var signature = archive.CreateEntry("integrity.json", CompressionLevel.Optimal);
                await using var w = signature.Open();
                await w.WriteAsync(Encoding.UTF8.GetBytes(stamp)).ConfigureAwait(false);
            }
        }
        // Only runs after the archive is disposed above, which writes the zip central directory.
        // Writing earlier would produce a truncated file.
        await File.WriteAllBytesAsync(filePath, output.ToArray()).ConfigureAwait(false);
    }

    private static bool IsIntegrityEntry(string name) =>
        string.Equals(name, "integrity.json", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "integrity.hmac", StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, byte[]> ReadEntries(byte[] archiveBytes)
    {
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        using var archive = new ZipArchive(new MemoryStream(archiveBytes, false), ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            // Entries named with a trailing '/' are directories and are skipped.
            if (entry.FullName.EndsWith('/')) continue;
            using var s = entry.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            // Later entries whose names differ only in case overwrite earlier ones.
            entries[entry.FullName] = ms.ToArray();
        }
        return entries;
    }

    private static string? Text(string name, Dictionary<string, byte[]> entries)
        => entries.TryGetValue(name, out var b) ? Encoding.UTF8.GetString(b).Trim() : null;
}
