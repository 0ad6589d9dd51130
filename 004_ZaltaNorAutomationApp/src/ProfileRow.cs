/*
 * Wraps one automation profile as a table row that raises change notifications for WPF bindings.
 * Service-side fields are set from outside, and their toolkit-generated setters also re-notify the
 * computed text and flags that read them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZaltaNor.Automation.App.Resources;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Running;

namespace ZaltaNor.Automation.App;

/// <summary>Une ligne du tableau principal : un profil d'automatisation et son état dans le service.</summary>
public sealed partial class ProfileRow : ObservableObject
{
    /// <summary>Le profil exécuté par le service.</summary>
    public required AutomationProfile Profile { get; init; }

    public bool CountsFromService { get; set; }

    public string Name => Profile.Name;

    /// <summary>
    /// Folder and TCP triggers insert their path or port into the format string, and any kind
    /// without its own case falls back to the enum name.
    /// </summary>
    public string Trigger => Profile.Trigger.Kind switch
    {
        TriggerKind.Folder => string.Format(Strings.Trigger_Folder, Profile.Trigger.Path),
        TriggerKind.Database => Strings.Trigger_Database,
        TriggerKind.Tcp => string.Format(Strings.Trigger_Tcp, Profile.Trigger.Port),
        TriggerKind.Http => Strings.Trigger_Http,
        TriggerKind.Schedule => Strings.Trigger_Schedule,
        _ => Profile.Trigger.Kind.ToString(),
    };

    public string EnabledText => Strings.Get(Enabled ? "Profile_Enabled" : "Profile_Disabled");

    /// <summary>
    /// L'état lisible : un profil désactivé, un service absent ou un service arrêté passent avant l'état
    /// remonté par le service ; sans état connu, le profil est affiché comme en démarrage.
    /// </summary>
    public string State
    {
        get
        {
            // The checks run in this order, so a disabled profile reads as disabled even when the
            // service is missing or stopped. The live state is read only once the service is
            // installed and running.
            if (!Enabled) return Strings.Get("ProfileState_Disabled");
            if (!ServiceInstalled) return Strings.Get("ProfileState_NoService");
            if (!ServiceRunning) return Strings.Get("ProfileState_ServiceStopped");
            // A null Live, the default until one is set, falls to the last arm and reads as
            // starting.
            return Live switch
            {
                ProfileState.Running => Strings.ProfileState_Running,
                ProfileState.Waiting => Strings.ProfileState_Waiting,
                ProfileState.Faulted => Strings.ProfileState_Faulted,
                ProfileState.Stopped => Strings.ProfileState_Stopped,
                _ => Strings.ProfileState_Starting,
            };
        }
    }

    /// <summary>
    /// These flags also require Enabled and ServiceRunning, so a Live value left over after the
    /// service stops does not set them.
    /// </summary>
    public bool IsRunning => Enabled && ServiceRunning && Live == ProfileState.Running;

    public bool IsWaiting => Enabled && ServiceRunning && Live == ProfileState.Waiting;

    public bool IsFaulted => Enabled && ServiceRunning && Live == ProfileState.Faulted;

    public bool StopIsTheAction => Enabled;

    public string ToggleHint => Strings.Get("Grid_ToggleEnabled");

    /// <summary>
    /// Each computed member that reads Enabled is listed here, and any missing entry leaves its
    /// binding stale. The default is true.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EnabledText))]
    [NotifyPropertyChangedFor(nameof(StopIsTheAction))]
    [NotifyPropertyChangedFor(nameof(State))]
    [NotifyPropertyChangedFor(nameof(IsRunning))]
    [NotifyPropertyChangedFor(nameof(IsWaiting))]
    [NotifyPropertyChangedFor(nameof(IsFaulted))]
    private bool _enabled = true;

    /// <summary>
    /// Only State reads this field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(State))]
    private bool _serviceInstalled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(State))]
    [NotifyPropertyChangedFor(nameof(IsRunning))]
    [NotifyPropertyChangedFor(nameof(IsWaiting))]
    [NotifyPropertyChangedFor(nameof(IsFaulted))]
    private bool _serviceRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(State))]
    [NotifyPropertyChangedFor(nameof(IsRunning))]
    [NotifyPropertyChangedFor(nameof(IsWaiting))]
    [NotifyPropertyChangedFor(nameof(IsFaulted))]
    private ProfileState? _live;

    [ObservableProperty]
    private DateTimeOffset? _startedUtc;

    /// <summary>
    /// Nothing derives from these counters, so they notify only themselves.
    /// </summary>
    [ObservableProperty] private int _events;
    [ObservableProperty] private int _printed;
    [ObservableProperty] private int _failed;
    [ObservableProperty] private string? _lastError;
}
