using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Triggers;
using Microsoft.Data.Sqlite;

using System.Data;

namespace ZaltaNor.Automation.Core.Ledger;

/// <summary>
/// The ledger over one SQLite database. One writer at a
/// time: every access goes through a single gate, because concurrent
/// writers produce SQLITE_BUSY rather than a queue.
/// </summary>
public sealed class SqliteJobLedger : IJobLedger, IDisposable
{
    public SqliteJobLedger(string databasePath, TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        _time = timeProvider ?? TimeProvider.System;

        var directory = Path.GetDirectoryName(databasePath);

        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        _connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private
        }.ToString());

        _connection.Open();
        Initialise();
    }

    // ---- schema -------------------------------------------------------

    private void Initialise()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = FULL;

            CREATE TABLE IF NOT EXISTS rows (
                profile_id           TEXT NOT NULL,
                batch_id             TEXT NOT NULL,
                row_key              TEXT NOT NULL,
                state                TEXT NOT NULL,
                input_json           TEXT,
                template_fingerprint TEXT,
                printer_name         TEXT,
                copies               INTEGER NOT NULL DEFAULT 0,
                error_code           TEXT,
                error_message        TEXT,
                attempts             INTEGER NOT NULL DEFAULT 0,
                first_seen_utc       TEXT NOT NULL,
                updated_utc          TEXT NOT NULL,
                reprint_of           TEXT,
                reprint_by           TEXT,
                reprint_comment      TEXT,
                PRIMARY KEY (profile_id, batch_id, row_key)
            );

            CREATE TABLE IF NOT EXISTS steps (
                profile_id TEXT NOT NULL,
                batch_id   TEXT NOT NULL,
                row_key    TEXT NOT NULL,
                stage      TEXT NOT NULL,
                at_utc     TEXT NOT NULL,
                detail     TEXT
            );

            CREATE INDEX IF NOT EXISTS ix_steps_row
                ON steps (profile_id, batch_id, row_key);
            CREATE INDEX IF NOT EXISTS ix_rows_updated
                ON rows (updated_utc DESC);
            """;

        command.ExecuteNonQuery();
    }

    // ---- work ---------------------------------------------------------

    private async Task<T> LockedAsync<T>(Func<SqliteConnection, T> work, CancellationToken cancellationToken)
    {
        // Waiting before the try ensures Release only runs when the wait succeeded; a cancelled
        // wait never releases a slot it did not take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // The work runs synchronously on the pool while the gate is held, so the one
            // connection is never used by two callers at once. The cancellation token only stops
            // the wait or a not-yet-started run; work already running finishes.
            return await Task.Run(() => work(_connection), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Round-trip "O" format keeps every timestamp the same length and offset, so the text
    /// comparisons in ORDER BY, tally cutoffs and pruning sort in time order. Mixing another format
    /// into these columns would break those comparisons.
    /// </summary>
    private string Now() => _time.GetUtcNow().ToString("O");

    public Task<bool> TryClaimAsync(
        string profileId, string batchId, TriggerRow row,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);

        return LockedAsync(connection =>
        {
            using var transaction = connection.BeginTransaction();

            using (var check = connection.CreateCommand())
            {
                check.Transaction = transaction;
                check.CommandText =
                    "SELECT state FROM rows WHERE profile_id=$p AND batch_id=$b AND row_key=$r";

                check.Parameters.AddWithValue("$p", profileId);
                check.Parameters.AddWithValue("$b", batchId);
                check.Parameters.AddWithValue("$r", row.RowKey);

                // A row already at InProgress is claimed again (attempts incremented), so a crash
                // mid-print lets the next poll retry it; any settled state (Printed, Skipped,
                // Failed, Quarantined) returns false and is never reprinted by a claim.
                if (check.ExecuteScalar() is string existing
                    && existing != nameof(RowState.InProgress))
                {
                    return false;
                }
            }

            var now = Now();

            using (var claim = connection.CreateCommand())
            {
                claim.Transaction = transaction;
                // On conflict only attempts and updated_utc change: state is already InProgress
                // here, and first_seen_utc and input_json keep the values from the first claim.
                claim.CommandText = """
                    INSERT INTO rows (profile_id, batch_id, row_key, state, input_json,
                                      attempts, first_seen_utc, updated_utc)
                    VALUES ($p, $b, $r, $s, $i, 1, $now, $now)
                    ON CONFLICT (profile_id, batch_id, row_key) DO UPDATE SET
                        attempts    = attempts + 1,
                        updated_utc = $now
                    """;

                claim.Parameters.AddWithValue("$p", profileId);
                claim.Parameters.AddWithValue("$b", batchId);
                claim.Parameters.AddWithValue("$r", row.RowKey);
                claim.Parameters.AddWithValue("$s", nameof(RowState.InProgress));
                claim.Parameters.AddWithValue(
                    "$i",
                    System.Text.Json.JsonSerializer.Serialize(row.Fields));
                claim.Parameters.AddWithValue("$now", now);

                claim.ExecuteNonQuery();
            }

            AppendStep(connection, transaction, profileId, batchId, row.RowKey,
                JobStage.Claimed, null, now);

            transaction.Commit();
            return true;
        }, cancellationToken);
    }

    private static void AppendStep(
        SqliteConnection connection, SqliteTransaction? transaction,
        string profileId, string batchId, string rowKey,
        JobStage stage, string? detail, string atUtc)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO steps (profile_id, batch_id, row_key, stage, at_utc, detail)
            VALUES ($p, $b, $r, $s, $t, $d)
            """;

        command.Parameters.AddWithValue("$p", profileId);
        command.Parameters.AddWithValue("$b", batchId);
        command.Parameters.AddWithValue("$r", rowKey);
        command.Parameters.AddWithValue("$s", stage.ToString());
        command.Parameters.AddWithValue("$t", atUtc);
        command.Parameters.AddWithValue("$d", detail ?? (object)DBNull.Value);

        command.ExecuteNonQuery();
    }

    public Task RecordStepAsync(
        string profileId, string batchId, string rowKey, JobStage stage,
        string? detail = null, CancellationToken cancellationToken = default) =>
        LockedAsync(connection =>
        {
            AppendStep(connection, null, profileId, batchId, rowKey, stage, detail, Now());
            return 0;
        }, cancellationToken);

    private Task SetOutcomeAsync(
        string profileId, string batchId, string rowKey,
        RowState state, Action<SqliteCommand> extra, string extraSql,
        JobStage? step, string? stepDetail,
        CancellationToken cancellationToken) =>
        LockedAsync(connection =>
        {
            using var transaction = connection.BeginTransaction();
            var now = Now();

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // extraSql is appended as raw SQL text and must start with a comma; only the fixed
                // literals from the Mark methods are passed here, and their values go through
                // parameters set by extra.
                command.CommandText =
                    $"UPDATE rows SET state=$s, updated_utc=$now{extraSql}" +
                    " WHERE profile_id=$p AND batch_id=$b AND row_key=$r";

                command.Parameters.AddWithValue("$s", state.ToString());
                command.Parameters.AddWithValue("$now", now);
                command.Parameters.AddWithValue("$p", profileId);
                command.Parameters.AddWithValue("$b", batchId);
                command.Parameters.AddWithValue("$r", rowKey);

                extra?.Invoke(command);

                // If no row matches the key, the update touches nothing, yet a step is still
                // appended when one is given, so steps can exist for a key with no row.
                command.ExecuteNonQuery();
            }

            if (step is { } stage)
            {
                AppendStep(connection, transaction, profileId, batchId, rowKey,
                    stage, stepDetail, now);
            }

            transaction.Commit();
            return 0;
        }, cancellationToken);

    public Task MarkPrintedAsync(
        string profileId, string batchId, string rowKey,
        PrintReceipt receipt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);

        return SetOutcomeAsync(profileId, batchId, rowKey,
            RowState.Printed,
            command =>
            {
                command.Parameters.AddWithValue("$printer", receipt.PrinterName);
                command.Parameters.AddWithValue("$copies", receipt.Copies);
                command.Parameters.AddWithValue(
                    "$fp", receipt.TemplateFingerprint ?? (object)DBNull.Value);
            },
            ", printer_name=$printer, copies=$copies, template_fingerprint=$fp," +
            " error_code=NULL, error_message=NULL",
            JobStage.Sent, receipt.PrinterName, cancellationToken);
    }

    public Task MarkSkippedAsync(
        string profileId, string batchId, string rowKey, string reason,
        CancellationToken cancellationToken = default) =>
        SetOutcomeAsync(profileId, batchId, rowKey,
            RowState.Skipped,
            command => command.Parameters.AddWithValue("$msg", reason),
            ", error_message=$msg",
            step: null, stepDetail: null, cancellationToken);

    public Task MarkFailedAsync(
        string profileId, string batchId, string rowKey, JobError error,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(error);

        return SetOutcomeAsync(profileId, batchId, rowKey,
            RowState.Failed,
            command =>
            {
                command.Parameters.AddWithValue("$code", error.Code);
                command.Parameters.AddWithValue("$msg", error.Message);
            },
            ", error_code=$code, error_message=$msg",
            step: null, stepDetail: null, cancellationToken);
    }

    public Task<int> QuarantineStaleAsync(CancellationToken cancellationToken = default) =>
        LockedAsync<int>(connection =>
        {
            using var command = connection.CreateCommand();
            // Every InProgress row is quarantined, regardless of age, so this is meant for when no
            // claim can still be live, such as at startup. COALESCE keeps any error already
            // recorded and fills a fixed code and message only when empty. Returns the number of
            // rows changed.
            command.CommandText = """
                UPDATE rows
                   SET state = $q, updated_utc = $now,
                       error_code = COALESCE(error_code, 'LP-1900'),
                       error_message = COALESCE(error_message, $staleMessage)
                 WHERE state = $p
                """;

            command.Parameters.AddWithValue("$staleMessage", CoreText.Get("Ledger_StaleRowQuarantined"));
            command.Parameters.AddWithValue("$q", nameof(RowState.Quarantined));
            command.Parameters.AddWithValue("$p", nameof(RowState.InProgress));
            command.Parameters.AddWithValue("$now", Now());

            return command.ExecuteNonQuery();
        }, cancellationToken);

    public Task<LedgerRow?> GetRowAsync(
        string profileId, string batchId, string rowKey,
        CancellationToken cancellationToken = default) =>
        LockedAsync<LedgerRow?>(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT * FROM rows WHERE profile_id=$p AND batch_id=$b AND row_key=$r";

            command.Parameters.AddWithValue("$p", profileId);
            command.Parameters.AddWithValue("$b", batchId);
            command.Parameters.AddWithValue("$r", rowKey);

            using var reader = command.ExecuteReader();
            return reader.Read() ? Read(reader) : null;
        }, cancellationToken);

    public Task<IReadOnlyList<LedgerStep>> GetStepsAsync(
        string profileId, string batchId, string rowKey,
        CancellationToken cancellationToken = default) =>
        LockedAsync<IReadOnlyList<LedgerStep>>(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT stage, at_utc, detail FROM steps
                 WHERE profile_id=$p AND batch_id=$b AND row_key=$r
                 ORDER BY rowid
                """;

            command.Parameters.AddWithValue("$p", profileId);
            command.Parameters.AddWithValue("$b", batchId);
            command.Parameters.AddWithValue("$r", rowKey);

            var steps = new List<LedgerStep>();
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                steps.Add(new LedgerStep(
                    Enum.TryParse<JobStage>(reader.GetString(0), out var stage)
                        ? stage : JobStage.Unknown,
                    ParseTime(reader.GetString(1)),
                    reader.IsDBNull(2) ? null : reader.GetString(2)));
            }

            return steps;
        }, cancellationToken);

    public Task<IReadOnlyList<LedgerRow>> RecentAsync(
        string? profileId = null, int limit = 200,
        CancellationToken cancellationToken = default) =>
        LockedAsync<IReadOnlyList<LedgerRow>>(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT * FROM rows " +
                (profileId is null ? "" : "WHERE profile_id=$p ") +
                "ORDER BY updated_utc DESC LIMIT $n";

            if (profileId is not null)
            {
                command.Parameters.AddWithValue("$p", profileId);
            }

            // limit goes straight to SQLite; a negative value there means no limit.
            command.Parameters.AddWithValue("$n", limit);

            var rows = new List<LedgerRow>();
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                rows.Add(Read(reader));
            }

            return rows;
        }, cancellationToken);

    private const string TallySelect =
        "SELECT profile_id, state, COUNT(*), MAX(updated_utc)\r\n  FROM rows";

    private const string TallyGroupBy =
        " GROUP BY profile_id, state";

    public Task<IReadOnlyDictionary<string, ProfileTally>> TallyAsync(
        CancellationToken cancellationToken = default) =>
        LockedAsync<IReadOnlyDictionary<string, ProfileTally>>(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = TallySelect + TallyGroupBy;

            return ReadTally(command);
        }, cancellationToken);

    public Task<IReadOnlyDictionary<string, ProfileTally>> TallySinceAsync(
        IReadOnlyDictionary<string, DateTimeOffset> startedAt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(startedAt);

        // An empty map would give "WHERE " with nothing after it, which is invalid SQL, so it is
        // answered here without touching the database.
        if (startedAt.Count == 0)
        {
            // No profiles with work this session means no tallies, not
            // "tally everything".
            return Task.FromResult<IReadOnlyDictionary<string, ProfileTally>>(
                new Dictionary<string, ProfileTally>(StringComparer.Ordinal));
        }

        return LockedAsync<IReadOnlyDictionary<string, ProfileTally>>(connection =>
        {
            using var command = connection.CreateCommand();

            // Real parameters per profile, on purpose, rather than building
            // the condition by string concatenation of the ids.
            var arms = new List<string>(startedAt.Count);
            var index = 0;

            foreach (var (profileId, since) in startedAt)
            {
                arms.Add($"(profile_id = $p{index} AND updated_utc >= $t{index})");
                command.Parameters.AddWithValue($"$p{index}", profileId);
                // Converted to UTC first so the text matches the stored round-trip format;
                // comparing a non-UTC offset string against stored values would misorder them.
                command.Parameters.AddWithValue($"$t{index}", since.ToUniversalTime().ToString("O"));
                index++;
            }

            command.CommandText = TallySelect +
                " WHERE " + string.Join(" OR ", arms) + TallyGroupBy;

            return ReadTally(command);
        }, cancellationToken);
    }

    /// <summary>
    /// Shared by both reads, so the result shape and the rule for
    /// <see cref="ProfileTally.LastActivityUtc"/> are guaranteed identical.
    /// </summary>
    private static IReadOnlyDictionary<string, ProfileTally> ReadTally(SqliteCommand command)
    {
        var tallies = new Dictionary<string, ProfileTally>(StringComparer.Ordinal);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            var profileId = reader.GetString(0);
            // One result row per profile and state; rows for the same profile are merged into one
            // tally.
            var count = reader.GetInt32(2);

            DateTimeOffset? activity = reader.IsDBNull(3)
                ? null
                : DateTimeOffset.Parse(reader.GetString(3),
                    System.Globalization.CultureInfo.InvariantCulture);

            var current = tallies.TryGetValue(profileId, out var existing)
                ? existing
                : ProfileTally.Empty(profileId);

            // A state text that is unknown or not listed still counts towards last activity but
            // adds to no counter.
            current = Enum.TryParse<RowState>(reader.GetString(1), out var state)
                ? state switch
                {
                    RowState.Printed => current with { Printed = current.Printed + count },
                    RowState.Failed => current with { Failed = current.Failed + count },
                    RowState.Skipped => current with { Skipped = current.Skipped + count },
                    RowState.Quarantined => current with { Quarantined = current.Quarantined + count },
                    RowState.InProgress => current with { InProgress = current.InProgress + count },
                    _ => current
                }
                : current;

            if (activity is not null &&
                (current.LastActivityUtc is null ||
                 activity.Value > current.LastActivityUtc.Value))
            {
                current = current with { LastActivityUtc = activity };
            }

            tallies[profileId] = current;
        }

        return tallies;
    }

    public Task<string> RecordReprintAsync(
        LedgerRow original, string by, string? comment,
        PrintReceipt receipt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentException.ThrowIfNullOrWhiteSpace(by);
        ArgumentNullException.ThrowIfNull(receipt);

        return LockedAsync(connection =>
        {
            // A fresh GUID suffix makes every reprint its own row, so the same original can be
            // reprinted any number of times without a key conflict, and the original row stays
            // unchanged.
            var reprintKey = $"{original.RowKey}#reprint-{Guid.NewGuid():n}";
            var now = Now();

            using var transaction = connection.BeginTransaction();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
                    INSERT INTO rows (profile_id, batch_id, row_key, state, input_json,
                                      template_fingerprint, printer_name, copies, attempts,
                                      first_seen_utc, updated_utc, reprint_of, reprint_by, reprint_comment)
                    VALUES ($p, $b, $r, $s, $i, $fp, $printer, $copies, 1, $now, $now, $of, $by, $comment)
                    """;

                command.Parameters.AddWithValue("$p", original.ProfileId);
                command.Parameters.AddWithValue("$b", original.BatchId);
                command.Parameters.AddWithValue("$r", reprintKey);
                command.Parameters.AddWithValue("$s", nameof(RowState.Printed));
                command.Parameters.AddWithValue("$i", original.InputJson ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$fp", receipt.TemplateFingerprint ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$printer", receipt.PrinterName);
                command.Parameters.AddWithValue("$copies", receipt.Copies);
                command.Parameters.AddWithValue("$now", now);
                command.Parameters.AddWithValue("$of", original.RowKey);
                command.Parameters.AddWithValue("$by", by);
                command.Parameters.AddWithValue("$comment", comment ?? (object)DBNull.Value);

                command.ExecuteNonQuery();
            }

            AppendStep(connection, transaction, original.ProfileId, original.BatchId,
                reprintKey, JobStage.Sent, receipt.PrinterName, now);

            transaction.Commit();
            return reprintKey;
        }, cancellationToken);
    }

    public Task PruneAsync(
        TimeSpan detailOlderThan, TimeSpan keysOlderThan,
        CancellationToken cancellationToken = default)
    {
        // Detail must not outlive keys: with a longer detail window, rows would be deleted while
        // their steps remained. Equal windows are allowed.
        if (detailOlderThan > keysOlderThan)
        {
            throw new ArgumentException(
                CoreText.Get("Ledger_PruneDetailOutlivesKeys"), nameof(detailOlderThan));
        }

        return LockedAsync(connection =>
        {
            var now = _time.GetUtcNow();
            var detailCutoff = now.Subtract(detailOlderThan).ToString("O");
            var keyCutoff = now.Subtract(keysOlderThan).ToString("O");

            using var transaction = connection.BeginTransaction();

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Steps go by their own time, input_json by the row's last update, and whole rows
                // go after the longer window. Rows are deleted without their steps, so steps newer
                // than the detail cutoff can remain for a deleted key until they age out.
                command.CommandText = """
                    DELETE FROM steps WHERE at_utc < $detail;
                    UPDATE rows SET input_json = NULL WHERE updated_utc < $detail;
                    DELETE FROM rows WHERE updated_utc < $keys;
                    """;

                command.Parameters.AddWithValue("$detail", detailCutoff);
                command.Parameters.AddWithValue("$keys", keyCutoff);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        }, cancellationToken);
    }

    // ---- reading ------------------------------------------------------

    private static DateTimeOffset ParseTime(string value) =>
        DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : DateTimeOffset.MinValue;

    private static LedgerRow Read(SqliteDataReader reader) => new()
    {
        ProfileId = reader.GetString(reader.GetOrdinal("profile_id")),
        BatchId = reader.GetString(reader.GetOrdinal("batch_id")),
        RowKey = reader.GetString(reader.GetOrdinal("row_key")),

        State = Enum.TryParse<RowState>(
            reader.GetString(reader.GetOrdinal("state")), out var state)
            ? state
            : RowState.Quarantined,

        InputJson = Nullable(reader, "input_json"),
        TemplateFingerprint = Nullable(reader, "template_fingerprint"),
        PrinterName = Nullable(reader, "printer_name"),
        Copies = reader.GetInt32(reader.GetOrdinal("copies")),
        ErrorCode = Nullable(reader, "error_code"),
        ErrorMessage = Nullable(reader, "error_message"),
        Attempts = reader.GetInt32(reader.GetOrdinal("attempts")),

        FirstSeenUtc = ParseTime(reader.GetString(reader.GetOrdinal("first_seen_utc"))),
        UpdatedUtc = ParseTime(reader.GetString(reader.GetOrdinal("updated_utc"))),

        ReprintOf = Nullable(reader, "reprint_of"),
        ReprintBy = Nullable(reader, "reprint_by"),
        ReprintComment = Nullable(reader, "reprint_comment")
    };

    private static string? Nullable(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    public void Dispose()
    {
        _connection.Dispose();
        _gate.Dispose();

        // Let go of the file itself. Without this, pooled connections keep
        // the database locked after the ledger is gone.
        SqliteConnection.ClearAllPools();
    }

    private readonly SqliteConnection _connection;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly TimeProvider _time;
}
