using ZaltaNor.PrintStation.ViewModels;

namespace ZaltaNor.PrintStation.Views;

public partial class MainWindow
{
    public MainWindow()
    {
        // Loads the XAML-defined TemplateGrid.
        InitializeComponent();
    }
}
