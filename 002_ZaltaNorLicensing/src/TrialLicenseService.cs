using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaltaNor.Licensing;

public sealed class TrialLicenseService
{
    /// <summary>
    /// HMAC klíč pro podepisování trial.dat — aby nebylo snadné editovat lokálně.
    /// </summary>
    private static readonly byte[] HmacKey = Encoding.UTF8.GetBytes("TRIAL_HMAC_KEY_PLACEHOLDER");

    private const int TrialDays = 14;
    private const string AppFolderName = "ZaltaNor";
    private const string TrialFileName = "trial.dat";

    private DateTime? _installDate;
    private bool _loaded;
    private readonly ILicenseService? _license;

    public TrialLicenseService() { }

    /// <summary>
    /// Konstruktor s licenčním servisem — pokud aplikace má platnou licenci,
    /// trial se nikdy nepovažuje za expirovaný.
    /// </summary>
    public TrialLicenseService(ILicenseService license)
    {
        _license = license ?? throw new ArgumentNullException(nameof(license));
    }

    /// <summary>
    /// Inicializuje trial — pokud trial.dat neexistuje, uloží datum prvního použití.
    /// Pokud existuje a je platně podepsaný, načte z něj datum instalace.
    /// </summary>
    public void EnsureTrialStarted()
    {
        if (_loaded) return;

        var path = GetTrialFilePath();
        var dir = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

        if (File.Exists(path))
        {
            _installDate = ReadTrialFile(path);
            if (_installDate is null)
            {
                // trial.dat poškozený → začneme znovu
                _installDate = DateTime.UtcNow;
                WriteTrialFile(path, _installDate.Value);
            }
        }
        else
        {
            _installDate = DateTime.UtcNow;
            WriteTrialFile(path, _installDate.Value);
        }

        _loaded = true;
    }

    public DateTime InstallDate
    {
        get { EnsureTrialStarted(); return _installDate!.Value; }
    }

    public int DaysRemaining
    {
        get
        {
            EnsureTrialStarted();
            int elapsed = (int)(DateTime.UtcNow.Date - _installDate!.Value.Date).TotalDays;
            return Math.Max(0, TrialDays - elapsed);
        }
    }

    /// <summary>
    /// True když trial vypršel. Pokud aplikace už má platnou licenci (přes _license),
    /// trial se nikdy nepovažuje za expirovaný — uživatel je licencovaný.
    /// </summary>
    public bool IsExpired
    {
        get
        {
            if (_license?.Status is { IsValid: true }) return false;
            return DaysRemaining <= 0;
        }
    }

    public bool IsActive => DaysRemaining > 0;

    // ---- Private file API ----

    private static string GetTrialFilePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, AppFolderName, TrialFileName);
    }

    private static DateTime? ReadTrialFile(string path)
    {
        try
        {
            var text = File.ReadAllText(path, Encoding.UTF8);
            var parts = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return null;
            var payload = Convert.FromBase64String(parts[0].Trim());
            var sig = Convert.FromBase64String(parts[1].Trim());

            using var hmac = new HMACSHA256(HmacKey);
            var expected = hmac.ComputeHash(payload);
            if (!CryptographicOperations.FixedTimeEquals(expected, sig))
                return null;

            var data = JsonSerializer.Deserialize<TrialPayload>(payload);
            if (data is null || data.Installed == default) return null;
            return data.Installed;
        }
        catch
        {
            return null;
        }
    }

    private static void WriteTrialFile(string path, DateTime installDate)
    {
        try
        {
            var payload = new TrialPayload { Installed = installDate };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
            using var hmac = new HMACSHA256(HmacKey);
            var sig = hmac.ComputeHash(bytes);
            var text = Convert.ToBase64String(bytes) + "\n" + Convert.ToBase64String(sig) + "\n";
            File.WriteAllText(path, text, Encoding.UTF8);
        }
        catch
        {
            // tichý fail
        }
    }

    private sealed class TrialPayload
    {
        public DateTime Installed { get; set; }
    }
}
