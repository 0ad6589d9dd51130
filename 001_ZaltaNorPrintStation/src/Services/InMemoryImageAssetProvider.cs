using System.Collections.Concurrent;
using ZaltaNor.Engine.Rendering;

namespace ZaltaNor.PrintStation.Services;

// In-memory cache of image bytes keyed by asset file name.
public sealed class InMemoryImageAssetProvider : IImageAssetProvider
{
    /// <summary>
    /// OrdinalIgnoreCase makes "Logo.PNG" and "logo.png" the same key, so storing one replaces the
    /// other.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _assets = new(StringComparer.OrdinalIgnoreCase);

    // Looks up the raw bytes of a previously-stored image asset.
    public byte[]? GetImageData(string assetFileName)
    {
        // Null, empty or whitespace-only names return null before the lookup, so a blank name
        // never reaches the dictionary and never throws.
        return !string.IsNullOrWhiteSpace(assetFileName) && _assets.TryGetValue(assetFileName, out var data)
            ? data
            : null;
    }

    // Stores (or overwrites) the byte payload for an asset file name.
    public void StoreAsset(string assetFileName, byte[] data)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetFileName);
        // The indexer overwrites any existing entry for the name instead of throwing on
        // duplicates.
        _assets[assetFileName] = data;
    }

    // Drops every cached asset.
    public void Clear()
    {
        _assets.Clear();
    }
}
