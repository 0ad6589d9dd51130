/*
 * Drives a two-step SQL Server connection dialog. In step 1 the user enters server and sign-in
 * fields, and NextStepAsync opens a connection without a catalog to fill Databases and move to
 * step 2. Choosing a database then starts LoadTablesAsync to fill Tables, and choosing a table can
 * write a default query. TryFinish checks the selection and builds ResultConnectionString and
 * ResultQuery. Every connection string comes from BuildConnectionString, which reads the shared
 * observable fields, so values typed in step 1 reach every later connection.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZaltaNor.Designer.Resources;
using Microsoft.Data.SqlClient;

namespace ZaltaNor.Designer.ViewModels;

/// <summary>
/// Two-step wizard: Step 1 — server + authentication; Step 2 — database + table/query.
/// </summary>
public sealed partial class SqlConnectionWizardViewModel : ObservableObject
{
    /// <summary>
    /// Filled by NextStepAsync and cleared and refilled on each successful listing.
    /// </summary>
    public ObservableCollection<string> Databases { get; } = [];

    /// <summary>
    /// Holds "schema.name" strings from LoadTablesAsync and is cleared whenever the selected
    /// database changes.
    /// </summary>
    public ObservableCollection<string> Tables { get; } = [];

    /// <summary>
    /// Setting the generated property runs OnSelectedDatabaseChanged, which reloads Tables.
    /// </summary>
    [ObservableProperty]
    private string _selectedDatabase;

    /// <summary>
    /// Setting the generated property runs OnSelectedTableChanged, which may rewrite Query.
    /// </summary>
    [ObservableProperty]
    private string _selectedTable;

    /// <summary>
    /// True while NextStepAsync or LoadTablesAsync has a connection open.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    // Number of the latest table load and whether that load is still running.
    private int _tablesLoadVersion;
    private bool _tablesLoading;

    /// <summary>Final connection string (includes database) — available after the user clicks "Finish".</summary>
    public string ResultConnectionString { get; private set; } = string.Empty;

    /// <summary>SQL query — available after the user clicks "Finish".</summary>
    public string ResultQuery { get; private set; } = string.Empty;

    /// <summary>
    /// Pre-fills the step 1 fields from an earlier connection string and query, so editing an
    /// existing source starts from its current values.
    /// </summary>
    public SqlConnectionWizardViewModel(string existingConnectionString = null, string existingQuery = null)
    {
        if (!string.IsNullOrWhiteSpace(existingConnectionString))
        {
            try
            {
                var b = new SqlConnectionStringBuilder(existingConnectionString);
                Server = b.DataSource ?? string.Empty;
                // Assigns the backing field rather than the property, so OnSelectedDatabaseChanged
                // does not fire and no table load starts here. An empty catalog becomes null, so
                // NextStepAsync later picks the first listed database.
                _selectedDatabase = string.IsNullOrEmpty(b.InitialCatalog) ? null : b.InitialCatalog;
                UseWindowsAuth = b.IntegratedSecurity;
                Username = b.UserID ?? string.Empty;
                Password = b.Password ?? string.Empty;
                TrustServerCertificate = b.TrustServerCertificate;
            }
            catch
            {
                // Invalid connection string — leave the defaults.
            }
        }

        Query = existingQuery ?? string.Empty;
    }

    [RelayCommand]
    private async Task NextStepAsync()
    {
        // Clears the previous message so HasError reflects only this attempt.
        ErrorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(Server))
        {
            ErrorMessage = Strings.Get("Sql_ErrServer");
            return;
        }

        // SQL sign-in needs a user name, while Windows sign-in uses the current account.
        if (!UseWindowsAuth && string.IsNullOrWhiteSpace(Username))
        {
            ErrorMessage = Strings.Get("Sql_ErrUser");
            return;
        }

        IsBusy = true;
        try
        {
            // Temporary connection WITHOUT initial catalog — needed to list databases.
            var connStr = BuildConnectionString(includeDatabase: false);
            // ConfigureAwait(true) keeps continuations on the UI thread, which the
            // ObservableCollection updates below rely on.
            await using var conn = new SqlConnection(connStr);
            await conn.OpenAsync().ConfigureAwait(true);

            var names = new List<string>();
            await using (var cmd = conn.CreateCommand())
            {
                // Skips the four system databases (ids 1 to 4), databases that are not online and
                // databases the login cannot open.
                cmd.CommandText =
                    "SELECT name " +
                    "FROM sys.databases " +
                    "WHERE database_id > 4 " +
                    "AND state_desc = 'ONLINE' " +
                    "AND HAS_DBACCESS(name) = 1 " +
                    "ORDER BY name;";
                await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(true);
                while (await reader.ReadAsync().ConfigureAwait(true))
                    names.Add(reader.GetString(0));
            }

            // Names are collected first and the collection is touched only after the reader
            // finishes, so a failed read leaves the old list in place.
            Databases.Clear();
            // If the previous database is gone, assigning a new one fires
            // OnSelectedDatabaseChanged, which loads tables. If it is still present, the else
            // branch loads tables directly, because re-assigning the same value raises no change.
            // With no names, SelectedDatabase becomes null and Tables stays empty.
            foreach (var n in names) Databases.Add(n);

            // Previously selected database — if still present, keep it; otherwise pick the first one.
            if (SelectedDatabase == null || !names.Contains(SelectedDatabase))
                SelectedDatabase = names.FirstOrDefault();
            else
                _ = LoadTablesAsync(SelectedDatabase);

            // Only reached when listing succeeded; on failure the wizard stays on step 1 with the
            // error shown.
            CurrentStep = 2;
        }
        catch (Exception ex)
        {
            // Connection, sign-in and query failures all land here, and the server's message is
            // passed into the localized text.
            ErrorMessage = Strings.Format("Sql_ErrConnect", ex.Message);
        }
        finally
        {
            IsBusy = _tablesLoading;
        }
    }

    [RelayCommand]
    private void PreviousStep()
    {
        // Going back keeps Databases, the selection and Query, so NextStepAsync can restore the
        // same database later.
        ErrorMessage = string.Empty;
        CurrentStep  = 1;
    }

    /// <summary>
    /// Started without awaiting from OnSelectedDatabaseChanged and NextStepAsync, so all errors are
    /// caught here, and those of the latest load are shown through ErrorMessage.
    /// </summary>
    private async Task LoadTablesAsync(string database)
    {
        var version = ++_tablesLoadVersion;
        _tablesLoading = true;
        ErrorMessage = string.Empty;
        IsBusy       = true;
        try
        {
            // A new connection is opened with the selected database as initial catalog.
            var connStr = BuildConnectionString(includeDatabase: true, databaseOverride: database);
            await using var conn = new SqlConnection(connStr);
            await conn.OpenAsync().ConfigureAwait(true);

            var names = new List<string>();
            await using (var cmd = conn.CreateCommand())
            {
                // Returns each table or view as "schema.name", the form that QuoteIdentifier
                // splits at the first dot.
                cmd.CommandText =
                    "SELECT TABLE_SCHEMA + '.' + TABLE_NAME " +
                    "FROM INFORMATION_SCHEMA.TABLES " +
                    "WHERE TABLE_TYPE IN ('BASE TABLE', 'VIEW') " +
                    "ORDER BY TABLE_SCHEMA, TABLE_NAME;";
                await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(true);
                while (await reader.ReadAsync().ConfigureAwait(true))
                    names.Add(reader.GetString(0));
            }

            if (version != _tablesLoadVersion) return;
            Tables.Clear();
            foreach (var n in names) Tables.Add(n);
        }
        catch (Exception ex)
        {
            if (version == _tablesLoadVersion)
                ErrorMessage = Strings.Format("Sql_ErrTables", ex.Message);
        }
        finally
        {
            if (version == _tablesLoadVersion)
            {
                _tablesLoading = false;
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Changing it notifies IsStep1, IsStep2 and BackButtonEnabled, which the view binds to show
    /// the right page.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1))]
    [NotifyPropertyChangedFor(nameof(IsStep2))]
    [NotifyPropertyChangedFor(nameof(BackButtonEnabled))]
    private int _currentStep = 1;

    partial void OnSelectedDatabaseChanged(string value)
    {
        // Setting SelectedTable to null returns early in OnSelectedTableChanged, so Query keeps
        // its text.
        Tables.Clear();
        SelectedTable = null;
        if (string.IsNullOrWhiteSpace(value)) return;
        // Intentional fire-and-forget.
        _ = LoadTablesAsync(value);
    }

    partial void OnSelectedTableChanged(string value)
    {
        // Any query starting with "SELECT * FROM" counts as generated, so picking "dbo.Orders"
        // replaces it with SELECT * FROM [dbo].[Orders]. A query written any other way is left
        // alone.
        if (string.IsNullOrWhiteSpace(value)) return;
        // If the query is empty or is still the auto-generated placeholder, regenerate it.
        if (string.IsNullOrWhiteSpace(Query) ||
            Query.TrimStart().StartsWith("SELECT * FROM", StringComparison.OrdinalIgnoreCase))
        {
            Query = "SELECT * FROM " + QuoteIdentifier(value);
        }
    }

    /// <summary>
    /// HasError is notified along with it, so the error area hides when the message is cleared.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorMessage = string.Empty;

    /// <summary>Called from the code-behind on "Finish" — builds the final connection string and query.</summary>
    public bool TryFinish()
    {
        if (string.IsNullOrWhiteSpace(SelectedDatabase))
        {
            ErrorMessage = Strings.Get("Sql_ErrDatabase");
            return false;
        }
        // A query alone is enough, and a table alone gets a default query below.
        if (string.IsNullOrWhiteSpace(Query) && string.IsNullOrWhiteSpace(SelectedTable))
        {
            ErrorMessage = Strings.Get("Sql_ErrTable");
            return false;
        }

        // Includes SelectedDatabase as the initial catalog, unlike the catalog-less connection
        // used to list databases.
        ResultConnectionString = BuildConnectionString(includeDatabase: true);
        ResultQuery = string.IsNullOrWhiteSpace(Query)
            ? "SELECT * FROM " + QuoteIdentifier(SelectedTable!)
            : Query;

        return true;
    }

    // Connection string with the current settings. <param name="databaseOverride"> takes precedence
    // over the selected SelectedDatabase (e.g. while listing tables).
    private string BuildConnectionString(bool includeDatabase, string databaseOverride = null)
    {
        // The 15-second connect timeout applies to both listings and the final string.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = Server,
            IntegratedSecurity = UseWindowsAuth,
            TrustServerCertificate = TrustServerCertificate,
            ConnectTimeout = 15,
            ApplicationName = "ZaltaNor Designer"
        };

        // With Windows sign-in, the user name and password are left out even if they were typed.
        if (!UseWindowsAuth)
        {
            b.UserID = Username;
            b.Password = Password;
        }

        if (includeDatabase)
        {
            var db = databaseOverride ?? SelectedDatabase;
            // A blank database leaves InitialCatalog unset, so the server uses the login's default
            // database.
            if (!string.IsNullOrWhiteSpace(db))
                b.InitialCatalog = db;
        }

        return b.ConnectionString;
    }

    // Wraps a "schema.table" as [schema].[table]; if there's no dot — [table].
    private static string QuoteIdentifier(string schemaTable)
    {
        // Blank input is returned unchanged.
        if (string.IsNullOrWhiteSpace(schemaTable)) return schemaTable;

        var dotIdx = schemaTable.IndexOf('.');
        // Strips outer brackets and doubles any inner "]". For example, "Orders" becomes [Orders]
        // and "dbo.My]Tab" becomes [dbo].[My]]Tab]. Only the first dot splits, so "a.b.c" gives
        // [a].[b.c].
        if (dotIdx < 0) return $"[{schemaTable.Trim('[', ']').Replace("]", "]]")}]";

        var schema = schemaTable[..dotIdx].Trim('[', ']').Replace("]", "]]");
        var table  = schemaTable[(dotIdx + 1)..].Trim('[', ']').Replace("]", "]]");
        return $"[{schema}].[{table}]";
    }

    public bool     IsSqlAuth    => !UseWindowsAuth;
    public bool     IsStep1      => CurrentStep == 1;
    public bool     IsStep2      => CurrentStep == 2;
    public bool     BackButtonEnabled => CurrentStep > 1;
    public bool     HasError     => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    /// Notifies IsSqlAuth so the view can enable the user name and password fields only for SQL
    /// sign-in.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSqlAuth))]
    private bool _useWindowsAuth = true;


    // Step 1
    [ObservableProperty] private string _server = string.Empty;
    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private bool   _trustServerCertificate = true;

    // Step 2
    [ObservableProperty] private string _query = string.Empty;
}
