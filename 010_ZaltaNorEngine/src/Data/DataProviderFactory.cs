using System.Data.Common;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;

namespace ZaltaNor.Engine.Data;

/// <summary>
/// Picks the data provider for a data source type. SQL sources need the ADO.NET provider the
/// application uses (e.g. SqlClientFactory), handed to the constructor.
/// </summary>
public sealed class DataProviderFactory
{
    private readonly DbProviderFactory? _databaseProvider;

    /// <summary>A factory for file sources only; SQL sources are refused.</summary>
    public DataProviderFactory()
    {
    }

    public DataProviderFactory(DbProviderFactory databaseProvider)
    {
        ArgumentNullException.ThrowIfNull(databaseProvider);
        _databaseProvider = databaseProvider;
    }

    public IDataProvider CreateProvider(DataSourceType type) => type switch
    {
        DataSourceType.Csv => new CsvDataProvider(),
        DataSourceType.Excel => new ExcelDataProvider(),
        DataSourceType.Sql => new SqlDataProvider(_databaseProvider
            ?? throw new NotSupportedException("SQL data sources need a database provider; none was given.")),
        _ => throw new NotSupportedException($"There is no data provider for data source type {type}."),
    };
}
