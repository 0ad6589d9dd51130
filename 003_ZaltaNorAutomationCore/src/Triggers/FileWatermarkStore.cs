namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>Keeps a source's watermark in one text file, replaced whole on each save.</summary>
public sealed class FileWatermarkStore : IWatermarkStore
{
    private readonly string _path;

    public FileWatermarkStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <inheritdoc />
    public async Task<string?> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        var text = await File.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false);
        return text.Length == 0 ? null : text;
    }

    /// <inheritdoc />
    public async Task SaveAsync(string watermark, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(watermark);
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Written beside and moved over, so a crash never leaves half a watermark behind.
        var temporary = _path + ".tmp";
        await File.WriteAllTextAsync(temporary, watermark, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, _path, overwrite: true);
    }
}
