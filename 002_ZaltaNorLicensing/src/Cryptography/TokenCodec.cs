/*
 * Converts a license token to and from the text form "v<version>.<payload>.<signature>", where the
 * payload is the token's UTF-8 JSON and both parts are Base64Url without padding. Encode and
 * Decode only handle framing: Decode neither checks the version against CurrentVersion nor
 * verifies the signature, so callers such as LicenseVerifier must do both before using the
 * payload.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaNor.Licensing.Cryptography;

/// <summary>
/// Formát tokenu: "v1." + Base64Url(payload) + "." + Base64Url(signature).
/// payload = JSON serialized LicenseToken, signature = RSA-PSS over payload.
/// Prefix nese číslo verze formátu.
/// </summary>
public static class TokenCodec
{
    /// <summary>
    /// Both payload methods share these options so that written and parsed JSON agree, and null
    /// properties are left out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public const int CurrentVersion = 1;

    public static byte[] SerializePayload(Models.LicenseToken token)
        => JsonSerializer.SerializeToUtf8Bytes(token, JsonOptions);

    /// <summary>
    /// A payload holding JSON null deserializes to null and is reported as a FormatException.
    /// </summary>
    public static Models.LicenseToken DeserializePayload(byte[] payload)
        => JsonSerializer.Deserialize<Models.LicenseToken>(payload, JsonOptions)
           ?? throw new FormatException("Empty token payload.");

    public static string Encode(int version, byte[] payload, byte[] signature)
        => $"v{version}.{Base64UrlEncode(payload)}.{Base64UrlEncode(signature)}";

    public static (int version, byte[] payload, byte[] signature) Decode(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new FormatException("Token je prázdný.");

        var parts = token.Trim().Split('.');
        if (parts.Length != 3)
            throw new FormatException("Token musí mít 3 části oddělené tečkou.");

        // The prefix must be 'v' followed by an integer, so "v1" gives 1 while "v" alone or "x1"
        // is rejected.
        if (parts[0].Length < 2 || parts[0][0] != 'v' || !int.TryParse(parts[0].AsSpan(1), out int version))
            throw new FormatException("Neplatný prefix verze tokenu.");

        var payload = Base64UrlDecode(parts[1]);
        var signature = Base64UrlDecode(parts[2]);
        return (version, payload, signature);
    }

    public static string Base64UrlEncode(byte[] data)
    {
        var s = Convert.ToBase64String(data);
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (c == '=') break;
            sb.Append(c switch { '+' => '-', '/' => '_', _ => c });
        }
        return sb.ToString();
    }

    public static byte[] Base64UrlDecode(string s)
    {
        // Restores the '=' padding that Base64UrlEncode dropped: length 6 gives (4 - 2) % 4 = 2
        // pads, and length 8 gives 0.
        int padding = (4 - s.Length % 4) % 4;
        var sb = new StringBuilder(s.Length + padding);
        foreach (var c in s) sb.Append(c switch { '-' => '+', '_' => '/', _ => c });
        sb.Append('=', padding);
        return Convert.FromBase64String(sb.ToString());
    }
}
