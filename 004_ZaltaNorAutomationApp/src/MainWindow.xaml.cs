using System.Windows;
using System.Windows.Threading;

namespace ZaltaNor.Automation.App;

/// <summary>
/// The console's main window over <see cref="MainViewModel"/>. Its timer keeps the service's state, the
/// live state of the profiles, their tallies and the service log current while the window is open; the
/// history is refreshed by its own button, so its selection stays.
/// </summary>
public partial class MainWindow : Window
{
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(5) };
    private bool _refreshing;

    public MainWindow()
    {
        InitializeComponent();
        _refresh.Tick += Refresh_Tick;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => _refresh.Start();

    private void Window_Closed(object? sender, EventArgs e) => _refresh.Stop();

    private async void Refresh_Tick(object? sender, EventArgs e)
    {
        // A slow refresh is not stacked under the next tick.
        if (_refreshing || DataContext is not MainViewModel viewModel)
        {
            return;
        }

        _refreshing = true;
        try
        {
            viewModel.RefreshServiceState();
            await viewModel.RefreshLiveAsync();
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void LogCopy_Click(object sender, RoutedEventArgs e) => CopyLines(LogGrid.SelectedItems.OfType<LogLine>());

    private void LogCopyAll_Click(object sender, RoutedEventArgs e) => CopyLines(LogGrid.Items.OfType<LogLine>());

    private static void CopyLines(IEnumerable<LogLine> lines)
    {
        string text = string.Join(Environment.NewLine, lines.Select(line => $"{line.At:yyyy-MM-dd HH:mm:ss} {line.Origin} {line.Level} {line.Message}"));
        if (text.Length == 0)
        {
            return;
        }

        try
        {
            Clipboard.SetText(text);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // The clipboard is held by another program; the lines stay selectable in the list.
        }
    }
}
