using System.Windows.Controls;
using Microsoft.Win32;
using ZaltaNor.PrintStation.Resources;
using ZaltaNor.PrintStation.ViewModels;

namespace ZaltaNor.PrintStation.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so each keystroke is copied into the settings view
    /// model by hand.
    /// </summary>
    private void NewPassword_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is MainViewModel mainVm)
            mainVm.SettingsVm.NewPassword = NewPasswordBox.Password;
    }

    private void ConfirmPassword_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is MainViewModel mainVm)
            mainVm.SettingsVm.ConfirmPassword = ConfirmPasswordBox.Password;
    }

    /// <summary>
    /// Clearing on every visibility change keeps typed passwords from reappearing when the settings
    /// screen is shown again.
    /// </summary>
    private void SettingsView_IsVisibleChanged(object sender,
        System.Windows.DependencyPropertyChangedEventArgs e)
    {
        NewPasswordBox.Clear();
        ConfirmPasswordBox.Clear();
    }

    private void BrowseFolder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Strings.Get("Settings_PickTemplateFolder") };
        // The path is only stored when the dialog was confirmed; a cancelled dialog leaves the
        // setting unchanged.
        if (dialog.ShowDialog() == true && DataContext is MainViewModel mainVm)
            mainVm.SettingsVm.TemplateFolderPath = dialog.FolderName;
    }

    private void BrowseScanTemplate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Without the main view model there is no settings target, so the dialog is never shown.
        if (DataContext is not MainViewModel mainVm) return;

        // Start in the template folder when it exists.
        var dialog = new OpenFileDialog
        {
            Title = Strings.Get("Settings_ScanPickTemplate"),
            Filter = Strings.Get("Settings_ScanTemplateFilter"),
            InitialDirectory = System.IO.Directory.Exists(mainVm.SettingsVm.TemplateFolderPath)
                ? mainVm.SettingsVm.TemplateFolderPath
                : "",
        };
        // The file goes through SetScanTemplate rather than a property setter.
        if (dialog.ShowDialog() == true)
            mainVm.SettingsVm.SetScanTemplate(dialog.FileName);
    }

    private void BrowseDataFile_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Strings.Get("Settings_PickDataFile"),
            Filter = Strings.Get("Settings_DataFileFilter"),
        };
        if (dialog.ShowDialog() == true && DataContext is MainViewModel mainVm)
            mainVm.SettingsVm.DataSourceFilePath = dialog.FileName;
    }
}
