/*
 * Label archives are zip files handled wholly in memory. Loading and asset lookup both read the
 * entire file into a byte array, open it read-only and look up entries by case-insensitive name.
 * Saving builds the new archive in a memory stream before touching the disk. Zip and JSON format
 * errors are rethrown as InvalidDataException naming the file.
 */
using System.IO.Compression;
using System.Text.Json;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Core.FileFormat;

/// <summary>
/// Reads and writes .lpx label files: a zip archive holding <c>label.json</c> (the document),
/// the image assets under <c>assets/</c>, and, once stamped, <c>integrity.json</c> as
/// <see cref="LpxIntegrityFile"/> reads and writes it.
/// </summary>
public sealed class LpxFileService : ILpxFileService
{
    private const string LabelEntry = "label.json";
    private const string AssetFolder = "assets/";

    /// <summary>
    /// Load, save and clone all share these options, so property names round-trip in camel case; a
    /// file written under one naming policy would not match another.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public async Task<LabelDocument> LoadAsync(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        byte[] bytes = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);
        using ZipArchive archive = OpenArchive(bytes, filePath);
        ZipArchiveEntry entry = Find(archive, LabelEntry)
            ?? throw new InvalidDataException($"'{filePath}' is not a label file: it has no {LabelEntry}.");
        await using Stream stream = entry.Open();
        try
        {
            // A label entry holding the JSON literal null deserializes to null, which is reported
            // as an empty label rather than returned.
            return await JsonSerializer.DeserializeAsync<LabelDocument>(stream, JsonOptions).ConfigureAwait(false)
                ?? throw new InvalidDataException($"'{filePath}' holds an empty label.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"The label in '{filePath}' cannot be read: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Writes the document and the given assets as a new archive. The file is written whole at
    /// the end, so a failure leaves an existing file as it was; any old stamp is gone.
    /// </summary>
    public async Task SaveAsync(LabelDocument document, string filePath, IReadOnlyDictionary<string, byte[]>? assets = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        using MemoryStream output = new();
        // leaveOpen keeps the memory stream usable after the archive is disposed, and disposing it
        // is what finishes the zip, so the bytes are only taken after this block ends.
        using (ZipArchive archive = new(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            await Write(archive, LabelEntry, JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions)).ConfigureAwait(false);
            // Null assets gives an archive with only the label; each name gets the folder prefix,
            // so "logo.png" is stored as "assets/logo.png".
            foreach ((string name, byte[] data) in assets ?? new Dictionary<string, byte[]>())
            {
                await Write(archive, AssetFolder + name, data).ConfigureAwait(false);
            }
        }
        // GetFullPath turns a bare file name into a rooted path, so the folder is the current
        // directory rather than empty.
        string? folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        await File.WriteAllBytesAsync(filePath, output.ToArray()).ConfigureAwait(false);
    }

    public async Task<byte[]?> GetAssetAsync(string filePath, string assetFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(assetFileName);
        byte[] bytes = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);
        using ZipArchive archive = OpenArchive(bytes, filePath);
        // Uses the same prefix as SaveAsync with a case-insensitive match, so "Logo.PNG" finds
        // "assets/logo.png".
        ZipArchiveEntry? entry = Find(archive, AssetFolder + assetFileName);
        if (entry is null) return null;
        await using Stream stream = entry.Open();
        using MemoryStream copy = new();
        await stream.CopyToAsync(copy).ConfigureAwait(false);
        return copy.ToArray();
    }

    /// <summary>A deep copy of a document, made through its JSON form.</summary>
    public static LabelDocument CloneDocument(LabelDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The serialized form of a non-null document is an object, never the null literal, so the
        // result is not null.
        return JsonSerializer.Deserialize<LabelDocument>(JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions), JsonOptions)!;
    }

    private static ZipArchive OpenArchive(byte[] bytes, string filePath)
    {
        try
        {
            // Data that is not a zip makes this constructor throw InvalidDataException, which is
            // rewrapped with the file's path.
            return new ZipArchive(new MemoryStream(bytes, false), ZipArchiveMode.Read);
        }
        catch (InvalidDataException ex)
        {
            throw new InvalidDataException($"'{filePath}' is not a label file: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// When two entries differ only in letter case, the first one listed wins.
    /// </summary>
    private static ZipArchiveEntry? Find(ZipArchive archive, string name) =>
        archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase));

    private static async Task Write(ZipArchive archive, string name, byte[] data)
    {
        await using Stream stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        await stream.WriteAsync(data).ConfigureAwait(false);
    }
}
