using ZaltaNor.Automation.Core.Localization;
using ZaltaNor.Engine.Licensing;
using ZaltaNor.Licensing;
using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Automation.Windows;

/// <summary>
/// Static state shared by all callers. Until Configure or ConfigureForTesting runs, IsTrialOpen is
/// false and TrialDaysRemaining is 0, so access depends on Grants alone.
/// </summary>
public static class AutomationLicense
{
    public const string RequiredEdition = "Enterprise";

    private static Func<bool>? _trialActive;
    private static Func<int>? _trialDays;

    public static void Configure()
    {
        var license = new LicenseService();
        EngineLicense.Configure(license);

        var trial = new TrialLicenseService(license);
        // The trial is started before the delegates are captured, so the first IsActive read sees
        // a started trial.
        trial.EnsureTrialStarted();
        _trialActive = () => trial.IsActive;
        _trialDays = () => trial.DaysRemaining;
        EngineLicense.ConfigureTrialBypass(_trialActive);
    }

    internal static void ConfigureForTesting(Func<bool> trialActive, Func<int>? trialDays = null)
    {
        _trialActive = trialActive;
        _trialDays = trialDays;
    }

    /// <summary>
    /// An open trial admits any status, including null or invalid. Grants itself never consults the
    /// trial.
    /// </summary>
    public static bool IsAllowed(LicenseStatus? status) => IsTrialOpen() || Grants(status);
    public static bool IsTrialOpen() => _trialActive?.Invoke() == true;

    /// <summary>
    /// Negative counts clamp to zero, so -3 shows as 0.
    /// </summary>
    public static int TrialDaysRemaining => Math.Max(0, _trialDays?.Invoke() ?? 0);

    /// <summary>
    /// A valid Enterprise licence hides trial notices and badges even while the trial is still
    /// open.
    /// </summary>
    public static bool IsRunningOnTrial(LicenseStatus? status) => !Grants(status) && IsTrialOpen();

    public static string? TrialNotice(LicenseStatus? status)
    {
        if (!IsRunningOnTrial(status))
            return null;

        var days = TrialDaysRemaining;
        return CoreText.Format("License_TrialNotice", days, DaysWord(days));
    }

    public static string? TrialBadge(LicenseStatus? status)
    {
        if (!IsRunningOnTrial(status))
            return null;

        var days = TrialDaysRemaining;
        return CoreText.Format("License_TrialBadge", days, DaysWord(days));
    }

    private static string DaysWord(int days)
    {
        // Picks a word form by count: 1, then 2 to 4, then everything else. 0 and 12 both take the
        // 5-plus form.
        if (days == 1)
            return CoreText.Get("License_TrialDay1");
        return days < 5 ? CoreText.Get("License_TrialDays2to4") : CoreText.Get("License_TrialDays5plus");
    }

    /// <summary>
    /// Prawa udzielone przez ważną licencję — wyłącznie. Dostęp do funkcji nigdy nie żyje
    /// poza licencją; trial jedno robi: otwiera bramę <see cref="IsAllowed"/>.
    /// </summary>
    public static bool Grants(LicenseStatus? status) =>
        status is { IsValid: true, Token: { } token }
        && string.Equals(token.Edition?.Trim(), RequiredEdition, StringComparison.OrdinalIgnoreCase);

    public static string? Refusal(LicenseStatus? status)
    {
        if (IsAllowed(status))
            return null;

        // The arms are checked in order. A non-empty validation message is shown only for invalid
        // statuses other than NotActivated. A valid status reaching here must hold the wrong edition.
        // Null and every other case fall to not activated.
        return status switch
        {
            { IsValid: false, State: not LicenseState.NotActivated, Message.Length: > 0 } =>
                CoreText.Format("License_Invalid", status.Message),
            { IsValid: true, Token: { } token } =>
                CoreText.Format("License_WrongEdition", token.Edition ?? "?", RequiredEdition),
            _ => CoreText.Get("License_NotActivated"),
        };
    }
}
