using ZaltaNor.Licensing;
using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Engine.Licensing;

/// <summary>
/// Shared license gate for engine operations.
/// Defaults to a <see cref="LicenseService"/> instance unless overridden.
/// </summary>
public static class EngineLicense
{
    private static readonly Lazy<ILicenseService> _default = new(() => new LicenseService());
    private static ILicenseService? _override;
    private static Func<bool>? _trialBypass;

    public static ILicenseService Current => _override ?? _default.Value;

    /// <summary>Override the license service (e.g., for testing).</summary>
    public static void Configure(ILicenseService service)
    {
        _override = service ?? throw new ArgumentNullException(nameof(service));
    }

    /// <summary>
    /// Configure a trial-active predicate. When the callback returns true,
    /// <see cref="Require"/> becomes a no-op.
    /// </summary>
    public static void ConfigureTrialBypass(Func<bool> isTrialActive)
    {
        _trialBypass = isTrialActive ?? throw new ArgumentNullException(nameof(isTrialActive));
    }

    /// <summary>Reset to default (for testing).</summary>
    public static void Reset()
    {
        _override = null;
        _trialBypass = null;
    }

    /// <summary>
    /// Gate check: asks the current license service to require the feature.
    /// No-ops when a trial bypass predicate is active.
    /// </summary>
    public static void Require(Feature feature)
    {
        if (_trialBypass?.Invoke() == true)
        {
            return;
        }

        Current.RequireFeature(feature);
    }
}
