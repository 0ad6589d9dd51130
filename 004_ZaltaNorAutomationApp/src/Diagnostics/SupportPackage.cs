using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ZaltaNor.Automation.App.Diagnostics;

/// <summary>
/// Builds a ZIP of what support needs (logs, profiles, ledger) as a single file.
///
/// <para>
/// The ledger may be held open by the service, so it is snapshotted through
/// the SQLite online backup API and the live file is never touched. A ledger
/// that cannot be snapshotted is left out, with a note.
/// </para>
///
/// <para>
/// Connection-string secrets are always replaced; row data is only kept when
/// asked for.
/// </para>
/// </summary>
public static class SupportPackage
{
    /// <summary>Replaces every secret value; the key names stay.</summary>
    private const string Hidden = "********";

    /// <summary>
    /// Builds the package at OutputPath and returns the entry names written, in order. Any part
    /// that cannot be read is left out and recorded in about.txt rather than failing the whole
    /// package.
    /// </summary>
    public static IReadOnlyList<string> Create(SupportPackageOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A bare file name has no directory part, so nothing is created and the file lands in the
        // working directory.
        string? directory = Path.GetDirectoryName(options.OutputPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var written = new List<string>();
        var notes = new List<string>();

        // ZipArchiveMode.Create fails on an existing file, so a repeated build to the same path
        // throws IOException, which the caller reports.
        using (ZipArchive zip = ZipFile.Open(options.OutputPath, ZipArchiveMode.Create))
        {
            AddLogs(zip, options, written, notes);
            AddProfiles(zip, options, written, notes);
            AddLedger(zip, options, written, notes);
            AddFile(zip, Path.Combine(options.DataRoot, "heartbeat.json"), "heartbeat.json", written);
            AddText(zip, "printers.txt", Printers(notes), written);
            AddText(zip, "events.txt", ServiceEvents(options.LogDays, notes), written);
            // about.txt must come last: it lists the written entries and notes, so anything added
            // after it would be missing from its contents.
            AddText(zip, "about.txt", About(options, written, notes), written);
        }

        return written;
    }

    /// <summary>
    /// The automation logs written within the last <c>LogDays</c> days, plus
    /// the crash log.
    /// </summary>
    private static void AddLogs(
        ZipArchive zip,
        SupportPackageOptions options,
        List<string> written,
        List<string> notes)
    {
        string logs = Path.Combine(options.DataRoot, "Logs");
        if (!Directory.Exists(logs))
        {
            notes.Add("No Logs folder.");
            return;
        }

        // Compared against local last-write time; with LogDays 7, a log last written eight days
        // ago is skipped even if it began earlier.
        DateTime cutoff = DateTime.Now.AddDays(-options.LogDays);
        foreach (string file in Directory.EnumerateFiles(logs, "automation-*.log")
            .Order(StringComparer.OrdinalIgnoreCase))
        {
            if (File.GetLastWriteTime(file) >= cutoff)
            {
                AddFile(zip, file, "logs/" + Path.GetFileName(file), written);
            }
        }

        // Added whatever its age; AddFile skips it when it does not exist.
        AddFile(zip, Path.Combine(logs, "app-crash.log"), "logs/app-crash.log", written);
    }

    private static void AddProfiles(
        ZipArchive zip,
        SupportPackageOptions options,
        List<string> written,
        List<string> notes)
    {
        string profiles = Path.Combine(options.DataRoot, "Profiles");
        if (!Directory.Exists(profiles))
        {
            return;
        }

        // Only the top folder is read; profiles in subfolders are not included.
        foreach (string file in Directory.EnumerateFiles(profiles, "*.json"))
        {
            string text;
            try
            {
                text = RedactProfile(File.ReadAllText(file));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Unreadable or not valid JSON: noted and skipped.
                notes.Add($"Profile {Path.GetFileName(file)} left out: {ex.Message}");
                continue;
            }

            AddText(zip, "profiles/" + Path.GetFileName(file), text, written);
        }
    }

    /// <summary>
    /// A profile's trigger can carry a connection string with a password.
    /// Only the secret values in it are replaced; the rest is kept as is.
    /// </summary>
    internal static string RedactProfile(string json)
    {
        // Comments and trailing commas are accepted so that hand-edited profiles still parse; a
        // literal null parses to no node and is treated as an error.
        JsonNode root = JsonNode.Parse(json, null, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        }) ?? throw new JsonException("Empty profile.");

        if (root["trigger"] is JsonObject trigger)
        {
            // The keys are copied to a list first because assigning to trigger while enumerating
            // it would invalidate the enumerator.
            foreach (string key in trigger.Select(p => p.Key).ToList())
            {
                // Matched case-insensitively, so "ConnectionString" is redacted too; a non-string
                // value, such as an object, is left as is.
                if (string.Equals(key, "connectionString", StringComparison.OrdinalIgnoreCase)
                    && trigger[key] is JsonValue value
                    && value.TryGetValue(out string? connection))
                {
                    trigger[key] = RedactConnectionString(connection);
                }
            }
        }

        return root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            // Connection strings hold `;` and `=`, which the default encoder
            // would escape, making the file read worse.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
    }

    /// <summary>Blanks the values behind secret keys; every other part of the
    /// string, and the key names themselves, survive.</summary>
    internal static string RedactConnectionString(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            // An empty or whitespace string holds no secret and is returned unchanged.
            return connectionString ?? string.Empty;
        }

        var builder = new System.Data.Common.DbConnectionStringBuilder();
        try
        {
            builder.ConnectionString = connectionString;
        }
        catch (ArgumentException)
        {
            // Not a parsable string: call the whole thing a secret.
            return "(hidden: not a readable connection string)";
        }

        // The keys are copied before assignment for the same reason as in RedactProfile. A key
        // such as " Password " is trimmed before the lookup, so it still matches.
        foreach (string key in builder.Keys.Cast<string>().ToList())
        {
            if (SecretKeys.Contains(key.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                builder[key] = Hidden;
            }
        }

        // The builder rewrites the string, so quoting and key case can differ from the input even
        // where nothing was hidden.
        return builder.ConnectionString;
    }

    private static readonly string[] SecretKeys =
    [
        "password", "pwd", "user password", "access token", "accesstoken",
        "client secret", "clientsecret"
    ];

    /// <summary>
    /// A snapshot of the ledger, trimmed to the history window and, unless
    /// asked for, without row data.
    /// </summary>
    private static void AddLedger(
        ZipArchive zip,
        SupportPackageOptions options,
        List<string> written,
        List<string> notes)
    {
        string ledger = Path.Combine(options.DataRoot, "ledger.db");
        if (!File.Exists(ledger))
        {
            notes.Add("No ledger.db.");
            return;
        }

        // A unique temp name keeps two builds that run at once from sharing a snapshot.
        string snapshot = Path.Combine(
            Path.GetTempPath(), "lp-support-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            SnapshotLedger(ledger, snapshot, options.HistoryDays, options.IncludeRowData);
            AddFile(zip, snapshot, "ledger.db", written);
        }
        catch (SqliteException ex)
        {
            notes.Add("History left out: " + ex.Message);
        }
        finally
        {
            // The snapshot is removed even on failure; a delete that fails leaves a temp file
            // behind instead of hiding the real error.
            try { File.Delete(snapshot); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Copies the ledger (backup API, so the service keeps using the live
    /// file), trims it to the window and strips the data, then compacts.
    ///
    /// <para>
    /// Trimming happens on the copy, never the live ledger.
    /// </para>
    /// </summary>
    internal static void SnapshotLedger(
        string ledgerPath,
        string snapshotPath,
        int days,
        bool includeRowData)
    {
        // Read-only and unpooled, so this code never writes to the live ledger and no pooled
        // handle keeps it open afterwards.
        string sourceConnection = new SqliteConnectionStringBuilder
        {
            DataSource = ledgerPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString();

        string targetConnection = new SqliteConnectionStringBuilder
        {
            DataSource = snapshotPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();

        using var source = new SqliteConnection(sourceConnection);
        using var target = new SqliteConnection(targetConnection);
        source.Open();
        target.Open();

        source.BackupDatabase(target);

        // The cutoff is an ISO-8601 "o" string, so the comparison is textual. It only orders
        // correctly if at_utc and updated_utc are stored in the same UTC "o" form.
        string cutoff = DateTimeOffset.UtcNow.AddDays(-days)
            .ToString("o", CultureInfo.InvariantCulture);

        using (SqliteTransaction transaction = target.BeginTransaction())
        {
            // Steps and rows are trimmed separately; each table keeps only entries newer than the
            // cutoff.
            Execute(target, transaction, "DELETE FROM steps WHERE at_utc < $cutoff", cutoff);
            Execute(target, transaction, "DELETE FROM rows WHERE updated_utc < $cutoff", cutoff);
            if (!includeRowData)
            {
                // Runs on every remaining row, so no input_json leaves the machine unless the user
                // ticked the option.
                Execute(target, transaction, "UPDATE rows SET input_json = NULL", null);
            }

            transaction.Commit();
        }

        // After the transaction: VACUUM cannot run inside one.
        Execute(target, null, "VACUUM", null);
    }

    private static void Execute(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string sql,
        string? cutoff)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        if (cutoff is not null)
        {
            command.Parameters.AddWithValue("$cutoff", cutoff);
        }

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// What this window's account sees; a service under another account may
    /// see others. Named as such so it is read as a hint.
    /// </summary>
    private static string Printers(List<string> notes)
    {
        var sb = new StringBuilder()
            .AppendLine("Printers the Windows account running this window sees. The service")
            .AppendLine("may see others: it runs under its own account.")
            .AppendLine();

        try
        {
            using var server = new System.Printing.LocalPrintServer();
            foreach (System.Printing.PrintQueue queue in server.GetPrintQueues(
                new[]
                {
                    System.Printing.EnumeratedPrintQueueTypes.Local,
                    System.Printing.EnumeratedPrintQueueTypes.Connections
                }))
            {
                using System.Printing.PrintQueue q = queue;
                sb.AppendLine(queue.FullName);
            }
        }
        catch (Exception ex) when (ex is System.Printing.PrintSystemException or InvalidOperationException)
        {
            notes.Add("Printers not listed: " + ex.Message);
        }

        return sb.ToString();
    }

    /// <summary>
    /// The events written under our own source in the Application log, last
    /// N days.
    /// </summary>
    private static string ServiceEvents(int days, List<string> notes)
    {
        var sb = new StringBuilder();
        try
        {
            // With days set to 7, the value is 604800000 ms, since timediff compares in
            // milliseconds.
            long milliseconds = (long)TimeSpan.FromDays(days).TotalMilliseconds;
            var query = new EventLogQuery(
                "Application",
                PathType.LogName,
                $"*[System[Provider[@Name='ZaltaNorAutomation'] and TimeCreated[timediff(@SystemTime) <= {milliseconds}]]]");

            using var reader = new EventLogReader(query);
            for (EventRecord? record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
            {
                using (record)
                {
                    // A record without a creation time still produces a line, beginning with the
                    // id.
                    sb.Append(record.TimeCreated?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                        .Append("  ").Append(record.Id).Append("  ").Append(record.LevelDisplayName)
                        .AppendLine()
                        .Append(SafeDescription(record))
                        .AppendLine()
                        .AppendLine();
                }
            }
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            notes.Add("Event log not read: " + ex.Message);
        }

        // An event log that fails to read also yields this text; the reason is in the notes.
        return sb.Length == 0
            ? "No events from ZaltaNorAutomation in this period."
            : sb.ToString();
    }

    /// <summary>
    /// The formatted description, which needs the event source's message
    /// catalogue; without it, the raw parameters are still the information.
    /// </summary>
    private static string SafeDescription(EventRecord record)
    {
        try
        {
            return record.FormatDescription()
                ?? string.Join(" | ", record.Properties.Select(p => p.Value));
        }
        catch (EventLogException)
        {
            return string.Join(" | ", record.Properties.Select(p => p.Value));
        }
    }

    private static string About(
        SupportPackageOptions options,
        List<string> written,
        List<string> notes)
    {
        var sb = new StringBuilder()
            .AppendLine("ZaltaNor Automation - support package")
            .AppendLine()
            .Append("Created:        ").AppendLine(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture))
            .Append("Version:        ").AppendLine(Version())
            .Append("OS:             ").AppendLine(Environment.OSVersion.VersionString)
            .Append("Machine:        ").AppendLine(Environment.MachineName)
            .Append("Service:        ").AppendLine(options.ServiceState ?? "?")
            .Append("Service account:").Append(' ').AppendLine(options.ServiceAccount ?? "?")
            .Append("Log:            last ").Append(options.LogDays).AppendLine(" days")
            .Append("History:        last ").Append(options.HistoryDays).Append(" days, ")
            .AppendLine(options.IncludeRowData ? "with row data" : "without row data (input_json emptied)")
            .AppendLine("Connection strings: passwords replaced by " + Hidden)
            .AppendLine()
            .AppendLine("Contents:");

        foreach (string name in written)
        {
            sb.Append("  ").AppendLine(name);
        }

        if (notes.Count > 0)
        {
            sb.AppendLine().AppendLine("Notes:");
            foreach (string note in notes)
            {
                sb.Append("  ").AppendLine(note);
            }
        }

        return sb.ToString();
    }

    /// <summary>The informational version, else the assembly version.</summary>
    private static string Version()
    {
        System.Reflection.Assembly assembly = typeof(SupportPackage).Assembly;
        return assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                   ?.InformationalVersion
               ?? assembly.GetName().Version?.ToString()
               ?? "?";
    }

    private static void AddFile(
        ZipArchive zip,
        string path,
        string entryName,
        List<string> written)
    {
        if (!File.Exists(path))
        {
            return;
        }

        // ReadWrite and Delete sharing let files the service still holds open, such as the current
        // log, be copied.
        using var source = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using Stream entry = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        source.CopyTo(entry);
        written.Add(entryName);
    }

    private static void AddText(
        ZipArchive zip,
        string entryName,
        string text,
        List<string> written)
    {
        using var writer = new StreamWriter(
            zip.CreateEntry(entryName, CompressionLevel.Optimal).Open(),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.Write(text);
        written.Add(entryName);
    }
}
