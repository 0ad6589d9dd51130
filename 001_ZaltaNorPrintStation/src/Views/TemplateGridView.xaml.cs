using System.Windows.Controls;

namespace ZaltaNor.PrintStation.Views;

public partial class TemplateGridView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML.
    /// </summary>
    public TemplateGridView()
    {
        InitializeComponent();
    }
}
