using System.Data.Common;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Profiles;

namespace ZaltaNor.Automation.Core.Triggers;

public sealed class DatabaseTriggerAck : ITriggerAck
{
    private readonly TriggerSettings _settings;
    private readonly DbProviderFactory _providerFactory;
    private readonly TimeProvider _time;

    public DatabaseTriggerAck(
        TriggerSettings settings,
        DbProviderFactory providerFactory,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(providerFactory);

        _settings = settings;
        _providerFactory = providerFactory;
        _time = timeProvider ?? TimeProvider.System;
    }

    public Task RowPrintedAsync(TriggerRow row, PrintReceipt receipt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(row);
        return RunAsync(_settings.OnSuccessSql, row.RowKey, string.Empty, string.Empty, cancellationToken);
    }

    public Task RowFailedAsync(TriggerRow row, JobError error, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(error);
        return RunAsync(_settings.OnFailureSql, row.RowKey, error.Message, error.Code, cancellationToken);
    }

    public Task BatchFinishedAsync(BatchOutcome outcome, CancellationToken cancellationToken)
        => Task.CompletedTask;

    private async Task RunAsync(
        string sql,
        string rowKey,
        string error,
        string errorCode,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return;
        }

        using DbConnection connection = _providerFactory.CreateConnection()
            ?? throw new InvalidOperationException(CoreText.Get("Db_AckFactoryReturnedNoConnection"));
        connection.ConnectionString = _settings.ConnectionString;
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        DbParameterHelper.Add(command, "@rowKey", rowKey);
        DbParameterHelper.Add(command, "@now", _time.GetUtcNow().UtcDateTime);
        DbParameterHelper.Add(command, "@error", error);
        DbParameterHelper.Add(command, "@errorCode", errorCode);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
