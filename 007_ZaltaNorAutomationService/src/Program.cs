/*
 * Sets up and runs the automation service host. Program creates the data folders and applies the
 * saved UI language before the licence is configured, so licence messages come out in that
 * language. It builds the ledger, renderer and job printer by hand and hands them to the host
 * together with a licence check that runs before each trigger. The licence is checked once more
 * before start: a refusal logs, disposes the ledger and exits with 2. Otherwise it warns about a
 * trial, then runs the host until it stops, and disposes the ledger afterwards.
 */
using System.Globalization;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;
using ZaltaNor.Automation.Service;
using ZaltaNor.Automation.Service.Diagnostics;
using ZaltaNor.Automation.Service.Heartbeat;
using ZaltaNor.Automation.Service.Logging;
using ZaltaNor.Automation.Windows;
using ZaltaNor.Core.FileFormat;
using ZaltaNor.Core.Interfaces;
using ZaltaNor.Engine.Licensing;
using ZaltaNor.Engine.Printing;
using ZaltaNor.Engine.Rendering;
using ZaltaNor.Printing.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;

var builder = Host.CreateApplicationBuilder(args);

// Under the Service Control Manager, bind to the SCM's own stop protocol; in a
// log-on session, run until someone stops us.
builder.Services.AddWindowsService(options => options.ServiceName = "ZaltaNorAutomation");

// The data root must exist before ApplyPersistedLanguage looks for its language file there; the
// state and archive folders must exist before the trigger factory and job printer below are given
// their paths.
Directory.CreateDirectory(AutomationPaths.DataRoot);
Directory.CreateDirectory(AutomationPaths.ProfilesDirectory);
ApplyPersistedLanguage();

// Must follow ApplyPersistedLanguage, so that licence messages use the
// operator's language.
AutomationLicense.Configure();
Directory.CreateDirectory(AutomationPaths.StateDirectory);
Directory.CreateDirectory(AutomationPaths.TemplateArchiveDirectory);

// .NET's default host also adds event-log and console providers, neither of
// which a service wants — there is no console under the SCM.
builder.Logging.ClearProviders();
// The rolling file is added after ClearProviders, so it is the one provider present in every run;
// its second argument is the provider's default size cap, 10 * 1024 * 1024 = 10,485,760 bytes.
builder.Logging.AddRollingFile(AutomationPaths.LogsDirectory, RollingFileLoggerProvider.DefaultMaxFileSizeBytes);

// Interactive runs are watched as they happen; the service writes to its log
// file and to the Application event log instead.
if (!WindowsServiceHelpers.IsWindowsService())
{
    // With this format a console line starts like "14:03:27 " and the level, category and message
    // follow on the same line.
    builder.Logging.AddSimpleConsole(o =>
    {
        o.TimestampFormat = "HH:mm:ss ";
        o.SingleLine = true;
    });
}

// Debug and Trace messages are dropped by every provider, including the rolling file.
builder.Logging.SetMinimumLevel(LogLevel.Information);

// The host waits up to ten minutes for hosted services to stop, which gives
// AutomationHostedService.StopAsync time to wait for every profile to finish.
builder.Services.Configure<HostOptions>(options =>
    options.ShutdownTimeout = TimeSpan.FromMinutes(10));

// The ledger is created outside dependency injection, so Program owns it and must dispose it on
// both the refusal path and the normal exit path.
var ledger = new SqliteJobLedger(AutomationPaths.LedgerPath);
var imageStore = new InMemoryImageAssetProvider();
// The renderer and the job printer share one image store instance, so images the printer puts into
// it are the ones the renderer draws.
var renderer = new LabelRenderer(ElementRenderers.CreateProvider(imageStore));

var jobPrinter = new WindowsJobPrinter(
    new WindowsPrintService(renderer) { QueueFactsLifetime = TimeSpan.FromMinutes(10) },
    new LpxFileService(),
    AutomationPaths.TemplateArchiveDirectory,
    new SkiaPdfExportService(renderer),
    AutomationPaths.PdfArchiveDirectory,
    imageStore,
    new WindowsSpoolMonitor());

// Database profiles get the SQL Server provider the automation app uses.
var triggerFactory = new TriggerFactory(ledger, AutomationPaths.StateDirectory, _ => Microsoft.Data.SqlClient.SqlClientFactory.Instance);
// The ledger is shared by the trigger factory, the automation engine and the host.
var automation = new AutomationService(ledger, triggerFactory, jobPrinter);
// The host is given instances that are already built; the event-log writer is the real one only
// under the Service Control Manager, and the null log is used otherwise.
builder.Services.AddAutomationHost(
    ledger,
    automation,
    new ProfileStore(AutomationPaths.ProfilesDirectory),
    new HeartbeatWriter(AutomationPaths.HeartbeatPath),
    WindowsServiceHelpers.IsWindowsService() ? new WindowsEventLogWriter() : NullServiceEventLog.Instance,
    AutomationHostOptions.Default(),
    // What a verified licence buys, read fresh before each trigger run.
    licenceCheck: () =>
    {
        EngineLicense.Current.Refresh();
        // A null refusal means the licence allows the run; any other value is the message that
        // explains why it does not.
        return AutomationLicense.Refusal(EngineLicense.Current.Status);
    });

// A licence that is not usable is refused here rather than only when a trigger
// is added — a service already installed would otherwise start automations
// under a licence it does not hold.
var status = EngineLicense.Current.Status;
// The status is read once and used for both the refusal check and the trial warning, so both
// decisions rest on the same reading.
string? refusal = AutomationLicense.Refusal(status);
// The host is built before the refusal is acted on, because its logger factory is what writes the
// refusal to the rolling file and the console.
var host = builder.Build();
var printerLog = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger<WindowsJobPrinter>();
// These subscriptions need the built host's logger factory, so they cannot be made when the
// printer is constructed.
jobPrinter.ArchiveWarning += message => printerLog.LogWarning("{Message}", message);
jobPrinter.SpoolWarning += message => printerLog.LogWarning("{Message}", message);
if (refusal != null)
{
    host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Licence").LogError("{Message}", refusal);

    // The service does not start, so the Event Log entry is how administration
    // learns why.
    if (WindowsServiceHelpers.IsWindowsService())
    {
        new WindowsEventLogWriter().Refused(refusal);
    }

    // RunAsync is never reached on this path, so the finally block below does not run and the
    // ledger has to be disposed here.
    ledger.Dispose();
    return 2;
}

// A trial licence lets the service start. Say so at start-up, wherever the
// service is watchable: its log, and its Event Log entry under the SCM.
if (AutomationLicense.IsRunningOnTrial(status))
{
    int days = AutomationLicense.TrialDaysRemaining;
    // The noun key depends on the day count: 1 day uses License_TrialDay1, 3 days uses
    // License_TrialDays2to4, and 12 days uses License_TrialDays5plus.
    string dayNoun = CoreText.Get(days == 1 ? "License_TrialDay1" : days < 5 ? "License_TrialDays2to4" : "License_TrialDays5plus");
    string warning = CoreText.Format("License_TrialServiceLog", days, dayNoun);
    host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Licence").LogWarning("{Message}", warning);
    if (WindowsServiceHelpers.IsWindowsService())
    {
        new WindowsEventLogWriter().Warning(warning);
    }
}

try
{
    // RunAsync returns once the host has stopped; the finally block disposes the ledger even when
    // the host throws.
    await host.RunAsync().ConfigureAwait(false);
}
finally
{
    ledger.Dispose();
}

// Whatever exit code was set during the run is reported as the process exit code; if none was set,
// the value is 0.
return Environment.ExitCode;

/// <summary>
/// Adopts the persisted language. The value is an IETF culture name; an
/// unusable or missing value leaves the service in English.
/// </summary>
static void ApplyPersistedLanguage()
{
    // The language file is fixed to this name in the data root.
    string preferencesFile = Path.Combine(AutomationPaths.DataRoot, "language.txt");
    string? culture;
    try
    {
        // Trim removes a trailing newline or spaces, so a file that contains "de-DE" followed by a
        // newline still gives a valid culture name.
        culture = File.Exists(preferencesFile) ? File.ReadAllText(preferencesFile).Trim() : null;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        return;
    }

    if (string.IsNullOrWhiteSpace(culture))
    {
        return;
    }

    try
    {
        // All three assignments are needed: CoreText, threads created from now on, and the current
        // start-up thread all use the same culture.
        var uiCulture = new CultureInfo(culture);
        CoreText.Culture = uiCulture;
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        CultureInfo.CurrentUICulture = uiCulture;
    }
    catch (CultureNotFoundException)
    {
        // Ill-formed or unknown name: keep the English fallback.
    }
}
