using System.Collections.Concurrent;
using ZaltaNor.Engine.Pictograms;
using ZaltaNor.Engine.Rendering;

namespace ZaltaNor.Printing.Windows;

/// <summary>
/// In-memory <see cref="IImageAssetProvider"/> that keeps image assets keyed by their file name,
/// so the renderer can resolve them without having to write assets to disk.
/// </summary>
/// <remarks>
/// The store can be isolated per print operation with <see cref="AsyncLocal{T}"/>: concurrent
/// operations reuse one provider while each print gets a clean asset map.
/// </remarks>
public sealed class InMemoryImageAssetProvider : IImageAssetProvider {
    private static readonly BuiltinPictogramService _builtinService = new();

    /// <summary>
    /// Used only when no async-local scope is active; volatile so a store swapped in by UseStore is
    /// seen by other threads on their next lookup.
    /// </summary>
    private volatile ConcurrentDictionary<string, byte[]> _assets = CreateStore();
    /// <summary>
    /// Shared by all scopes, since built-in pictograms render the same for every print job.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _builtinCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly AsyncLocal<ConcurrentDictionary<string, byte[]>?> _scope = new();

    public static ConcurrentDictionary<string, byte[]> CreateStore()
        => new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces the provider's default asset store with a caller-supplied asset set.
    /// </summary>
    public void UseStore(ConcurrentDictionary<string, byte[]> store) {
        ArgumentNullException.ThrowIfNull(store);
        _assets = store;
    }

    /// <summary>
    /// Begins an async-local asset scope that starts empty. The previous scope is restored when
    /// the returned handle is disposed, allowing concurrent prints to share a provider safely.
    /// </summary>
    public IDisposable BeginScope() {
        var previous = _scope.Value;
        // A fresh map per scope, so assets stored during one print are never visible to another
        // running in parallel.
        _scope.Value = new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        return new ScopeExit(this, previous);
    }

    /// <summary>
    /// Begins an async-local scope pre-populated with <paramref name="store"/>.
    /// The previous scope is restored when the returned handle is disposed.
    /// </summary>
    public IDisposable BeginScope(ConcurrentDictionary<string, byte[]> store) {
        ArgumentNullException.ThrowIfNull(store);
        var previous = _scope.Value;
        _scope.Value = store;
        return new ScopeExit(this, previous);
    }

    private sealed class ScopeExit : IDisposable {
        private readonly InMemoryImageAssetProvider _owner;
        private readonly ConcurrentDictionary<string, byte[]>? _previous;

        public ScopeExit(InMemoryImageAssetProvider owner,
                         ConcurrentDictionary<string, byte[]>? previous) {
            _owner = owner;
            _previous = previous;
        }

        /// <summary>
        /// Restores the store that was active before this scope, so nested scopes unwind in order
        /// and an outer scope's assets reappear.
        /// </summary>
        public void Dispose() => _owner._scope.Value = _previous;
    }

    /// <summary>
    /// An active scope wins over the shared store, so lookups, stores and Clear stay confined to
    /// the current print.
    /// </summary>
    private ConcurrentDictionary<string, byte[]> Current => _scope.Value ?? _assets;

    public byte[]? GetImageData(string assetFileName) {
        if (string.IsNullOrWhiteSpace(assetFileName)) return null;

        // Built-in pictograms are rasterised on demand and cached so the renderer can resolve
        // them like any other asset.
        if (BuiltinPictogramService.IsBuiltin(assetFileName)) {
            // A failed rasterisation is cached as an empty array, so it is not retried and callers
            // get empty data rather than null.
            return _builtinCache.GetOrAdd(assetFileName,
                key => _builtinService.RasterizeToPng(key, 1024, 1024, false) ?? Array.Empty<byte>());
        }

        // Keys compare case-insensitively, so "Logo.png" and "logo.png" resolve to the same asset.
        return Current.TryGetValue(assetFileName, out var data) ? data : null;
    }

    public void StoreAsset(string assetFileName, byte[] data) {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetFileName);
        ArgumentNullException.ThrowIfNull(data);
        Current[assetFileName] = data;
    }

    /// <summary>
    /// Clears only the current scope's map, or the shared store when no scope is active; the
    /// built-in cache is kept.
    /// </summary>
    public void Clear() => Current.Clear();
}
