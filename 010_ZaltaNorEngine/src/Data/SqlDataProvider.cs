/*
 * Runs a definition's SQL text through whatever ADO.NET provider factory the instance was built
 * with, and returns either a table of string-valued rows or just the column names. Both public
 * queries follow the same order: check the DatabaseSource license feature, reject a blank
 * connection string or query, open a fresh connection, and dispose the reader, command and
 * connection when the call ends. The factory is the only shared state and is fixed in the
 * constructor. Only GetDataAsync binds parameters, while GetColumnNamesAsync runs the bare query
 * in schema-only mode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Licensing;
using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Engine.Data;

/// <summary>
/// Provider-agnostic SQL-based DataProvider over any ADO.NET provider. Construct with a
/// concrete DbProviderFactory (SqlClientFactory, SqlCeProviderFactory, SQLiteFactory, etc.)
/// and the engine runs GetDataAsync / GetColumnNamesAsync against DataSourceDefinition.Query.
/// </summary>
public sealed class SqlDataProvider : IDataProvider
{
    /// <summary>
    /// Source of every connection; readonly, so one instance can serve many calls.
    /// </summary>
    private readonly DbProviderFactory _factory;

    public SqlDataProvider(DbProviderFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        _factory = factory;
    }

    /// <summary>
    /// Forwards a null dictionary, which binds no parameters.
    /// </summary>
    public Task<DataTable> GetDataAsync(DataSourceDefinition definition) => GetDataAsync(definition, null);

    /// <summary>Runs the query with its parameters (e.g. "@code") bound by name, never pasted in.</summary>
    public async Task<DataTable> GetDataAsync(DataSourceDefinition definition, IReadOnlyDictionary<string, object?>? parameters)
    {
        EngineLicense.Require(Feature.DatabaseSource);
        ValidateDefinition(definition);

        await using DbConnection connection = CreateConnection(definition.ConnectionString);
        await connection.OpenAsync().ConfigureAwait(false);

        await using DbCommand command = connection.CreateCommand();
        command.CommandText = definition.Query;
        command.CommandType = CommandType.Text;
        // A null dictionary is swapped for an empty one, so nothing is bound; each key is used as
        // the parameter name exactly as given, so any prefix the provider needs must already be
        // part of the key.
        foreach (var (name, value) in parameters ?? new Dictionary<string, object?>())
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // Null values are sent as DBNull.Value, the form ADO.NET uses for SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        DataTable table = new DataTable();

        await using DbDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.Default).ConfigureAwait(false);

        for (int i = 0; i < reader.FieldCount; i++)
        {
            // Every column is typed as string whatever the source column type, so callers only
            // ever see text.
            table.Columns.Add(reader.GetName(i), typeof(string));
        }

        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            DataRow row = table.NewRow();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                object raw = reader.GetValue(i);
                // SQL NULL becomes an empty string, and other values go through Convert.ToString,
                // which formats with the current culture; a decimal 3.5 can come out as "3,5"
                // under a comma-decimal culture.
                row[i] = raw is DBNull ? string.Empty : Convert.ToString(raw) ?? string.Empty;
            }
            table.Rows.Add(row);
        }

        return table;
    }

    public async Task<IReadOnlyList<string>> GetColumnNamesAsync(DataSourceDefinition definition)
    {
        EngineLicense.Require(Feature.DatabaseSource);
        ValidateDefinition(definition);

        await using DbConnection connection = CreateConnection(definition.ConnectionString);
        await connection.OpenAsync().ConfigureAwait(false);

        await using DbCommand command = connection.CreateCommand();
        command.CommandText = definition.Query;
        command.CommandType = CommandType.Text;

        // SchemaOnly asks the provider for column metadata without reading rows; no parameters are
        // bound here, even for queries that reference some.
        await using DbDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SchemaOnly).ConfigureAwait(false);

        string[] names = new string[reader.FieldCount];
        for (int i = 0; i < reader.FieldCount; i++)
        {
            names[i] = reader.GetName(i);
        }

        return names;
    }

    private DbConnection CreateConnection(string connectionString)
    {
        // A factory may return null, so this is turned into an error that names the factory type.
        DbConnection connection = _factory.CreateConnection()
            ?? throw new InvalidOperationException($"The DbProviderFactory '{_factory.GetType().FullName}' returned a null connection.");

        connection.ConnectionString = connectionString;
        return connection;
    }

    private static void ValidateDefinition(DataSourceDefinition definition)
    {
        // Whitespace-only values count as missing, for the query as well as the connection string.
        if (string.IsNullOrWhiteSpace(definition.ConnectionString))
        {
            throw new InvalidOperationException("SqlDataProvider requires a non-empty ConnectionString in the DataSourceDefinition.");
        }

        if (string.IsNullOrWhiteSpace(definition.Query))
        {
            throw new InvalidOperationException("SqlDataProvider requires a non-empty Query in the DataSourceDefinition.");
        }
    }
}
