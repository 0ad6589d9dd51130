using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZaltaNor.PrintStation.Models;
using ZaltaNor.PrintStation.Resources;
using ZaltaNor.PrintStation.Services;
using ZaltaNor.PrintStation.Views;

namespace ZaltaNor.PrintStation.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Settings is loaded once in the constructor and replaced only by mutating the same instance
    /// in SaveSettings.
    /// </summary>
    private readonly SettingsService _settingsService;
    private readonly TemplateCatalogService _catalogService;
    private readonly Func<PrintWorkflowViewModel> _printVmFactory;
    private readonly ScanViewModel _scanVm;
    /// <summary>
    /// Unfiltered catalog; Templates is always a filtered view of this list.
    /// </summary>
    private readonly List<TemplateInfo> _allTemplates = new();

    public AppSettings Settings { get; private set; }
    public SettingsViewModel SettingsVm { get; }
    public ObservableCollection<TemplateInfo> Templates { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHomeVisible))]
    private object? _currentView;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHomeVisible))]
    private bool _isSettingsVisible;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private string _templateSearchText = string.Empty;

    // UI hooks: password prompting and message boxes.
    public Func<string?> AskPassword { get; set; } = PasswordPromptWindow.Ask;

    public Action<string> ShowMessage { get; set; } = message =>
        MessageWindow.Show(message, kind: MessageKind.Warning);

    /// <summary>
    /// The home gallery shows only when no screen is open and settings are closed.
    /// </summary>
    public bool IsHomeVisible => CurrentView is null && !IsSettingsVisible;
    public bool IsScanAvailable => Settings.Scan.Enabled;

    public MainViewModel(
        SettingsService settingsService,
        TemplateCatalogService catalogService,
        SettingsViewModel settingsVm,
        Func<PrintWorkflowViewModel> printVmFactory,
        ScanViewModel scanVm)
    {
        _settingsService = settingsService;
        _catalogService = catalogService;
        _printVmFactory = printVmFactory;
        _scanVm = scanVm;
        // Returning from the scan screen drops back to the gallery.
        _scanVm.BackRequested += (_, _) => CurrentView = null;

        SettingsVm = settingsVm;
        Settings = _settingsService.Load();
        SettingsVm.LoadFrom(Settings);
    }

    public async Task InitializeAsync()
    {
        await RefreshTemplatesAsync();

        // When scanning is enabled and set to open on start, it replaces
        // the template gallery as the first screen.
        if (Settings.Scan.Enabled && Settings.Scan.OpenOnStart)
            await OpenScan();
    }

    [RelayCommand]
    private async Task OpenScan()
    {
        if (!Settings.Scan.Enabled) return;
        CurrentView = _scanVm;
        await _scanVm.OpenAsync(Settings);
    }

    [RelayCommand]
    private async Task RefreshTemplatesAsync()
    {
        // Both lists are emptied before loading, so on failure the gallery stays empty instead of
        // showing stale entries.
        IsLoading = true;
        StatusText = Strings.Get("Main_LoadingTemplates");
        Templates.Clear();
        _allTemplates.Clear();

        try
        {
            // A null folder path is passed as an empty string.
            foreach (var template in await _catalogService.ScanFolderAsync(Settings.TemplateFolderPath ?? ""))
                _allTemplates.Add(template);
            ApplyTemplateSearch();
            // Count reflects the current search filter, not the whole catalog.
            StatusText = Strings.Format("Main_TemplatesFound", Templates.Count);
        }
        catch (Exception ex)
        {
            StatusText = Strings.Format("Common_Error", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnTemplateSearchTextChanged(string value) => ApplyTemplateSearch();

    private void ApplyTemplateSearch()
    {
        Templates.Clear();
        // Empty or whitespace-only search text shows every template; matching is case-insensitive
        // on DisplayName only.
        var filter = (TemplateSearchText ?? string.Empty).Trim();
        foreach (var template in _allTemplates)
        {
            if (filter.Length == 0
                || template.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                Templates.Add(template);
            }
        }
    }

    [RelayCommand]
    private async Task ShowSettings()
    {
        // Checks the lock before loading, so a refused password leaves the settings screen
        // untouched.
        if (!CanOpenSettings()) return;

        // Reloading discards edits from an earlier cancelled session.
        SettingsVm.LoadFrom(Settings);
        IsSettingsVisible = true;
        await SettingsVm.LoadPrintersAsync();
    }

    public bool CanOpenSettings()
    {
        // An unverifiable lock blocks settings entirely rather than letting anyone in.
        if (Settings.IsLockUnverifiable)
        {
            ShowMessage(Strings.Get("Settings_LockUnverifiable"));
            return false;
        }

        if (Settings.Lock is null)
            return true; // no lock configured

        // A null result means the prompt was cancelled; an empty string is still checked as a
        // password.
        var password = AskPassword();
        if (password is null) return false; // cancelled

        if (Settings.Lock.Verify(password))
            return true;
        ShowMessage(Strings.Get("Settings_WrongPassword"));
        return false;
    }

    [RelayCommand]
    private async Task SaveSettings()
    {
        // Nothing is written or saved when validation fails.
        if (!SettingsVm.Validate()) return;

        // An open print screen gets the new printer settings before they are persisted.
        SettingsVm.SaveTo(Settings);
        (CurrentView as PrintWorkflowViewModel)?.ApplyPrinterSettings(Settings);

        _settingsService.Save(Settings);
        SettingsVm.ApplyLanguage();
        IsSettingsVisible = false;
        // Scan availability is recomputed since Scan.Enabled may have changed.
        OnPropertyChanged(nameof(IsScanAvailable));

        // Settings may change while the scan screen is open: reopen it with
        // the new settings, or leave it when scanning was turned off.
        if (CurrentView is ScanViewModel)
        {
            if (Settings.Scan.Enabled)
                await _scanVm.OpenAsync(Settings);
            else
                CurrentView = null;
        }

        // The template folder may have changed, so the catalog is reloaded last.
        await RefreshTemplatesAsync();
    }

    [RelayCommand]
    private void CancelSettings() => IsSettingsVisible = false;

    [RelayCommand]
    private void SelectTemplate(TemplateInfo? template)
    {
        if (template is null) return;

        // A fresh print view model per selection; the factory must not return a shared instance,
        // or BackRequested handlers would pile up.
        var printVm = _printVmFactory();
        printVm.Initialize(template, Settings);
        printVm.BackRequested += (_, _) => CurrentView = null;
        CurrentView = printVm;
    }
}
