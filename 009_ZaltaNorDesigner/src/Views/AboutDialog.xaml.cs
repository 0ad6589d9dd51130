/*
 * Shows the about window bound to an AboutDialogViewModel. Clicked hyperlinks open in the shell's
 * default handler, and the close button ends the dialog with a true result.
 */
using System.Windows;
using System.Diagnostics;
using ZaltaNor.Designer.ViewModels;

namespace ZaltaNor.Designer.Views
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
            DataContext = new AboutDialogViewModel();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute hands the URI to the shell instead of starting it as an
                // executable. If launching fails, the exception is swallowed and the event is left
                // unhandled.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
            catch { /* ignore */ }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
