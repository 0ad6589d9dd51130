/*
 * Sends activation and deactivation requests over HTTP as JSON and hands the server's answer to
 * the license service. Activation builds a payload from the service's activation request plus the
 * email, posts it, reads an ok/token/error body and imports the returned token, which verifies and
 * stores it. Deactivation builds its payload from the installed token, requires the typed key to
 * match it, posts it, and on an ok reply deletes and records the token locally. Input, network,
 * reply and import failures come back as results with an error code; cancellation requested by the
 * caller is rethrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Licensing;

/// <summary>
/// Online aktivace proti serveru licenčního systému ZaltaNor.
///
/// Tok: klient pošle <c>POST {endpoint}</c> s našim fingerprintovým payloadem
/// (snake_case JSON). Server ověří, vystaví token
/// pro TENTO PC a vrátí ho v odpovědi <c>{"ok": true, "token": "…"}</c>.
/// Klient token rovnou uloží do <see cref="ILicenseService.TokenPath"/> a vrací
/// výsledek v UI.
///
/// Endpoint se resolvuje v pořadí:
/// <list type="number">
///   <item>Parametr konstruktoru <c>endpoint</c></item>
///   <item>Proměnná prostředí <c>ZALTANOR_ACTIVATION_URL</c></item>
///   <item><see cref="DefaultEndpoint"/> (produkční: https://licensing.example/api/v1/activate)</item>
/// </list>
/// Pro testy oddělit endpoint na localhost:
/// <code>
/// $env:ZALTANOR_ACTIVATION_URL = "http://localhost:3000/api/v1/activate"
/// </code>
/// </summary>
public sealed class OnlineActivationService
{
    /// <summary>Produkční endpoint.</summary>
    public const string DefaultEndpoint = "https://licensing.example/api/v1/activate";
    /// <summary>
    /// Used for deactivation when neither the constructor argument nor ZALTANOR_DEACTIVATION_URL
    /// supplies an address.
    /// </summary>
    public const string DefaultDeactivationEndpoint = "https://licensing.example/api/v1/deactivate";

    // snake_case, ignorování null polí.
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// All license state lives in this service; this class only reads its requests and calls its
    /// import and local deactivation.
    /// </summary>
    private readonly ILicenseService _license;
    /// <summary>
    /// A client created here gets a 20 second timeout, which surfaces as a TaskCanceledException
    /// and maps to "timeout"; an injected client keeps its own timeout.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly Uri _deactivationEndpoint;

    public OnlineActivationService(
        ILicenseService license,
        HttpClient? httpClient = null,
        Uri? endpoint = null,
        Uri? deactivationEndpoint = null)
    {
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // The argument wins over the environment variable, which is read only once here, so later
        // changes to it do not affect this instance; a value that is not an absolute URI makes the
        // Uri constructor throw.
        _endpoint = endpoint ?? new Uri(ResolveEndpoint());
        _deactivationEndpoint = deactivationEndpoint ?? new Uri(ResolveDeactivationEndpoint());
    }

    /// <summary>
    /// Vše v jedné metodě: online aktivace + uložení tokenu.
    ///
    /// Chybové kódy:
    /// <list type="bullet">
    ///   <item><c>invalid_request</c> — neplatný payload v klientu</item>
    ///   <item><c>timeout</c> — server neodpověděl</item>
    ///   <item><c>network_error</c> — socket / DNS / TLS výjimka</item>
    ///   <item><c>invalid_response</c> — server nevrátil JSON</item>
    ///   <item><c>import_failed</c>, <c>token_invalid</c> — token se nepodařilo uložit / je neplatný</item>
    ///   <item>ostatní — kódy ze serveru</item>
    /// </list>
    /// </summary>
    public async Task<OnlineActivationResult> ActivateAsync(string licenseKey, string email,
                                                            CancellationToken cancellationToken = default)
    {
        // Both checks run before any fingerprint computation or network call; the email is checked
        // only for blankness and is otherwise left to the server.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return OnlineActivationResult.Fail("invalid_request", "Zadejte licenční klíč.");
        if (string.IsNullOrWhiteSpace(email))
            return OnlineActivationResult.Fail("invalid_request", "Zadejte e-mail.");

        ActivationRequest req;
        // CreateActivationRequest trims the key and computes the hardware fingerprint, which
        // throws on non-Windows; any such exception becomes invalid_request.
        try { req = _license.CreateActivationRequest(licenseKey); }
        catch (Exception ex) { return OnlineActivationResult.Fail("invalid_request", ex.Message); }

        // Copies every request field except CreatedAt, which is not sent.
        var payload = new ActivatePayload
        {
            LicenseKey = req.LicenseKey,
            Email = email.Trim(),
            HardwareFingerprint = req.HardwareFingerprint,
            MachineName = req.MachineName,
            ProductId = req.ProductId,
            OsVersion = req.OsVersion,
        };

        HttpResponseMessage response;
        try
        {
            // The JsonPropertyName attributes fix the wire names, and WhenWritingNull drops any
            // property left null.
            response = await _http.PostAsJsonAsync(_endpoint, payload, JsonOpts, cancellationToken)
                                   .ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller asked for propagates; a TaskCanceledException without it
            // is the client timeout handled next.
            throw;
        }
        catch (TaskCanceledException)
        {
            return OnlineActivationResult.Fail("timeout", "Server neodpovídá. Zkontrolujte připojení k internetu a zkuste to znovu.");
        }
        catch (HttpRequestException httpEx)
        {
            // Covers DNS, socket and TLS failures.
            return OnlineActivationResult.Fail("network_error", "Nelze se spojit se serverem: " + httpEx.Message);
        }

        ActivateResponse? body;
        try
        {
            // The status code is not checked first: a non-2xx reply with a JSON body still reaches
            // the ok check and passes its error code through, while a non-JSON body lands here
            // with the status code in the message.
            body = await response.Content.ReadFromJsonAsync<ActivateResponse>(JsonOpts, cancellationToken)
                                         .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return OnlineActivationResult.Fail("invalid_response",
                $"Server vrátil neočekávanou odpověď ({(int)response.StatusCode}): {ex.Message}");
        }

        // A literal JSON null deserializes to null.
        if (body is null)
            return OnlineActivationResult.Fail("invalid_response",
                $"Server vrátil prázdnou odpověď ({(int)response.StatusCode}).");

        // ok true with a blank token also fails. Example: HTTP 500 with body {} gives Ok false and
        // Error null, so the code is "server_error" and the message "Aktivace selhala (HTTP 500)."
        if (!body.Ok || string.IsNullOrWhiteSpace(body.Token))
            return OnlineActivationResult.Fail(
                body.Error ?? "server_error",
                body.Message ?? $"Aktivace selhala (HTTP {(int)response.StatusCode}).");

        // Klient token uloží — token sám obsahuje svůj fingerprint, takže následný Refresh()
        // ho ověří i bez požadavku na server (offline by-design).
        LicenseStatus status;
        try
        {
            // ImportToken verifies the signature, throwing on mismatch, so "import_failed" also
            // covers a bad signature, not only a failed write.
            status = _license.ImportToken(body.Token);
        }
        catch (Exception ex)
        {
            return OnlineActivationResult.Fail("import_failed", "Token byl přijat, ale nepodařilo se ho uložit: " + ex.Message);
        }

        // Reached on product mismatch, hardware mismatch, expiry beyond grace, or a token id
        // revoked on this PC; in all but the last, ImportToken has already written the token to
        // the token path.
        if (!status.IsValid)
        {
            return OnlineActivationResult.Fail(
                "token_invalid",
                status.Message ?? "Server vrátil neplatný token.");
        }

        // The status carries the remaining days, or int.MaxValue when the token has no expiry.
        return OnlineActivationResult.Success(status);
    }

    /// <summary>
    /// Online deaktivace proti serveru. Po úspěšné odpovědi serveru (i když byla licence
    /// na serveru už dříve uzavřena) se token lokálně smaže a zaznamená jako deaktivovaný.
    /// </summary>
    public async Task<OnlineDeactivationResult> DeactivateAsync(string licenseKey, string email,
                                                                 CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return OnlineDeactivationResult.Fail("invalid_request", "Zadejte licenční klíč.");
        if (string.IsNullOrWhiteSpace(email))
            return OnlineDeactivationResult.Fail("invalid_request", "Zadejte e-mail.");

        DeactivationRequest req;
        // The request is built from whatever token the current status holds, so an expired or
        // hardware-mismatched token can still be deactivated; with no token the service throws and
        // the code becomes not_activated.
        try { req = _license.CreateDeactivationRequest(); }
        catch (Exception ex) { return OnlineDeactivationResult.Fail("not_activated", ex.Message); }

        // Zadaný licenční klíč musí odpovídat tokenu nainstalovanému na tomto PC.
        if (!string.Equals(req.LicenseKey, licenseKey.Trim(), StringComparison.OrdinalIgnoreCase))
            return OnlineDeactivationResult.Fail("key_mismatch",
                "Zadaný licenční klíč neodpovídá tokenu nainstalovanému na tomto PC.");

        // Key, fingerprint, token id and machine name come from the installed token, not from the
        // typed text or a fresh fingerprint, so the server sees the token's exact key casing.
        var payload = new DeactivatePayload
        {
            LicenseKey = req.LicenseKey,
            Email = email.Trim(),
            HardwareFingerprint = req.HardwareFingerprint,
            TokenId = req.TokenId,
            MachineName = req.MachineName,
            ProductId = req.ProductId,
        };

        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync(_deactivationEndpoint, payload, JsonOpts, cancellationToken)
                                   .ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller asked for propagates; the catch below handles the client
            // timeout.
            throw;
        }
        catch (TaskCanceledException)
        {
            return OnlineDeactivationResult.Fail("timeout",
                "Server neodpovídá. Zkontrolujte připojení k internetu a zkuste to znovu.");
        }
        catch (HttpRequestException httpEx)
        {
            return OnlineDeactivationResult.Fail("network_error",
                "Nelze se spojit se serverem: " + httpEx.Message);
        }

        DeactivateResponse? body;
        try
        {
            body = await response.Content.ReadFromJsonAsync<DeactivateResponse>(JsonOpts, cancellationToken)
                                         .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return OnlineDeactivationResult.Fail("invalid_response",
                $"Server vrátil neočekávanou odpověď ({(int)response.StatusCode}): {ex.Message}");
        }

        if (body is null)
            return OnlineDeactivationResult.Fail("invalid_response",
                $"Server vrátil prázdnou odpověď ({(int)response.StatusCode}).");

        // Only ok decides; a reply with already_closed true still counts as success and leads to
        // local cleanup.
        if (!body.Ok)
        {
            return OnlineDeactivationResult.Fail(
                body.Error ?? "server_error",
                body.Message ?? $"Deaktivace selhala (HTTP {(int)response.StatusCode}).");
        }

        LicenseStatus local;
        try
        {
            // DeactivateLocal swallows its own delete and revocation-list write errors and returns
            // a refreshed status, so a token it could not remove shows in that status rather than
            // as an exception.
            local = _license.DeactivateLocal();
        }
        catch (Exception ex)
        {
            return OnlineDeactivationResult.Fail("local_cleanup_failed",
                "Server deaktivaci přijal, ale lokální token se nepodařilo odstranit: " + ex.Message);
        }

        // already_closed is passed through so the caller can tell the server had closed the
        // license before this call.
        return OnlineDeactivationResult.Success(local, body.AlreadyClosed);
    }

    /// <summary>
    /// A non-blank environment value is used as-is, without trimming; otherwise the default
    /// applies.
    /// </summary>
    private static string ResolveEndpoint()
    {
        var env = Environment.GetEnvironmentVariable("ZALTANOR_ACTIVATION_URL");
        if (!string.IsNullOrWhiteSpace(env)) return env!;
        return DefaultEndpoint;
    }

    /// <summary>
    /// Uses its own variable, so activation and deactivation can point at different servers.
    /// </summary>
    private static string ResolveDeactivationEndpoint()
    {
        var env = Environment.GetEnvironmentVariable("ZALTANOR_DEACTIVATION_URL");
        if (!string.IsNullOrWhiteSpace(env)) return env!;
        return DefaultDeactivationEndpoint;
    }

    // ----- Wire-tvary (snake_case) -----

    private sealed class ActivatePayload
    {
        /// <summary>
        /// The explicit names override the snake_case naming policy.
        /// </summary>
        [JsonPropertyName("license_key")]           public string LicenseKey { get; init; } = "";
        [JsonPropertyName("email")]                 public string Email { get; init; } = "";
        [JsonPropertyName("hardware_fingerprint")]  public string HardwareFingerprint { get; init; } = "";
        /// <summary>
        /// These three have no initializer, so if left unset they would be null and then omitted by
        /// WhenWritingNull; here they are always set from the request.
        /// </summary>
        [JsonPropertyName("machine_name")]          public string MachineName { get; init; }
        [JsonPropertyName("product_id")]            public string ProductId { get; init; }
        [JsonPropertyName("os_version")]            public string OsVersion { get; init; }
    }

    private sealed class ActivateResponse
    {
        /// <summary>
        /// A body without "ok" leaves it false, so the call counts as failed.
        /// </summary>
        [JsonPropertyName("ok")]      public bool   Ok      { get; init; }
        [JsonPropertyName("token")]   public string? Token   { get; init; }
        [JsonPropertyName("error")]   public string? Error   { get; init; }
        [JsonPropertyName("message")] public string? Message { get; init; }
    }

    private sealed class DeactivatePayload
    {
        [JsonPropertyName("license_key")]           public string LicenseKey { get; init; } = "";
        [JsonPropertyName("email")]                 public string Email { get; init; } = "";
        [JsonPropertyName("hardware_fingerprint")]  public string HardwareFingerprint { get; init; } = "";
        [JsonPropertyName("token_id")]              public string TokenId { get; init; } = "";
        [JsonPropertyName("machine_name")]          public string MachineName { get; init; }
        [JsonPropertyName("product_id")]            public string ProductId { get; init; }
    }

    private sealed class DeactivateResponse
    {
        [JsonPropertyName("ok")]              public bool    Ok            { get; init; }
        [JsonPropertyName("error")]           public string? Error         { get; init; }
        [JsonPropertyName("message")]         public string? Message       { get; init; }
        /// <summary>
        /// Defaults to false when the server omits it.
        /// </summary>
        [JsonPropertyName("already_closed")]  public bool    AlreadyClosed  { get; init; }
        [JsonPropertyName("previous_status")] public string? PreviousStatus { get; init; }
        [JsonPropertyName("token_id")]        public string? TokenId       { get; init; }
    }
}

/// <summary>
/// Exactly one side is filled: Success sets only the status, Fail only the code and message, and
/// the private constructor allows no other mix.
/// </summary>
public sealed record OnlineActivationResult
{
    public bool IsSuccess { get; }
    public LicenseStatus? Status { get; }
    public string? ErrorCode { get; }
    public string? ErrorMessage { get; }

    private OnlineActivationResult(bool ok, LicenseStatus? status, string? error, string? message)
    {
        IsSuccess = ok;
        Status = status;
        ErrorCode = error;
        ErrorMessage = message;
    }

    public static OnlineActivationResult Success(LicenseStatus status) => new(true, status, null, null);
    public static OnlineActivationResult Fail(string code, string message) => new(false, null, code, message);
}
