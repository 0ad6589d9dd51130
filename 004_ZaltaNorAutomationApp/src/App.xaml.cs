using System.Data.Common;
using System.IO;
using System.Runtime;
using System.Windows;
using ZaltaNor.Automation.App.Diagnostics;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.App.Resources;
using ZaltaNor.Automation.App.Services;
using ZaltaNor.Automation.App.Wizard;
using ZaltaNor.Automation.Windows;
using ZaltaNor.Core.FileFormat;
using ZaltaNor.Engine.Licensing;
using ZaltaNor.Engine.Printing;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Printing.Windows;
using Microsoft.Data.SqlClient;

namespace ZaltaNor.Automation.App;

/// <summary>
/// The automation console. Two faces over one engine: a tray app that manages the
/// profiles, and — with <c>--service</c> — a headless runner that keeps them going
/// without anyone logged on. Explicit composition root, no container.
/// </summary>
public partial class App : Application
{
    /// <summary>Machine-wide data: the service reads profiles the console wrote.</summary>
    public static string DataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ZaltaNor", "Automation");

    /// <summary>A crash we could not show — startup, or no UI yet.</summary>
    public static string CrashLogPath { get; } = Path.Combine(DataRoot, "Logs", "app-crash.log");

    SqliteJobLedger? _ledger;
    AutomationService? _service;

    // A fault while reporting a fault must not reenter — OOM is the type that does it.
    static bool _reporting;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Every handler is registered before anything that can fault, and the UI one
        // arrives while the window is built up in Compose — not after it.
        DispatcherUnhandledException += (_, args) =>
            args.Handled = Report(args.Exception, "UI", canContinue: true);

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // Marking the exception observed keeps an unobserved task fault from being escalated;
            // the report itself is queued to the UI thread because the finalizer thread cannot
            // show a window.
            args.SetObserved();
            Dispatcher.BeginInvoke(() => Report(args.Exception, "Background task", canContinue: true));
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject can be a non-Exception object thrown from other languages; those are
            // not reported.
            if (args.ExceptionObject is Exception exception)
                Report(exception, "Background thread", canContinue: false);
        };

        // `--install` / `--uninstall` / `--start` / `--repair` are one-shot:
        // the installer runs them at the end of its own run, where nobody can
        // be asked to approve a UAC prompt later.
        if (e.Args is [var verb, ..] && verb.StartsWith("--", StringComparison.Ordinal) && verb != "--service")
        {
            // Missing second or third arguments are passed as null, so each verb must accept being
            // called with only the verb.
            Environment.ExitCode = ServiceControl.Execute(verb, ServiceControl.ServiceExecutablePath,
                e.Args.Length > 1 ? e.Args[1] : null, e.Args.Length > 2 ? e.Args[2] : null);
            // Returns before Compose, so a one-shot verb never opens the ledger, licence or
            // window.
            Shutdown();
            return;
        }

        base.OnStartup(e);

        try
        {
            // Only the listed exception types get the startup dialog; any other type falls through
            // to the handlers registered above.
            Compose(e);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DbException or InvalidOperationException)
        {
            var report = ErrorReport.From(exception, "Startup");
            report.TryWriteTo(CrashLogPath);
            new ErrorReportWindow(report, CrashLogPath, canContinue: false).ShowDialog();
            // Exit code 1 marks a failed start; the licence refusal below exits with 3.
            Shutdown(1);
        }
    }

    void Compose(StartupEventArgs e)
    {
        Directory.CreateDirectory(DataRoot);
        // Runs before any licence status is read further down.
        AutomationLicense.Configure();

        var profilesFolder = Path.Combine(DataRoot, "Profiles");
        var draftsFolder = Path.Combine(DataRoot, "Drafts");
        var templatesFolder = Path.Combine(DataRoot, "Templates");
        var hotFolderState = Path.Combine(DataRoot, "State");
        Directory.CreateDirectory(profilesFolder);
        // Drafts, templates and archive folders are not created here; the stores that use them are
        // left to handle a missing folder.
        Directory.CreateDirectory(hotFolderState);

        _ledger = new SqliteJobLedger(Path.Combine(DataRoot, "ledger.db"));

        // Text and barcodes straight from the engine; a logo that cannot be
        // located becomes the missing-asset placeholder instead of a faulted job.
        var images = new InMemoryImageAssetProvider();
        var renderer = new LabelRenderer(ElementRenderers.CreateProvider(images));

        var printService = new WindowsPrintService(renderer);
        var lpxFileService = new LpxFileService();
        var printer = new WindowsJobPrinter(printService, lpxFileService, templatesFolder,
            new SkiaPdfExportService(renderer), Path.Combine(DataRoot, "PdfArchive"), images, spoolMonitor: new WindowsSpoolMonitor());

        // One factory per provider — the source refuses to build without it.
        var sqlClientFactory = SqlClientFactory.Instance;
        // Every profile's data source gets the SqlClient factory, whatever provider name it asks
        // for.
        var triggers = new TriggerFactory(_ledger, hotFolderState, _ => sqlClientFactory);
        _service = new AutomationService(_ledger, triggers, printer);
        var liveTest = new ProfileLiveTest(_ledger, triggers, printer);

        var store = new ProfileStore(profilesFolder);
        var drafts = new WizardDraftStore(draftsFolder);

        // Checked before the headless start and before any window is shown; a refusal exits
        // with code 3.
        var refusal = AutomationLicense.Refusal(EngineLicense.Current.Status);
        if (refusal is not null)
        {
            MessageBox.Show(refusal, Strings.Get("App_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(3);
            return;
        }

        // Started before the window is shown: a service reads these files while
        // no user is logged on at all.
        if (e.Args.Contains("--service"))
        {
            // With no window, the default shutdown mode would never end the process cleanly; only
            // an explicit Shutdown stops it.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Not awaited: a fault in the headless run is written to the crash log and ends the
            // process with exit code 1.
            _ = RunHeadlessAsync(store).ContinueWith(task =>
            {
                Console.WriteLine(task.Exception);
                ErrorReport.From(task.Exception!, "Service").TryWriteTo(CrashLogPath);
                Dispatcher.InvokeAsync(() => Shutdown(1));
            }, TaskContinuationOptions.OnlyOnFaulted);
            return;
        }

        LanguageService.SharedPreferencePath = Path.Combine(DataRoot, "language.txt");
        var language = new LanguageService();
        language.Initialize();
        // Runs after Initialize, so the service sees the language the console settled on.
        language.PublishForService();

        // Shares the service's own ledger: the row being reprinted is a live one, and
        // a second connection to the file in WAL would not see its latest write.
        var reprint = new ReprintService(printer, _ledger, new TemplateArchive(templatesFolder),
            Path.Combine(DataRoot, "ReprintWork"));
        var renderCheck = new ProfileRenderCheck(lpxFileService, renderer, images);
        var heartbeat = new HeartbeatReader(Path.Combine(DataRoot, "heartbeat.json"));
        var serviceLog = new ServiceLogReader(Path.Combine(DataRoot, "Logs"));

        var viewModel = new MainViewModel(store, drafts, _service, _ledger, printService,
            sqlClientFactory, language, action => Dispatcher.BeginInvoke(action), reprint, renderCheck,
            heartbeat, serviceLog, liveTest);
        viewModel.PdfArchiveFolder = Path.Combine(DataRoot, "PdfArchive");

        var trialNotice = AutomationLicense.TrialNotice(EngineLicense.Current.Status);
        if (trialNotice is not null)
            MessageBox.Show(trialNotice, Strings.Get("App_Title"), MessageBoxButton.OK, MessageBoxImage.Information);

        var window = new MainWindow { DataContext = viewModel };
        MainWindow = window;
        window.Show();
        // Not awaited, so the window appears while profiles load.
        viewModel.ReloadAsync();
    }

    static bool Report(Exception exception, string source, bool canContinue)
    {
        // A fault raised while a report is open returns false and is not shown again.
        if (_reporting)
            return false;

        _reporting = true;
        try
        {
            var report = ErrorReport.From(exception, source);
            var written = report.TryWriteTo(CrashLogPath);

            var owner = Current?.MainWindow;
            var window = new ErrorReportWindow(report, written ? CrashLogPath : null, canContinue);
            // A reported fault can fire while the error window itself is MainWindow, and a window
            // cannot own itself.
            if (owner is { IsLoaded: true } && !ReferenceEquals(owner, window))
                window.Owner = owner;

            window.ShowDialog();
            // For the UI handler this value becomes Handled, so only a continuable fault keeps the
            // app running.
            return canContinue;
        }
        catch
        {
            // No dialog machinery left to lean on — the process is at its end.
            try { MessageBox.Show(exception.ToString(), "ZaltaNor", MessageBoxButton.OK, MessageBoxImage.Error); }
            catch { }
            return false;
        }
        finally
        {
            // Cleared even after a failed report, so the next fault can be shown.
            _reporting = false;
        }
    }

    /// <summary>The service needs none of the UI; it recovers the ledger, then follows the profiles until stopped.</summary>
    async Task RunHeadlessAsync(ProfileStore store)
    {
        // With no window there is nowhere else to put these lines.
        _service!.Log += Console.WriteLine;

        // Recovery of the ledger finishes before any profile starts, so restarted triggers never
        // race recovered jobs.
        var recovery = await _service.RecoverAsync();
        Console.WriteLine(string.Format(Strings.Headless_StartFormat, recovery));

        // A profile that fails to load is logged and skipped; the rest still start.
        var profiles = await store.LoadAllAsync((path, exception) =>
            Console.WriteLine(string.Format(Strings.Headless_ProfileLoadFailedFormat, Path.GetFileName(path), exception.Message)));

        Console.WriteLine(string.Format(Strings.Headless_LoadedFormat, profiles.Count, profiles.Count(p => p.Enabled)));
        _service.StartAll(profiles);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Blocks exit until every profile has stopped, then closes the ledger they write to;
        // reversing these would leave stopping jobs writing to a disposed ledger.
        _service?.StopAllAsync().GetAwaiter().GetResult();
        _ledger?.Dispose();
        base.OnExit(e);
    }
}
