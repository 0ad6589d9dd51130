/*
 * Backs the licence dialog: the offline path (activation request file out, token file in, and a
 * deactivation request that releases the licence here) and the online path (activation and
 * deactivation against the licence server). Every step goes through ILicenseService or
 * OnlineActivationService, and the status line shows the licence state afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZaltaNor.Designer.Resources;
using ZaltaNor.Licensing;
using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Designer.ViewModels;

public sealed partial class LicenseDialogViewModel : ObservableObject
{
    private readonly ILicenseService _license;
    private readonly OnlineActivationService _online;

    [ObservableProperty]
    private string _licenseKey = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _isActivated;

    public LicenseDialogViewModel(ILicenseService licenseService, OnlineActivationService? onlineActivation)
    {
        ArgumentNullException.ThrowIfNull(licenseService);
        _license = licenseService;
        _online = onlineActivation ?? new OnlineActivationService(licenseService);
        ShowStatus(_license.Status);
        LicenseKey = _license.Status.Token?.LicenseKey ?? string.Empty;
    }

    public ActivationRequest BuildActivationRequest() => _license.CreateActivationRequest(LicenseKey.Trim());

    public void SaveActivationRequest(ActivationRequest request, string filePath)
    {
        _license.SaveActivationRequest(request, filePath);
        StatusText = Strings.Format("License_RequestSaved", filePath);
    }

    /// <summary>A token the licence service refuses leaves the state as it was and shows why.</summary>
    public void ImportTokenFile(string filePath)
    {
        try
        {
            ShowStatus(_license.ImportTokenFile(filePath));
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    /// <summary>Throws with the server's message when the activation fails.</summary>
    public async Task ActivateOnlineAsync(CancellationToken cancellationToken)
    {
        var result = await _online.ActivateAsync(LicenseKey.Trim(), Email.Trim(), cancellationToken).ConfigureAwait(true);
        if (!result.IsSuccess)
            throw new InvalidOperationException(result.ErrorMessage);
        ShowStatus(result.Status ?? _license.Status);
    }

    /// <summary>Throws with the server's message when the deactivation fails.</summary>
    public async Task DeactivateOnlineAsync(CancellationToken cancellationToken)
    {
        var result = await _online.DeactivateAsync(LicenseKey.Trim(), Email.Trim(), cancellationToken).ConfigureAwait(true);
        if (!result.IsSuccess)
            throw new InvalidOperationException(result.ErrorMessage);
        ShowStatus(result.Status ?? _license.Status);
    }

    public DeactivationRequest BuildDeactivationRequest() => _license.CreateDeactivationRequest();

    /// <summary>The request file is the proof of release, so the local token goes once it is written.</summary>
    public void SaveDeactivationRequestAndUnlicense(DeactivationRequest request, string filePath)
    {
        _license.SaveDeactivationRequest(request, filePath);
        ShowStatus(_license.DeactivateLocal());
    }

    private void ShowStatus(LicenseStatus status)
    {
        IsActivated = status.IsValid;
        StatusText = status.IsValid
            ? Strings.Format("License_StatusValid", status.Token?.LicenseKey ?? string.Empty, status.DaysRemaining)
            : status.Message ?? status.State.ToString();
    }
}
