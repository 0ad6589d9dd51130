/*
 * Print-options window whose OK handler copies PrintDialogViewModel's choices into read-only
 * properties for the caller: printer, copies, data-source use, selected rows and a 0-based start
 * cell. The constructor gives the view model its data source and sheet layout, and printers are
 * loaded, with an optional preferred name, when the window loads. Cancel leaves every property at
 * its initial value.
 */
using System.Windows;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Views;

public partial class PrintDialog : Window
{
    private readonly PrintDialogViewModel _vm;
    /// <summary>
    /// Kept until Window_Loaded, where the asynchronous printer load receives it.
    /// </summary>
    private readonly string? _preferredPrinter;

    public string? SelectedPrinter { get; private set; }

    public int Copies { get; private set; } = 1;

    public bool UseDataSource { get; private set; }

    /// <summary>
    /// Starts as an empty array, so a cancelled dialog reports no selected rows.
    /// </summary>
    public IReadOnlyList<int> SelectedRowIndices { get; private set; } = Array.Empty<int>();

    public int StartColumn { get; private set; }
    public int StartRow { get; private set; }

    public PrintDialog(IPrintService printService, DataSourceDefinition? dataSource = null, string? preferredPrinter = null, SheetLayout? sheetLayout = null)
    {
        ArgumentNullException.ThrowIfNull(printService);

        // Register the shared converters before InitializeComponent so the
        // XAML lookups resolve at parse time.
        Resources.Add("BoolToVisibility", new Converters.BoolToVisibilityConverter());
        Resources.Add("InverseBool", new Converters.InverseBooleanConverter());
        Resources.Add("NullToCollapsed", new Converters.NullToCollapsedConverter());

        InitializeComponent();
        _preferredPrinter = preferredPrinter;
        _vm = new PrintDialogViewModel(printService);
        _vm.SetDataSource(dataSource);
        _vm.SetSheetLayout(sheetLayout);
        DataContext = _vm;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await _vm.LoadPrintersAsync(_preferredPrinter);
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedPrinter = _vm.SelectedPrinter;
        // Clamped to at least one, so 0 or -3 from the view model becomes 1.
        Copies = Math.Max(1, _vm.Copies);
        UseDataSource = _vm.UseDataSource;
        SelectedRowIndices = _vm.SelectedRowIndices;
        // The view shows user-facing 1..N for Col/Row; convert back to 0-based
        // here so the engine doesn't have to know how the host displayed it.
        StartColumn = Math.Max(0, _vm.StartColumn - 1);
        // For example, displayed column 3 becomes index 2. A displayed value of 0 or lower is
        // clamped to 0 instead of becoming negative.
        StartRow = Math.Max(0, _vm.StartRow - 1);
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
