using System.Collections;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Profiles;

namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>
/// Polls a database through any ADO.NET provider: every <see cref="TriggerSettings.PollSeconds"/>
/// it runs the profile's <see cref="TriggerSettings.SelectSql"/> with the parameters
/// <c>@watermark</c>, <c>@host</c>, <c>@now</c> and <c>@batchSize</c>, and turns up to
/// <see cref="TriggerSettings.BatchLimit"/> rows into one batch keyed by
/// <see cref="TriggerSettings.RowKeyColumn"/>. Each row is acknowledged through
/// <see cref="DatabaseTriggerAck"/>; when the batch ends, a watermark store (claim mode Watermark)
/// advances to the highest <see cref="TriggerSettings.WatermarkColumn"/> value the batch read.
/// </summary>
/// <remarks>
/// The next poll waits until the batch it gave out has ended, so rows still printing are never
/// read a second time. Batches share one id, so the ledger knows a row it already settled even when
/// the query returns it again.
/// </remarks>
public sealed class DatabaseTriggerSource : ITriggerSource
{
    /// <summary>The batch id of every database batch; the ledger keys a row by profile, batch and row key.</summary>
    public const string BatchId = "db";

    private readonly TriggerSettings _settings;
    private readonly DbProviderFactory _providerFactory;
    private readonly IWatermarkStore? _watermarks;
    private readonly TimeProvider _time;
    private readonly CultureInfo _culture;
    private string? _watermark;

    /// <param name="culture">Formats the values read into row fields; null = invariant culture.</param>
    public DatabaseTriggerSource(
        string id,
        TriggerSettings settings,
        DbProviderFactory providerFactory,
        IWatermarkStore? watermarks = null,
        TimeProvider? timeProvider = null,
        CultureInfo? culture = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(providerFactory);

        Id = id;
        _settings = settings;
        _providerFactory = providerFactory;
        _watermarks = watermarks;
        _time = timeProvider ?? TimeProvider.System;
        _culture = culture ?? CultureInfo.InvariantCulture;
    }

    /// <inheritdoc />
    public string Id { get; }

    /// <inheritdoc />
    public async IAsyncEnumerable<TriggerBatch> WatchAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (_watermarks is not null)
        {
            _watermark = await _watermarks.LoadAsync(cancellationToken).ConfigureAwait(false);
        }

        while (true)
        {
            var (rows, highest) = await PollAsync(cancellationToken).ConfigureAwait(false);
            if (rows.Count > 0)
            {
                var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                var ack = new PollAck(this, new DatabaseTriggerAck(_settings, _providerFactory, _time), highest, finished);
                yield return new TriggerBatch(BatchId, rows, ack);
                await finished.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            }

            await Task.Delay(TimeSpan.FromSeconds(_settings.PollSeconds), _time, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>One run of the query: its rows, and the highest watermark value among them.</summary>
    private async Task<(List<TriggerRow> Rows, object? Highest)> PollAsync(CancellationToken cancellationToken)
    {
        using DbConnection connection = _providerFactory.CreateConnection()
            ?? throw new InvalidOperationException(CoreText.Get("Db_AckFactoryReturnedNoConnection"));
        connection.ConnectionString = _settings.ConnectionString;
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        using DbCommand command = connection.CreateCommand();
        command.CommandText = _settings.SelectSql;
        DbParameterHelper.Add(command, "@watermark", _watermark);
        DbParameterHelper.Add(command, "@host", Environment.MachineName);
        DbParameterHelper.Add(command, "@now", _time.GetUtcNow().UtcDateTime);
        DbParameterHelper.Add(command, "@batchSize", _settings.BatchLimit);

        using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var keyOrdinal = Ordinal(reader, _settings.RowKeyColumn)
            ?? throw new InvalidOperationException(CoreText.Format("Db_ColumnNotInResult", _settings.RowKeyColumn ?? string.Empty));
        int? watermarkOrdinal = _watermarks is null ? null
            : Ordinal(reader, _settings.WatermarkColumn)
              ?? throw new InvalidOperationException(CoreText.Format("Db_ColumnNotInResult", _settings.WatermarkColumn ?? string.Empty));

        var rows = new List<TriggerRow>();
        object? highest = null;
        while (rows.Count < _settings.BatchLimit && await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (watermarkOrdinal is { } w && reader.GetValue(w) is var mark and not DBNull
                && (highest is null || Comparer.Default.Compare(mark, highest) > 0))
            {
                highest = mark;
            }

            // The key goes back into the ack SQL as @rowKey, so it keeps the invariant form.
            var key = Convert.ToString(reader.GetValue(keyOrdinal), CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var value = reader.GetValue(i);
                fields[reader.GetName(i)] = value is DBNull ? string.Empty : Convert.ToString(value, _culture) ?? string.Empty;
            }

            rows.Add(new TriggerRow(key, fields));
        }

        return (rows, highest);
    }

    private static int? Ordinal(DbDataReader reader, string? column)
    {
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), column, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>The watermark as it is stored and bound again: dates in round-trip form, the rest invariant.</summary>
    private static string Format(object value) => value switch
    {
        DateTime date => date.ToString("O", CultureInfo.InvariantCulture),
        DateTimeOffset date => date.ToString("O", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
    };

    /// <summary>Passes each row on to the SQL ack, and advances the watermark once the batch ends.</summary>
    private sealed class PollAck : ITriggerAck
    {
        private readonly DatabaseTriggerSource _source;
        private readonly DatabaseTriggerAck _rows;
        private readonly object? _highest;
        private readonly TaskCompletionSource _finished;

        public PollAck(DatabaseTriggerSource source, DatabaseTriggerAck rows, object? highest, TaskCompletionSource finished)
        {
            _source = source;
            _rows = rows;
            _highest = highest;
            _finished = finished;
        }

        public Task RowPrintedAsync(TriggerRow row, PrintReceipt receipt, CancellationToken cancellationToken) =>
            _rows.RowPrintedAsync(row, receipt, cancellationToken);

        public Task RowFailedAsync(TriggerRow row, JobError error, CancellationToken cancellationToken) =>
            _rows.RowFailedAsync(row, error, cancellationToken);

        public async Task BatchFinishedAsync(BatchOutcome outcome, CancellationToken cancellationToken)
        {
            try
            {
                await _rows.BatchFinishedAsync(outcome, cancellationToken).ConfigureAwait(false);
                if (_source._watermarks is not null && _highest is not null)
                {
                    var watermark = Format(_highest);
                    await _source._watermarks.SaveAsync(watermark, cancellationToken).ConfigureAwait(false);
                    _source._watermark = watermark;
                }
            }
            finally
            {
                _finished.TrySetResult();
            }
        }
    }
}
