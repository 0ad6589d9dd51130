using System.Data;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Core.Interfaces;

/// <summary>Reads the rows of a data source; every value comes back as a string.</summary>
public interface IDataProvider
{
    Task<DataTable> GetDataAsync(DataSourceDefinition definition);

    Task<IReadOnlyList<string>> GetColumnNamesAsync(DataSourceDefinition definition);
}

/// <summary>Loads and saves .lpx label files.</summary>
public interface ILpxFileService
{
    Task<LabelDocument> LoadAsync(string filePath);

    /// <param name="assets">Image assets to store beside the label, by file name.</param>
    Task SaveAsync(LabelDocument document, string filePath, IReadOnlyDictionary<string, byte[]>? assets = null);

    /// <summary>The bytes of an asset in the file, or null when it has none of that name.</summary>
    Task<byte[]?> GetAssetAsync(string filePath, string assetFileName);
}
