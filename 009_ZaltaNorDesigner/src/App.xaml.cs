/*
 * Starts the label designer as a single Windows instance and builds its dependency-injection
 * container. Startup ends early in a Remote Desktop session, in a second instance that forwards
 * its file to the first, or when the maintenance check blocks. Otherwise it applies the saved
 * language, theme and view settings, sets up engine licensing and the trial, shows the main window
 * and opens an .lpx file named on the command line. Later instances send their files to this one,
 * and the files open on the UI thread.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using ZaltaNor.Core.FileFormat;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Designer.Services;
using ZaltaNor.Designer.ViewModels;
using ZaltaNor.Designer.Views;
using ZaltaNor.Engine.Barcodes;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Engine.Printing;
using ZaltaNor.Licensing;
using ZaltaNor.Printing.Windows;
using Microsoft.Extensions.DependencyInjection;
using Strings = ZaltaNor.Designer.Resources.Strings;

namespace ZaltaNor.Designer;

public partial class App : Application
{
    private ServiceProvider? _serviceProvider;
    private SingleInstance? _singleInstance;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 0x1000 is SM_REMOTESESSION, which is nonzero inside a Remote Desktop session.
        if (GetSystemMetrics(0x1000) != 0)
        {
            ThemedMessageBox.Show(Strings.Get("Trial_RdpBlocked"), "ZaltaNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
            return;
        }

        // A later start hands its file (an empty message when it has none) to the first one and ends.
        string? launchFile = ResolveLaunchFile(e.Args);
        // On success the out value lands in _singleInstance, which later listens for forwarded
        // paths and is disposed in OnExit.
        if (!SingleInstance.TryBecomeFirst(out _singleInstance))
        {
            SingleInstance.Send(launchFile ?? string.Empty);
            Shutdown();
            return;
        }

        // Only the first instance builds the container, so a forwarding instance creates no
        // services.
        _serviceProvider = BuildServiceProvider();

        // Restore saved language before any window renders
        _serviceProvider.GetRequiredService<LanguageService>().Initialize();
        _serviceProvider.GetRequiredService<Services.ThemeService>().Initialize();
        // Created outside the container; the loaded record seeds the view model's toggles and is
        // the base for every later save.
        var viewSettings = new ViewSettingsService();
        var view = viewSettings.Load();

        var licenseService = _serviceProvider.GetRequiredService<ILicenseService>();

        Engine.Licensing.EngineLicense.Configure(licenseService);

        var trial = _serviceProvider.GetRequiredService<TrialLicenseService>();
        trial.EnsureTrialStarted();
        // The lambda is evaluated on each call, so the bypass follows the trial's current state
        // rather than its state at startup.
        Engine.Licensing.EngineLicense.ConfigureTrialBypass(() => trial.IsActive);

        // The trial notice is a window of its own: closing it must not end the app.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The trial notice appears only when the main licence is not valid.
        if (!licenseService.Status.IsValid)
            ShowTrialNotice(trial);

        var gate = new MaintenanceGate(trial, licenseService).Evaluate();
        if (gate.State == MaintenanceGateState.Blocked)
        {
            ThemedMessageBox.Show(string.Format(Strings.Get("Maintenance_Blocked"), gate.MaintenanceEnd, gate.BuildDate), "ZaltaNor", MessageBoxButton.OK, MessageBoxImage.Stop);
            Shutdown();
            return;
        }
        // Days left are rounded up for display, so 2.3 days of grace shows as 3.
        if (gate.State == MaintenanceGateState.Grace)
            ThemedMessageBox.Show(string.Format(Strings.Get("Maintenance_Grace"), gate.MaintenanceEnd, gate.BuildDate, Math.Ceiling(gate.GraceRemaining!.Value.TotalDays)), "ZaltaNor", MessageBoxButton.OK, MessageBoxImage.Warning);

        var vm = _serviceProvider.GetRequiredService<MainViewModel>();
        // A file is about to open, so the new-label dialog is skipped.
        if (launchFile is not null)
            vm.SuppressStartupNewLabelDialog = true;
        (vm.ShowGrid, vm.ShowRulers, vm.SnapToGrid) = (view.ShowGrid, view.ShowRulers, view.SnapToGrid);
        vm.PropertyChanged += (_, args) =>
        {
            // Only these three properties trigger a save. One SnapToGrid flag sets both
            // SnapToGridLines and SnapToObjects, and each save copies the load-time record with
            // the current values.
            if (args.PropertyName is nameof(vm.ShowGrid) or nameof(vm.ShowRulers) or nameof(vm.SnapToGrid))
                viewSettings.Save(view with { ShowGrid = vm.ShowGrid, ShowRulers = vm.ShowRulers, SnapToGridLines = vm.SnapToGrid, SnapToObjects = vm.SnapToGrid });
        };

        var mainWindow = new MainWindow { DataContext = vm };
        // Set after the notices and gate checks, so from here closing the main window ends the
        // app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
        // The callback goes through the window's Dispatcher, so the window is activated and the
        // file opened on the UI thread.
        _singleInstance!.StartListening(path => mainWindow.Dispatcher.BeginInvoke(new Action(async () =>
        {
            mainWindow.Activate();
            await vm.OpenFromCommandLineAsync(path);
        })));

        // ApplicationIdle priority puts the open after the window has finished its higher-priority
        // startup work.
        if (launchFile is not null)
            mainWindow.Dispatcher.BeginInvoke(new Action(async () => await vm.OpenFromCommandLineAsync(launchFile)), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Returns the full path of the first argument that ends in .lpx (any case) and exists on disk,
    /// or null. For example, ` "b.LPX" ` is trimmed to b.LPX and then resolved against the current
    /// directory.
    /// </summary>
    private static string? ResolveLaunchFile(string[] args)
    {
        foreach (string raw in args ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string path = raw.Trim().Trim('"');
            if (path.EndsWith(".lpx", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                return Path.GetFullPath(path);
        }
        return null;
    }

    private static void ShowTrialNotice(TrialLicenseService trial)
    {
        if (trial.IsExpired)
        {
            ThemedMessageBox.Show(
                Strings.Get("Trial_Expired").Replace("\\n", "\n"),
                Strings.Get("Trial_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var days = trial.DaysRemaining;
        // 1 day takes Trial_Day1, 2 to 4 take Trial_Days2to4, and 5 or more take Trial_Days5plus.
        var dayLabel = days == 1 ? Strings.Get("Trial_Day1") : days < 5 ? Strings.Get("Trial_Days2to4") : Strings.Get("Trial_Days5plus");
        ThemedMessageBox.Show(
            string.Format(Strings.Get("Trial_DaysRemaining"), days, dayLabel).Replace("\\n", "\n"),
            Strings.Get("Trial_Title"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Both are null-checked because the early startup exits return before one or both are set.
        _serviceProvider?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private static ServiceProvider BuildServiceProvider()
    {
        var services = new ServiceCollection();

        // Core
        services.AddSingleton<ILpxFileService, LpxFileService>();

        // Element renderers
        services.AddSingleton<IElementRenderer<TextElement>, TextElementRenderer>();
        services.AddSingleton<IElementRenderer<RichTextElement>, RichTextElementRenderer>();
        services.AddSingleton<IElementRenderer<BarcodeElement>, BarcodeElementRenderer>();
        services.AddSingleton<IElementRenderer<ShapeElement>, ShapeElementRenderer>();
        services.AddSingleton<IElementRenderer<ImageElement>, ImageElementRenderer>();

        // Image asset provider (designer uses an in-memory provider)
        services.AddSingleton<InMemoryImageAssetProvider>();
        // The interface forwards to the concrete singleton, so both resolve to the same in-memory
        // provider.
        services.AddSingleton<IImageAssetProvider>(sp => sp.GetRequiredService<InMemoryImageAssetProvider>());

        // Barcode
        services.AddSingleton<BarcodeGenerator>();

        // Label renderer
        services.AddSingleton<ILabelRenderer, LabelRenderer>();

        // PDF export
        services.AddSingleton<IPdfExportService, SkiaPdfExportService>();

        // Print service
        services.AddSingleton<IPrintService, WindowsPrintService>();

        // Theme + licence
        services.AddSingleton<Services.ThemeService>();
        services.AddSingleton<Services.LanguageService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<TrialLicenseService>(sp =>
            new TrialLicenseService(sp.GetRequiredService<ILicenseService>()));
        services.AddSingleton<OnlineActivationService>(sp =>
            new OnlineActivationService(sp.GetRequiredService<ILicenseService>()));

        // ViewModels
        services.AddTransient<MainViewModel>();

        // ValidateOnBuild makes the build throw when a registered service's dependencies cannot be
        // resolved, instead of failing on first use.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }
}
