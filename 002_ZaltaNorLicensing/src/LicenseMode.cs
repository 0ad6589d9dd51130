using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Licensing;

/// <summary>
/// ZaltaNor's two core commercial booleans as pure state functions (LICENSING-FLOW.md
/// §4.1, §9.7): print-only is decided per signature service + trial, the origin and the
/// watermark decision per trial state + print-only + the label's stamp — no live Pro state
/// anywhere in the expiry path.
/// </summary>
public static class LicenseMode
{
    /// <summary>
    /// Print-only (§2.2, §4.1): the REAL signature — exactly the one
    /// FeatureValidator.ResolveValidationOptions would use right now; swapping a key in
    /// memory only tampers until restart (§4.5). True when the licence is valid and grants
    /// no Designer (with a Print product licence) — the one state where regaining the
    /// Designer re-runs the password flow (§6.2). Never while a trial is active.
    /// </summary>
    public static bool IsPrintOnly(ILicenseService license, TrialLicenseService trial) =>
        IsPrintOnly(license.Status.IsValid,
                    license.HasFeature(Feature.Designer),
                    trial.IsActive);

    /// <inheritdoc cref="IsPrintOnly(ILicenseService, TrialLicenseService)"/>
    public static bool IsPrintOnly(bool licenseValid, bool hasDesigner, bool trialActive) =>
        !trialActive && licenseValid && !hasDesigner;

    /// <summary>
    /// The origin a save is stamped with (§2.1, §9.7): owner states Paid, a trial Trial,
    /// else None — no origin for a grandfathered plain licence (§4.3) or an expired /
    /// unlicensed Pro state, so even editing such a label in Designer gets watermarked at
    /// save. The deciding absence is a <em>valid deluxe</em> licence, not merely
    /// printOnly. The real signature service like IsPrintOnly — by the same argument.
    /// </summary>
    public static LabelOrigin SaveOrigin(ILicenseService license, TrialLicenseService trial) =>
        SaveOrigin(license.Status.IsValid, license.HasFeature(Feature.Designer), trial.IsActive);

    /// <inheritdoc cref="SaveOrigin(ILicenseService, TrialLicenseService)"/>
    public static LabelOrigin SaveOrigin(bool licenseValid, bool hasDesigner, bool trialActive) =>
        licenseValid && hasDesigner ? LabelOrigin.Paid
            : trialActive ? LabelOrigin.Trial
            : LabelOrigin.None;

    /// <summary>
    /// Automatic watermark at print (§2.2, §4.1, §8.3 — the password unwatermark is
    /// applied separately in the print flow): always after trial expiry (hard stop:
    /// expired trial = Pro dead, nothing keeps a swap key alive); otherwise only during a
    /// print-only session on labels without origin (Print per-label caveat), never for an
    /// active trial or an unlicensed session.
    /// </summary>
    public static bool ShouldWatermark(ILicenseService license,
                                       TrialLicenseService trial,
                                       LabelOrigin origin) =>
        ShouldWatermark(trial.IsExpired, IsPrintOnly(license, trial), origin);

    /// <inheritdoc cref="ShouldWatermark(ILicenseService, TrialLicenseService, LabelOrigin)"/>
    public static bool ShouldWatermark(bool trialExpired, bool printOnly, LabelOrigin origin) =>
        trialExpired || (printOnly && origin == LabelOrigin.None);
}
