using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using ZaltaNor.Core.FileFormat;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Core.Models;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Licensing;
using ZaltaNor.Licensing.Models;
using ZaltaNor.Printing.Windows;
using ZaltaNor.PrintStation.Resources;
using ZaltaNor.PrintStation.Services;
using ZaltaNor.PrintStation.ViewModels;
using ZaltaNor.PrintStation.Views;
using Microsoft.Extensions.DependencyInjection;

namespace ZaltaNor.PrintStation;

public partial class App : Application
{
    /// <summary>
    /// Holds every registered singleton; it is created in OnStartup and disposed in OnExit, so it
    /// stays null if startup fails before BuildServiceProvider runs.
    /// </summary>
    private ServiceProvider? _serviceProvider;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Unbehandelte Ausnahmen protokollieren und anzeigen statt still abzustürzen.
        DispatcherUnhandledException += (_, args) =>
        {
            // Marking the exception handled keeps the WPF dispatcher running, so the app shows the
            // error dialog instead of terminating.
            args.Handled = true;
            LogAndReport(args.Exception, "dispatcher");
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject is typed as object and need not be an Exception; anything else is
            // not logged.
            if (args.ExceptionObject is Exception ex) LogAndReport(ex, "appdomain");
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LogAndReport(args.Exception, "task");
            // SetObserved stops the runtime from escalating the unobserved task exception after it
            // has been logged.
            args.SetObserved();
        };

        // The provider must exist before any service is resolved below, including the language
        // service that supplies the texts for the licensing dialog.
        _serviceProvider = BuildServiceProvider();

        // UI-Sprache VOR dem ersten Fenster laden.
        _serviceProvider.GetRequiredService<LanguageService>().Initialize();

        // ---- Licensing gate ----
        var trial = _serviceProvider.GetRequiredService<TrialLicenseService>();
        // The trial has to be started before the bypass is wired, so IsActive already reflects the
        // current trial state when the engine first asks.
        trial.EnsureTrialStarted();
        // The engine receives a delegate rather than a value, so it reads the trial state each
        // time it checks instead of a snapshot taken at startup.
        ZaltaNor.Engine.Licensing.EngineLicense.ConfigureTrialBypass(() => trial.IsActive);

        var licenseService = ZaltaNor.Engine.Licensing.EngineLicense.Current;
        // Only a valid license that lacks the PrintStation feature blocks startup; an active trial
        // or an invalid license status both let the app continue.
        if (!trial.IsActive &&
            licenseService.Status.IsValid &&
            !licenseService.HasFeature(Feature.PrintStation))
        {
            MessageWindow.Show(Strings.Get("License_NoPrintStation"), null, MessageKind.Information);
            Shutdown();
            return;
        }

        var vm = _serviceProvider.GetRequiredService<MainViewModel>();
        var window = new MainWindow { DataContext = vm };
        window.Show();

        // Initialization runs fire-and-forget after the window is visible; exceptions it raises
        // are not awaited here and surface through the task or dispatcher handlers.
        _ = vm.InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Entfernt den Windows-Benutzernamen und den Benutzer-Ordnerpfad
    /// (C:\Users\&lt;name&gt;, \\server\...\Users\&lt;name&gt;) aus Log-/Anzeige-Text,
    /// damit Reports niemand mit echtem Benutzernamen zeigen muss.
    /// </summary>
    private static string? RedactForLog(string? text)
    {
        // Null and empty input are returned unchanged, so callers may pass a missing message.
        if (string.IsNullOrEmpty(text)) return text;
        try
        {
            // The user name is replaced anywhere in the text, case-insensitively, and is escaped
            // so that regex metacharacters in it are matched literally.
            var user = Environment.UserName;
            if (!string.IsNullOrEmpty(user))
                text = Regex.Replace(text, Regex.Escape(user), "<user>",
                    RegexOptions.IgnoreCase);
        }
        catch { /* ignore */ }
        // Pfade inkl. Leerzeichen im Segment erfassen — bis zum nächsten Pfadtrenner.
        text = Regex.Replace(text, @"([A-Za-z]:\\Users\\)([^\\/""'<>|:*?\r\n]+)",
            "$1<user>", RegexOptions.IgnoreCase);
        // UNC form: \\server\share\Users\name becomes \\server\share\Users\<user>, with the server
        // prefix kept.
        text = Regex.Replace(text, @"(\\\\[^\\]+(?:\\[^\\]+)*?\\Users\\)([^\\/""'<>|:*?\r\n]+)",
            "$1<user>", RegexOptions.IgnoreCase);
        return text;
    }

    /// <summary>
    /// Schreibt Crash-Details nach %APPDATA%\ZaltaNor.PrintStation\crash.log und zeigt
    /// sie in einem Meldungsfenster an.
    /// </summary>
    private static void LogAndReport(Exception ex, string source)
    {
        try
        {
            var crashLogPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ZaltaNor.PrintStation", "crash.log");
            // AppendAllText does not create missing folders, so the folder is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(crashLogPath)!);
            // Im Log keine Benutzernamen/Pfade (ApplicationData enthaelt den
            // Usernamen).
            var safeDetail = RedactForLog(ex.ToString());
            File.AppendAllText(crashLogPath,
                $"[{DateTime.Now:O}] source={source}\n{safeDetail}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { /* ignore */ }

        // Logging and showing the dialog are guarded separately, so a failed write still shows the
        // dialog and a failed dialog cannot throw back into the exception handler.
        try
        {
            MessageWindow.Show(
                ex.GetType().Name + ": " + RedactForLog(ex.Message)
                + "\n\nLog: %APPDATA%\\ZaltaNor.PrintStation\\crash.log",
                Strings.Format("App_CrashTitle", source),
                MessageKind.Error);
        }
        catch { /* ignore */ }
    }

    private static ServiceProvider BuildServiceProvider()
    {
        var services = new ServiceCollection();
        services.AddSingleton<ILpxFileService, LpxFileService>();

        // Renderers for preview
        services.AddSingleton<IElementRenderer<TextElement>, TextElementRenderer>();
        services.AddSingleton<IElementRenderer<RichTextElement>, RichTextElementRenderer>();
        services.AddSingleton<IElementRenderer<BarcodeElement>, BarcodeElementRenderer>();
        services.AddSingleton<IElementRenderer<ShapeElement>, ShapeElementRenderer>();
        services.AddSingleton<IElementRenderer<ImageElement>, ImageElementRenderer>();

        // In-memory image asset provider
        services.AddSingleton<InMemoryImageAssetProvider>();
        // Both registrations resolve to the same InMemoryImageAssetProvider instance, so assets
        // added through the concrete type are visible through the interface.
        services.AddSingleton<IImageAssetProvider>(sp => sp.GetRequiredService<InMemoryImageAssetProvider>());

        services.AddSingleton<Engine.Barcodes.BarcodeGenerator>();
        services.AddSingleton<ILabelRenderer, LabelRenderer>();

        // Real print service
        services.AddSingleton<IPrintService, WindowsPrintService>();

        // Services
        services.AddSingleton<SettingsService>();
        services.AddSingleton<LanguageService>();
        services.AddSingleton<ThumbnailService>();
        services.AddSingleton<TemplateCatalogService>();
        services.AddSingleton<ILicenseService>(_ => new LicenseService());
        // TrialLicenseService is built on the shared ILicenseService singleton.
        services.AddSingleton<TrialLicenseService>(sp =>
            new TrialLicenseService(sp.GetRequiredService<ILicenseService>()));

        // ViewModels
        services.AddTransient<MainViewModel>();
        // Transient registrations give each resolve a fresh view model.
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<PrintWorkflowViewModel>();
        // Output-Regeln — Singleton, von allen Workflows geteilt.
        services.AddSingleton<LabelOutputPolicy>();
        // Scan-ViewModel — Singleton.
        services.AddSingleton<ScanViewModel>();
        // Factory so the MainViewModel can create one workflow per tab.
        services.AddSingleton<Func<PrintWorkflowViewModel>>(sp =>
            () => sp.GetRequiredService<PrintWorkflowViewModel>());

        return services.BuildServiceProvider();
    }
}
