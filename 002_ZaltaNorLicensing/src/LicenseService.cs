using System.Runtime.InteropServices;
using System.Text.Json;
using ZaltaNor.Licensing.Cryptography;
using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Licensing;

public sealed class LicenseService : ILicenseService
{
    public const string ProductId = "ZaltaNor";
    private const string EnvVarOverride = "ZALTANOR_LICENSE_PATH";

    // Soubor s lokálně deaktivovanými token id — vedle tokenu. Existence souboru
    // sama o sobě neaktivuje, naopak token v něm aktivaci zastaví (viz LoadStatus).
    private const string RevokedListFileName = "revoked-tokens.txt";

    private readonly string _tokenPath;
    private readonly string _revokedListPath;
    private readonly string _publicKeyPem;
    private LicenseStatus _status;

    public LicenseService()
        : this(ResolveDefaultTokenPath(), "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAxtj0z/w18pEGjg2oX1cG\nWxnikELdtjxGJV34APbLpGYFf6GL5pVEC0AYxhxf8YMHfX4WByEDlqZ+lVufj9Ad\np+QcmeX42tHMOllQO9V45dpt4HR5Snqab/ikFfGi0WnCy0F7C74CaT0xwpARNRgK\n4uZYfavDr1KpLVftSwGItZyw4FcCsn3fn9l/1mRpKKwfIeJUpz8sT2NSioymlSVi\neTZH0EDgt+dF3O15hbfqra6YAYJW8SKlbyujnkF0gRm/AA+2hmgMMgvY4NZHSA3n\n4Dp/9NSJiYiqCvGFV1B/X0yl5ISJYz92jDjAb8vIa4Nq32FtImIXsWkrCplP8ojV\nsQIDAQAB\n-----END PUBLIC KEY-----\n")
    {
    }

    /// <summary>
    /// Pro testy a konfiguraci z konfigurace (alternativa ke konfigurovatelnému tokenPath).
    /// </summary>
    public LicenseService(string tokenPath)
        : this(tokenPath, "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAxtj0z/w18pEGjg2oX1cG\nWxnikELdtjxGJV34APbLpGYFf6GL5pVEC0AYxhxf8YMHfX4WByEDlqZ+lVufj9Ad\np+QcmeX42tHMOllQO9V45dpt4HR5Snqab/ikFfGi0WnCy0F7C74CaT0xwpARNRgK\n4uZYfavDr1KpLVftSwGItZyw4FcCsn3fn9l/1mRpKKwfIeJUpz8sT2NSioymlSVi\neTZH0EDgt+dF3O15hbfqra6YAYJW8SKlbyujnkF0gRm/AA+2hmgMMgvY4NZHSA3n\n4Dp/9NSJiYiqCvGFV1B/X0yl5ISJYz92jDjAb8vIa4Nq32FtImIXsWkrCplP8ojV\nsQIDAQAB\n-----END PUBLIC KEY-----\n")
    {
    }

    public LicenseService(string tokenPath, string publicKeyPem)
    {
        _tokenPath = tokenPath;
        var tokenDir = Path.GetDirectoryName(tokenPath);
        _revokedListPath = string.IsNullOrEmpty(tokenDir)
            ? RevokedListFileName
            : Path.Combine(tokenDir, RevokedListFileName);
        _publicKeyPem = publicKeyPem ?? "";
        _status = LoadStatus();
    }

    public string TokenPath => _tokenPath;
    public LicenseStatus Status => _status;

    public LicenseStatus Refresh()
    {
        _status = LoadStatus();
        return _status;
    }

    public bool HasFeature(Feature feature) =>
        _status.IsValid
        && _status.Token is not null
        && Array.IndexOf(_status.Token.Features, feature.ToString()) >= 0;

    public void RequireFeature(Feature feature)
    {
        if (!_status.IsValid)
            throw new LicenseException(_status.State, _status.Message ?? "Licence není platná.");
        if (!HasFeature(feature))
            throw new LicenseException(LicenseState.Valid,
                $"Funkce '{feature}' není v této licenci povolena.");
    }

    public ActivationRequest CreateActivationRequest(string licenseKey, string? machineName = null)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            throw new ArgumentException("Licenční klíč je prázdný.", nameof(licenseKey));

        return new ActivationRequest
        {
            LicenseKey = licenseKey.Trim(),
            HardwareFingerprint = HardwareFingerprint.Compute(),
            MachineName = string.IsNullOrWhiteSpace(machineName) ? Environment.MachineName : machineName,
            ProductId = ProductId,
            OsVersion = RuntimeInformation.OSDescription,
            CreatedAt = DateTime.UtcNow,
        };
    }

    public string SaveActivationRequest(ActivationRequest request, string filePath)
    {
        var json = JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true });
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        File.WriteAllText(filePath, json);
        return filePath;
    }

    public LicenseStatus ImportTokenFile(string tokenFilePath)
    {
        var token = File.ReadAllText(tokenFilePath).Trim();
        return ImportToken(token);
    }

    public LicenseStatus ImportToken(string tokenText)
    {
        var decoded = LicenseVerifier.VerifyAndDecode(tokenText, _publicKeyPem); // throws při nesouladu
        var status = EvaluateTokenWithRevocation(decoded);
        if (status.State == LicenseState.Deactivated)
        {
            // Token se stejným id byl na tomto PC dříve lokálně deaktivován:
            // na disk ho neukládáme a vracíme stav Deactivated.
            _status = status;
            return status;
        }
        var tokenDir = Path.GetDirectoryName(_tokenPath);
        if (!string.IsNullOrEmpty(tokenDir))
            Directory.CreateDirectory(tokenDir);
        File.WriteAllText(_tokenPath, tokenText.Trim());

        _status = status;
        return status;
    }

    public DeactivationRequest CreateDeactivationRequest()
    {
        var token = _status.Token
            ?? throw new LicenseException(LicenseState.NotActivated,
                                          "Aplikace není aktivovaná — není co deaktivovat.");
        return new DeactivationRequest
        {
            LicenseKey = token.LicenseKey,
            TokenId = token.TokenId,
            HardwareFingerprint = token.HardwareFingerprint,
            MachineName = token.MachineName,
            ProductId = token.ProductId,
            CreatedAt = DateTime.UtcNow,
        };
    }

    public string SaveDeactivationRequest(DeactivationRequest request, string filePath)
    {
        var json = JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true });
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        File.WriteAllText(filePath, json);
        return filePath;
    }

    public LicenseStatus DeactivateLocal()
    {
        var tokenId = _status.Token?.TokenId;

        if (File.Exists(_tokenPath))
        {
            try { File.Delete(_tokenPath); }
            catch { /* best-effort; může být v read-only adresáři / locked handle */ }
        }

        // Lokální revokace: bez ní by šlo stejný token na tomto PC znovu importovat.
        // Zápis je best-effort.
        if (!string.IsNullOrEmpty(tokenId))
            AppendRevokedTokenId(tokenId!);
        return Refresh();
    }

    private HashSet<string> LoadRevokedTokenIds()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(_revokedListPath))
            return set; // nic deaktivované na tomto PC
        try
        {
            foreach (var line in File.ReadAllLines(_revokedListPath))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith('#'))
                    continue;
                // Formát: <token_id>\t<ISO-8601-UTC časový údaj> (auditní). Bereme pouze
                // token id; řádek bez tabu se bere celý jako token id.
                var tab = trimmed.IndexOf('\t');
                var tokenId = tab > 0 ? trimmed[..tab] : trimmed;
                if (tokenId.Length > 0)
                    set.Add(tokenId);
            }
        }
        catch
        {
            // Read-only adresář, sdílený zámek atd. — chyba čtení se nevyhazuje;
            // vrací se dosud načtená token id.
        }
        return set;
    }

    /// <summary>
    /// Best-effort zápis deaktivovaného token id s časem deaktivace. Při prvním zápisu
    /// se do souboru vloží vysvětlující hlavička. I/O chyby se ignorují.
    /// </summary>
    private void AppendRevokedTokenId(string tokenId)
    {
        try
        {
            var revokedDir = Path.GetDirectoryName(_revokedListPath);
            if (!string.IsNullOrEmpty(revokedDir))
                Directory.CreateDirectory(revokedDir);
            if (!File.Exists(_revokedListPath))
            {
                File.WriteAllText(_revokedListPath,
                    "# ZaltaNor — locally deactivated tokens.\n"
                  + "# Do not edit; deleting this file does NOT re-license the application.\n"
                  + "# Format: token_id <TAB> deactivated_at_utc\n",
                    System.Text.Encoding.UTF8);
            }
            File.AppendAllText(_revokedListPath,
                $"{tokenId}\t{DateTime.UtcNow:O}{Environment.NewLine}",
                System.Text.Encoding.UTF8);
        }
        catch
        {
            // Best-effort — pokud zápis selže, token půjde na tomto PC znovu importovat.
        }
    }

    private LicenseStatus LoadStatus()
    {
        if (string.IsNullOrEmpty(_publicKeyPem))
        {
            return new LicenseStatus(LicenseState.NotActivated, null,
                "Veřejný klíč není zabudovaný — vygeneruj klíče (oltool gen-keys).", 0);
        }

        if (!File.Exists(_tokenPath))
            return LicenseStatus.NotActivated();

        try
        {
            var text = File.ReadAllText(_tokenPath).Trim();
            var decoded = LicenseVerifier.VerifyAndDecode(text, _publicKeyPem);
            return EvaluateTokenWithRevocation(decoded);
        }
        catch (LicenseException ex)
        {
            return new LicenseStatus(ex.State, null, ex.Message, 0);
        }
        catch (Exception ex)
        {
            return new LicenseStatus(LicenseState.Tampered, null,
                $"Token se nepodařilo přečíst: {ex.Message}", 0);
        }
    }

    private LicenseStatus EvaluateTokenWithRevocation(LicenseToken token)
    {
        if (!string.IsNullOrEmpty(token.TokenId) && LoadRevokedTokenIds().Contains(token.TokenId))
            return new LicenseStatus(LicenseState.Deactivated, token,
                "Tato licence byla na tomto PC dříve deaktivována. Pro opětovné spuštění proveďte novou aktivaci.", 0);
        return EvaluateToken(token);
    }

    private static LicenseStatus EvaluateToken(LicenseToken token)
    {
        if (!string.Equals(token.ProductId, ProductId, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseStatus(LicenseState.ProductMismatch, token,
                $"Token je vystavený pro produkt '{token.ProductId}', očekávám '{ProductId}'.", 0);
        }

        if (!string.Equals(HardwareFingerprint.Compute(), token.HardwareFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseStatus(LicenseState.HardwareMismatch, token,
                "Token byl vystaven pro jiný počítač.", 0);
        }

        if (token.ExpiresAt is { } expiresAt)
        {
            var graceEnd = expiresAt.AddDays(token.GraceDays);
            var now = DateTime.UtcNow;
            if (now > graceEnd)
                return new LicenseStatus(LicenseState.Expired, token,
                    $"Licence vypršela {expiresAt:yyyy-MM-dd} (mimo grace období).", 0);

            // Zbývající dny pro varování v UI (i uvnitř grace).
            var daysLeft = (int)Math.Ceiling((expiresAt - now).TotalDays);
            return new LicenseStatus(LicenseState.Valid, token, null, Math.Max(0, daysLeft));
        }

        return new LicenseStatus(LicenseState.Valid, token, null, int.MaxValue);
    }

    public static string ResolveDefaultTokenPath()
    {
        var overridePath = Environment.GetEnvironmentVariable(EnvVarOverride);
        if (!string.IsNullOrWhiteSpace(overridePath))
            return overridePath;

        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(programData, ProductId, "activation.lic");
    }
}
