using ZaltaNor.Automation.Core.Ledger;
using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Automation.Core.Profiles;
using ZaltaNor.Automation.Core.Triggers;

namespace ZaltaNor.Automation.Core.Running;

/// <summary>
/// Vyrába <see cref="ITriggerSource"/> z <see cref="AutomationProfile"/>-u.
/// </summary>
public sealed class TriggerFactory
{
    /// <summary>
    /// Passed only to the TCP source.
    /// </summary>
    private readonly IJobLedger _ledger;
    private readonly string _stateDirectory;
    private readonly Func<string, System.Data.Common.DbProviderFactory?>? _providerFactory;
    private readonly TimeProvider _time;
    /// <summary>
    /// When set, overrides the profile's ScanIntervalSeconds for every folder trigger this factory
    /// builds.
    /// </summary>
    private readonly TimeSpan? _folderScanInterval;

    /// <summary>Vytvorí továreň trigger zdrojov.</summary>
    /// <param name="stateDirectory">Adresár na watermark-y.</param>
    /// <param name="providerFactory">Dodáva <see cref="System.Data.Common.DbProviderFactory"/> pre <see cref="TriggerKind.Database"/> podľa connection stringu; null = Database trigger sa odmietne.</param>
    /// <param name="folderScanInterval">Null = interval skenovania z profilu.</param>
    public TriggerFactory(IJobLedger ledger, string stateDirectory, Func<string, System.Data.Common.DbProviderFactory?>? providerFactory = null,
        TimeProvider? timeProvider = null, TimeSpan? folderScanInterval = null)
    {
        // Both checks run at construction, so Create never meets a null ledger or a blank state
        // directory.
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDirectory);

        _ledger = ledger;
        _stateDirectory = stateDirectory;
        _providerFactory = providerFactory;
        _time = timeProvider ?? TimeProvider.System;
        _folderScanInterval = folderScanInterval;
    }

    /// <summary>
    /// Tvorí trigger zdroj podľa druhu triggera profilu. Profil sa pred tým <see cref="AutomationProfile.Validate"/>-ne.
    /// </summary>
    public ITriggerSource Create(AutomationProfile profile)
    {
        // Validate throws InvalidOperationException on bad settings, so no trigger source is ever
        // built from an invalid profile.
        ArgumentNullException.ThrowIfNull(profile);
        profile.Validate();

        // Schedule and Http pass Validate but have no arm here, so they end in
        // NotSupportedException.
        return profile.Trigger.Kind switch
        {
            TriggerKind.Folder => new FolderTriggerSource(
                profile.Id,
                profile.Name,
                profile.Trigger,
                _folderScanInterval ?? TimeSpan.FromSeconds(profile.Trigger.ScanIntervalSeconds),
                _time),

            TriggerKind.Tcp => new TcpTriggerSource(
                profile,
                _ledger,
                _time,
                TcpTriggerSource.DefaultMaxMessageBytes,
                true),

            TriggerKind.Database => new DatabaseTriggerSource(
                profile.Id,
                profile.Trigger,
                ResolveProvider(profile),
                WatermarkStoreFor(profile),
                _time,
                culture: CultureFor(profile)),

            _ => throw new NotSupportedException(CoreText.Format(
                "Runner_UnsupportedTrigger", profile.Name, profile.Trigger.Kind))
        };
    }

    /// <summary>
    /// Runs the rest of the calling profile's flow in the profile's data culture, the way a print
    /// runs in its own image-asset scope: the culture flows with the async context, so the batches
    /// of each profile are read, mapped and printed in their own culture and the host's stays as it is.
    /// </summary>
    public void ActivateOriginScope(AutomationProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        System.Globalization.CultureInfo.CurrentCulture = CultureFor(profile);
    }

    /// <summary>Získa databázový provider pre connection string profilu.</summary>
    private System.Data.Common.DbProviderFactory ResolveProvider(AutomationProfile profile) => _providerFactory is null
        ? throw new InvalidOperationException(CoreText.Format("Runner_NoDatabaseProvider", profile.Name))
        : _providerFactory(profile.Trigger.ConnectionString!)!;

    /// <summary>Dátová kultúra profilu; prázdna = <see cref="System.Globalization.CultureInfo.InvariantCulture"/>.</summary>
    private static System.Globalization.CultureInfo CultureFor(AutomationProfile profile) =>
        string.IsNullOrWhiteSpace(profile.DataCulture)
            ? System.Globalization.CultureInfo.InvariantCulture
            : System.Globalization.CultureInfo.GetCultureInfo(profile.DataCulture);

    /// <summary>
    /// Only the Watermark claim mode gets a store; every other mode gets null. The file is named
    /// after the profile Id, so two profiles sharing a state directory keep separate watermarks,
    /// and changing a profile's Id starts it on a new file.
    /// </summary>
    private IWatermarkStore? WatermarkStoreFor(AutomationProfile profile)
    {
        if (profile.Trigger.Claim == ClaimMode.Watermark)
        {
            return new FileWatermarkStore(Path.Combine(_stateDirectory, profile.Id + ".watermark"));
        }

        return null;
    }
}
