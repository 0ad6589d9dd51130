using System.Collections.Concurrent;
using ZaltaNor.Engine.Rendering;

namespace ZaltaNor.Designer.Services;

/// <summary>
/// Thread-safe in-memory implementation of <see cref="IImageAssetProvider"/>.
/// Serves image bytes registered by name, used for live designer preview rendering
/// where assets are loaded before rendering.
/// </summary>
public sealed class InMemoryImageAssetProvider : IImageAssetProvider
{
    private readonly ConcurrentDictionary<string, byte[]> _assets = new(StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public byte[]? GetImageData(string assetFileName)
    {
        if (string.IsNullOrWhiteSpace(assetFileName))
        {
            return null;
        }

        return _assets.TryGetValue(assetFileName, out var data) ? data : null;
    }

    /// <summary>
    /// Registers an image asset by name. Later registrations for the same name overwrite earlier ones.
    /// </summary>
    /// <param name="assetFileName">The asset file name key (must be non-empty).</param>
    /// <param name="data">The raw image bytes; must be non-null.</param>
    public void StoreAsset(string assetFileName, byte[] data)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetFileName);
        ArgumentNullException.ThrowIfNull(data);

        _assets[assetFileName] = data;
    }

    /// <summary>Removes all registered assets.</summary>
    public void Clear() => _assets.Clear();
}
