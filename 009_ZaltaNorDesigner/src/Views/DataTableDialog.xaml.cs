/*
 * Once the window has loaded, fetches the rows of a data source asynchronously and binds them to a
 * grid. The provider is chosen by the source type, and the SQL client factory is supplied for
 * database access. When the fetch finishes, the header names the source and the status line shows
 * the row and column counts. Any exception while creating the provider or fetching data replaces
 * both texts with an error header and the exception message.
 */
using System.Windows;
using System.Threading.Tasks;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.ViewModels;
using ZaltaNor.Engine.Data;

namespace ZaltaNor.Designer.Views
{
    public partial class DataTableDialog : Window
    {
        public DataTableDialog(DataSourceDefinition dataSource)
        {
            InitializeComponent();
            // Loading starts only after the window is shown. Because this async lambda cannot pass
            // exceptions to a caller, LoadDataAsync catches them itself.
            Loaded += async (_, _) => await LoadDataAsync(dataSource);
        }

        private async Task LoadDataAsync(DataSourceDefinition dataSource)
        {
            try
            {
                TxtHeader.Text = "Načítám data…";
                var provider = new DataProviderFactory(Microsoft.Data.SqlClient.SqlClientFactory.Instance).CreateProvider(dataSource.Type);
                // ConfigureAwait(true) resumes on the UI thread, which the control updates below
                // need.
                var table = await provider.GetDataAsync(dataSource).ConfigureAwait(true);
                DataGridView.ItemsSource = table.DefaultView;
                // File-based sources show just the file name, and a null path falls back to the
                // type label. SQL and other types get fixed labels.
                TxtHeader.Text = dataSource.Type switch
                {
                    DataSourceType.Csv => System.IO.Path.GetFileName(dataSource.FilePath ?? "CSV"),
                    DataSourceType.Excel => System.IO.Path.GetFileName(dataSource.FilePath ?? "Excel"),
                    DataSourceType.Sql => "SQL",
                    _ => "Datový zdroj",
                };
                TxtStatus.Text = $"{table.Rows.Count} záznamů, {table.Columns.Count} sloupců";
            }
            catch (System.Exception ex)
            {
                TxtHeader.Text = "Chyba při načítání dat";
                TxtStatus.Text = ex.Message;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes without setting DialogResult, since this dialog returns no data.
            Close();
        }
    }
}
