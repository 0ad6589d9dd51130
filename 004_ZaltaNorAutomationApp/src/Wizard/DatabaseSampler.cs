namespace ZaltaNor.Automation.App.Wizard;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using ZaltaNor.Automation.Core.Profiles;

/// <summary>
/// Opens the database a profile is about to read, runs its <see cref="TriggerSettings.SelectSql"/> once
/// and keeps whatever answered. The wizard uses this to offer a database's real column names and to
/// show a handful of its rows.
/// </summary>
/// <remarks>
/// Sample rows are returned as the provider reads them. Runs inside a transaction that is always
/// rolled back, so the probe stays read-only even when <c>SelectSql</c> is a stored procedure.
/// </remarks>
public sealed class DatabaseSampler
{
    private readonly DbProviderFactory _providerFactory;

    public DatabaseSampler(DbProviderFactory providerFactory)
    {
        ArgumentNullException.ThrowIfNull(providerFactory);
        _providerFactory = providerFactory;
    }

    /// <summary>Opens <paramref name="connectionString"/> and returns the error message, or <c>null</c> on success.</summary>
    /// <remarks>
    /// A provider's <see cref="DbException"/>, an <see cref="InvalidOperationException"/>, an
    /// <see cref="ArgumentException"/> or a <see cref="TimeoutException"/> is reported as its message.
    /// </remarks>
    public async Task<string?> TestConnectionAsync(string connectionString, CancellationToken cancellationToken = default)
    {
        try
        {
            using DbConnection connection = CreateConnection(connectionString);
            // Disposing the connection at the end of the using closes it, so the test leaves
            // nothing open.
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (Exception exception) when (exception is DbException or InvalidOperationException or TimeoutException or ArgumentException)
        {
            return exception.Message;
        }
    }

    /// <summary>Runs <paramref name="settings"/>'s <c>SelectSql</c> and reads back what it returns.</summary>
    /// <param name="settings">The connection and query being configured.</param>
    /// <param name="rowLimit">The most rows to keep — a query can return anything, and the wizard shows a handful.</param>
    public async Task<DatabaseSampleResult> SampleAsync(TriggerSettings settings, int rowLimit, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrWhiteSpace(settings.ConnectionString);
        ArgumentException.ThrowIfNullOrWhiteSpace(settings.SelectSql);

        using DbConnection connection = CreateConnection(settings.ConnectionString);
        // Open and transaction errors are not caught here, unlike TestConnectionAsync; the caller
        // sees them as thrown.
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        using DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using DbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = settings.SelectSql;

            // The parameters a query may refer to; no watermark exists yet, so it binds `DBNull`.
            AddParameter(command, "@watermark", DBNull.Value);
            AddParameter(command, "@host", Environment.MachineName);
            AddParameter(command, "@now", DateTime.UtcNow);
            // The trigger's batch limit is what the query sees; rowLimit only caps how many rows
            // are kept.
            AddParameter(command, "@batchSize", settings.BatchLimit);

            using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

            // Names are read before any row, so an empty result still yields its columns.
            List<string> columns = new(reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                columns.Add(reader.GetName(i));
            }

            List<IReadOnlyDictionary<string, string>> rows = [];
            // The count is tested before ReadAsync, so with rowLimit 0 or below no row is read and
            // the reader is not advanced past the limit.
            while (rows.Count < rowLimit && await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Case-insensitive keys: with two columns whose names differ only by case, the
                // later one overwrites the earlier in the row.
                Dictionary<string, string> fields = new(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    object value = reader.GetValue(i);
                    // Invariant culture keeps 1.5 and dates in one form whatever the machine's
                    // locale; DBNull becomes an empty string, so null and empty are
                    // indistinguishable in samples.
                    fields[reader.GetName(i)] = value is DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                }

                rows.Add(fields);
            }

            return new DatabaseSampleResult(columns, rows);
        }
        finally
        {
            // Nothing the probe read may land.
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Creates a connection and gives it <paramref name="connectionString"/>, refusing a factory that makes none.</summary>
    private DbConnection CreateConnection(string connectionString)
    {
        // DbProviderFactory.CreateConnection may return null for a provider without connections,
        // so that becomes a readable error.
        DbConnection connection = _providerFactory.CreateConnection()
            ?? throw new InvalidOperationException(Resources.Strings.Database_NoConnectionFromFactory);

        try
        {
            connection.ConnectionString = connectionString;
        }
        catch
        {
            connection.Dispose();
            throw;
        }

        return connection;
    }

    private static void AddParameter(DbCommand command, string name, object value)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}

/// <summary>
/// What <see cref="DatabaseSampler.SampleAsync"/> read: the query's column names and its first rows.
/// </summary>
public sealed record DatabaseSampleResult
{
    public DatabaseSampleResult(IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyDictionary<string, string>> Rows)
    {
        this.Columns = Columns;
        this.Rows = Rows;
    }

    /// <summary>The query's column names, in the order it returns them.</summary>
    public IReadOnlyList<string> Columns { get; init; }

    /// <summary>The first rows the query returned — up to the sampler's limit, possibly none.</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string>> Rows { get; init; }

    /// <summary>Deconstructs the sample into its columns and rows.</summary>
    public void Deconstruct(out IReadOnlyList<string> Columns, out IReadOnlyList<IReadOnlyDictionary<string, string>> Rows)
    {
        Columns = this.Columns;
        Rows = this.Rows;
    }
}
