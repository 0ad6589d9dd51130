/*
 * Tests the profile wizard without its window, through the editors, samplers and test run behind
 * its steps. MappingFromEditors builds a mapping as the mapping step would, and several tests
 * share it: one saves and reloads it through ProfileStore and loads it back into fresh editors.
 * Another runs sample rows through it and checks each outcome. The sampler tests read a CSV file,
 * a SQLite database and a loopback TCP message, and the database sample must leave its table
 * unchanged.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using ZaltaNor.Automation.App.Wizard;
using ZaltaNor.Automation.Core.Mapping;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Core.Triggers;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Data;
using ZaltaNor.Tests.TestSupport;

namespace ZaltaNor.Tests.AutomationApp;

/// <summary>The wizard's steps through the editors, samplers and test run it uses (the window itself needs WPF).</summary>
public class ProfileWizardTests
{
    /// <summary>
    /// Every editor offers these three column names.
    /// </summary>
    private static readonly ObservableCollection<string> Columns = new() { "Sku", "Qty", "Kind" };

    /// <summary>
    /// Field lookups ignore case, so "SKU" finds the Sku value.
    /// </summary>
    private static TriggerRow Row(string key, string sku, string qty, string kind) =>
        new(key, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Sku"] = sku, ["Qty"] = qty, ["Kind"] = kind });

    /// <summary>Template by rules, printer fixed, copies from a trimmed column, and a filter - as the mapping step builds them.</summary>
    private static JobMapping MappingFromEditors()
    {
        // In Rules mode the first matching rule gives the value, and Otherwise applies when none
        // match.
        var template = new BindingEditorViewModel("Template", Columns) { Mode = BindingSourceMode.Rules, Otherwise = "default.lpx" };
        var rule = new BindingRuleEditorViewModel(Columns) { Then = "box.lpx" };
        rule.When.Column = "Kind";
        rule.When.Value = "box";
        template.Rules.Add(rule);
        var printer = new BindingEditorViewModel("Printer", Columns) { Mode = BindingSourceMode.Const, ConstValue = "Zebra" };
        // TrimSpaces lets a padded quantity such as " 2 " still read as a number.
        var copies = new BindingEditorViewModel("Copies", Columns) { SelectedColumn = "Qty", TrimSpaces = true };
        var filter = new ConditionEditorViewModel(Columns) { Column = "Kind", Operator = ConditionOperator.NotEquals, Value = "skip" };
        // A null from Validate means the editor has nothing to report.
        Assert.Null(template.Validate());
        Assert.Null(copies.Validate());
        Assert.Null(filter.Validate("Filter"));
        // In Listed mode only the columns in DataColumns go into the print data, here Sku under
        // the name "code".
        return new JobMapping
        {
            Template = template.ToBinding()!,
            Printer = printer.ToBinding()!,
            Copies = copies.ToBinding()!,
            Filter = filter.ToText(),
            Data = DataMode.Listed,
            DataColumns = new() { ["code"] = "Sku" },
        };
    }

    [Fact]
    public async Task Profile_from_the_editors_saves_and_loads_back_as_the_service_reads_it()
    {
        string folder = TestEnvironment.NewTempFolder("profiles");
        var profile = new AutomationProfile
        {
            Name = "Boxes",
            Trigger = new TriggerSettings { Kind = TriggerKind.Folder, Path = folder },
            Mapping = MappingFromEditors(),
            PrintConfirmation = PrintConfirmation.Spooled,
        };
        var store = new ProfileStore(folder);
        await store.SaveAsync(profile);

        // The raw JSON must hold the enums by name, as shown by the quoted Folder, Listed and
        // Spooled.
        string json = File.ReadAllText(store.PathFor(profile.Id));
        Assert.Contains("\"Folder\"", json);
        Assert.Contains("\"Listed\"", json);
        Assert.Contains("\"Spooled\"", json);

        AutomationProfile loaded = Assert.Single(await new ProfileStore(folder).LoadAllAsync());
        Assert.Equal(profile.Id, loaded.Id);
        Assert.Equal(TriggerKind.Folder, loaded.Trigger.Kind);
        Assert.Equal("box.lpx", loaded.Mapping.Template.Resolve(Row("1", "A1", "2", "box")));
        // A row whose Kind is "bag" matches no rule, so the Otherwise value is used.
        Assert.Equal("default.lpx", loaded.Mapping.Template.Resolve(Row("2", "A2", "2", "bag")));

        // Edited again, the editors show what was saved.
        var template = new BindingEditorViewModel("Template", Columns);
        // LoadFrom must rebuild the editor state, rules included, from the saved binding.
        template.LoadFrom(loaded.Mapping.Template);
        Assert.Equal(BindingSourceMode.Rules, template.Mode);
        Assert.Equal("Kind", template.Rules[0].When.Column);
        Assert.Equal("box.lpx", template.Rules[0].Then);
        var copies = new BindingEditorViewModel("Copies", Columns);
        copies.LoadFrom(loaded.Mapping.Copies);
        Assert.True(copies.TrimSpaces);
        var filter = new ConditionEditorViewModel(Columns);
        filter.LoadFrom(loaded.Mapping.Filter);
        Assert.Equal(ConditionOperator.NotEquals, filter.Operator);
        Assert.Equal("skip", filter.Value);
    }

    [Fact]
    public void Editors_report_what_is_missing_and_keep_unreadable_text()
    {
        var copies = new BindingEditorViewModel("Copies", Columns);
        // A required editor left empty reports a message naming its field.
        Assert.Contains("Copies", copies.Validate());
        var counter = new BindingEditorViewModel("Counter", Columns, isOptional: true);
        // An optional editor loaded with null stays disabled and produces no binding.
        counter.LoadFrom(null);
        Assert.False(counter.IsEnabled);
        Assert.Null(counter.ToBinding());

        var condition = new ConditionEditorViewModel(Columns);
        // Text it cannot parse is kept as is and flagged instead of being lost.
        condition.LoadFrom("this is not a condition");
        Assert.Equal("this is not a condition", condition.ToText());
        Assert.NotNull(condition.UnreadableMessage);
        // Picking a column rebuilds the condition from the editor, which clears the flag.
        condition.Column = "Sku";
        Assert.Null(condition.UnreadableMessage);
        Assert.Null(condition.Validate("Filter"));
        // A column name with a space is refused, and the message names the "Filter" label it was
        // given.
        Assert.Contains("Filter", new ConditionEditorViewModel(Columns) { Column = "Bad Name" }.Validate("Filter"));
    }

    [Fact]
    public void Test_run_reports_mapped_skipped_and_failed_rows_with_their_reasons()
    {
        JobMapping mapping = MappingFromEditors();
        mapping.Validate();
        // Row 1 has padded copies and is mapped, row 2 is excluded by the filter on Kind, and row
        // 3 fails because "many" is not a number of copies.
        var rows = new[] { Row("1", "A1", " 2 ", "box"), Row("2", "A2", "1", "skip"), Row("3", "A3", "many", "box") };

        var views = ProfileTestRun.Run(mapping, rows).Rows.Select(row => ProfileTestRunRowView.From(row)).ToArray();

        Assert.Equal(new[] { "Mapped", "Skipped", "Failed" }, views.Select(v => v.Outcome));
        Assert.Equal("box.lpx", views[0].Template);
        Assert.Equal(2, views[0].Copies);
        // The summary lists the data fields by their mapped names, here code=A1.
        Assert.Equal("code=A1", views[0].DataSummary);
        Assert.Null(views[1].Copies);
        Assert.False(string.IsNullOrEmpty(views[1].Message));
        // The failure message starts with the invalid-value code, then names the bad value.
        Assert.StartsWith(MappingEngine.InvalidValueCode + ": ", views[2].Message);
        Assert.Contains("many", views[2].Message);
    }

    [Fact]
    public void Csv_sample_of_a_folder_trigger_shows_its_rows_and_columns()
    {
        string folder = TestEnvironment.NewTempFolder("csv");
        string file = Path.Combine(folder, "orders.csv");
        // The file uses semicolons, yet no delimiter is set below, so the preview must find the
        // delimiter itself.
        File.WriteAllText(file, "Sku;Qty\nA1;2\nB2;3\n");

        var table = CsvDataProvider.PreviewData(new DataSourceDefinition { FilePath = file, HasHeaderRow = true }, 50);

        Assert.Equal(new[] { "Sku", "Qty" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(2, table.Rows.Count);
        Assert.Equal("B2", table.Rows[1]["Sku"]);
    }

    [Fact]
    public async Task Database_sample_reads_rows_leaves_the_table_alone_and_reports_a_bad_query()
    {
        string database = Path.Combine(TestEnvironment.NewTempFolder("db"), "jobs.db");
        string connection = new SqliteConnectionStringBuilder { DataSource = database, Pooling = false }.ToString();
        using (var setup = new SqliteConnection(connection))
        {
            setup.Open();
            using var command = setup.CreateCommand();
            // The third row has a NULL sku, which the sample must show as an empty string.
            command.CommandText = "CREATE TABLE jobs (id INTEGER, sku TEXT, done INTEGER); INSERT INTO jobs VALUES (1,'A1',0),(2,'B2',0),(3,NULL,0);";
            command.ExecuteNonQuery();
        }
        var sampler = new DatabaseSampler(SqliteFactory.Instance);
        var settings = new TriggerSettings { Kind = TriggerKind.Database, ConnectionString = connection, BatchLimit = 10 };

        Assert.Null(await sampler.TestConnectionAsync(connection));
        Assert.NotNull(await sampler.TestConnectionAsync("Data Source=x;Bogus=1"));
        // Even a query that writes is rolled back: the sample never changes the source.
        settings.SelectSql = "UPDATE jobs SET done = 1 WHERE @batchSize > 0 RETURNING id, sku";
        var sample = await sampler.SampleAsync(settings, 2);
        Assert.Equal(new[] { "id", "sku" }, sample.Columns);
        Assert.Equal(2, sample.Rows.Count);
        settings.SelectSql = "SELECT id, sku FROM jobs WHERE done = 0 ORDER BY id";
        sample = await sampler.SampleAsync(settings, 10);
        Assert.Equal(3, sample.Rows.Count);
        // Columns are found case-insensitively, so "SKU" reads the sku column.
        Assert.Equal("", sample.Rows[2]["SKU"]);

        settings.SelectSql = "SELECT nothing FROM nowhere";
        // A query on a missing table is passed on as a DbException, not turned into an empty
        // sample.
        await Assert.ThrowsAnyAsync<DbException>(() => sampler.SampleAsync(settings, 10));
    }

    [Fact]
    public async Task Tcp_sample_captures_one_message_sent_to_the_port()
    {
        int port;
        // Binding to port 0 gets a free port from the system; it is released at once for the
        // sampler to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var settings = new TriggerSettings { Kind = TriggerKind.Tcp, Port = port };

        // Capture starts before any client, so the loop below retries every 50 ms until the
        // sampler listens. The shared 20-second token bounds both the retries and the capture.
        Task<TcpSampleResult?> capture = new TcpSampler().CaptureOnceAsync(settings, "Orders", timeout.Token);
        using (var client = new TcpClient())
        {
            while (true)
            {
                try
                {
                    await client.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
                    break;
                }
                catch (SocketException)
                {
                    await Task.Delay(50, timeout.Token);
                }
            }
            // Disposing the client closes the connection and so ends the message.
            await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes("Sku;Qty\nA1;2\nB2;3\n"), timeout.Token);
        }

        TcpSampleResult? result = await capture;
        Assert.NotNull(result);
        Assert.Equal(2, result.Rows.Count);
        Assert.Equal("B2", result.Rows[1].Field("Sku"));
        // Each captured row also gets a _Profile field holding the given profile name.
        Assert.Equal("Orders", result.Rows[0].Fields["_Profile"]);
        Assert.StartsWith("127.0.0.1", result.Remote);
    }
}
