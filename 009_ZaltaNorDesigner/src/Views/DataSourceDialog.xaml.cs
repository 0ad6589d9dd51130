/*
 * Edits a DataSourceDefinition through a DataSourceDialogViewModel created from the optional
 * existing definition. OK has the view model build a definition into Result, and Cancel leaves
 * Result unset.
 */
using System.Windows;
using System.Windows.Controls;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Views
{
    public partial class DataSourceDialog : Window
    {
        public DataSourceDefinition Result { get; private set; } = null!;

        public DataSourceDialog(DataSourceDefinition? existing = null)
        {
            // Registered before InitializeComponent so the XAML's static lookup of this converter
            // succeeds.
            Resources.Add("BoolToVisibility", new BooleanToVisibilityConverter());
            InitializeComponent();
            DataContext = new DataSourceDialogViewModel(existing);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The cast relies on DataContext still being the view model set in the constructor.
            var vm = (DataSourceDialogViewModel)DataContext;
            Result = vm.BuildDefinition();
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
