using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Licensing;

/// <summary>
/// Hlavní API pro licenční funkcionalitu.
/// </summary>
public interface ILicenseService
{
    /// <summary>Aktuální stav licence</summary>
    LicenseStatus Status { get; }

    /// <summary>Znovu ověří licenci</summary>
    LicenseStatus Refresh();

    /// <summary>Je feature povolená v aktuální licenci?</summary>
    bool HasFeature(Feature feature);

    /// <summary>Throw LicenseException pokud feature není dostupná</summary>
    void RequireFeature(Feature feature);

    /// <summary>Vytvoří aktivační request (nepodepsaný)</summary>
    ActivationRequest CreateActivationRequest(string licenseKey, string? machineName = null);

    /// <summary>Uloží aktivační request do souboru — uživatel ho pošle výrobci</summary>
    string SaveActivationRequest(ActivationRequest request, string filePath);

    /// <summary>Importuje token ze souboru (.labelytoken).</summary>
    LicenseStatus ImportTokenFile(string tokenFilePath);

    /// <summary>Importuje token ze stringu (pro GUI vložení).</summary>
    LicenseStatus ImportToken(string tokenText);

    // ---- Přemístění licence na jiný stroj ----

    DeactivationRequest CreateDeactivationRequest();

    /// <summary>Uloží deaktivační request do souboru.</summary>
    string SaveDeactivationRequest(DeactivationRequest request, string filePath);

    /// <summary>
    /// Smaže lokálně uložený token.
    /// </summary>
    LicenseStatus DeactivateLocal();
}
