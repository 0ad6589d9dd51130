/*
 * Window that collects settings for a new label and, on OK, exposes Result and SheetLayout built
 * by its NewLabelDialogViewModel. The parameterless constructor uses a view model with no print
 * service. The other constructor loads printers once the window has loaded and preselects a
 * default printer when that name is in the list.
 */
using System.Windows;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Views;

public partial class NewLabelDialog : Window
{
    public LabelMetadata Result { get; private set; }

    public SheetLayout SheetLayout { get; private set; }

    public NewLabelDialog()
    {
        InitializeComponent();
        DataContext = new NewLabelDialogViewModel();
    }

    public NewLabelDialog(IPrintService printService, string defaultPrinterName = null)
    {
        ArgumentNullException.ThrowIfNull(printService);

        InitializeComponent();

        var vm = new NewLabelDialogViewModel(printService);
        DataContext = vm;

        // The default is applied only after the async load and only when the list contains it;
        // otherwise the view model's own selection stays.
        Loaded += async (_, _) =>
        {
            await vm.LoadPrintersAsync();
            if (!string.IsNullOrWhiteSpace(defaultPrinterName) &&
                vm.AvailablePrinters.Contains(defaultPrinterName))
            {
                vm.SelectedPrinter = defaultPrinterName;
            }
        };
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        var vm = (NewLabelDialogViewModel)DataContext;

        // Both outputs are set only on OK; on Cancel they keep their initial values.
        Result = vm.BuildMetadata();
        SheetLayout = vm.BuildSheetLayout();
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
