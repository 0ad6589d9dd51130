using System;
using System.Security.Cryptography;
using System.Text;

namespace ZaltaNor.Licensing;

/// <summary>
/// The legacy single-bit label integrity signer (LICENSING-FLOW.md §7) — kept for one
/// reason only: labels saved before origin stamps existed carry this flag tag alone, and we
/// must keep answering "paid" for those so nobody loses their labels on upgrade (the flag's
/// KEY is not secret — see <see cref="LabelStamp"/> for the forgery-resistant replacement).
/// New saves write the origin stamp (§2.1, binary v3), which supersedes this bit.
/// </summary>
public static class LabelIntegritySigner
{
    // The integrity KEY. This is NOT a secret: it is compiled into the
    // public assembly and therefore visible to anyone who inspects it. It exists only so
    // that an ordinary label file edited by hand is detected.
    private static readonly byte[] SharedKey =
        Encoding.UTF8.GetBytes("ZaltaNor::License::Integrity::v1::SharedKey::2026");

    /// <summary>Computes the base64 HMAC-SHA256 tag for the given canonical JSON bytes.</summary>
    public static string Compute(byte[] canonicalJson)
    {
        // The null guard sits before the HMAC so a null input fails here with the parameter name
        // rather than inside ComputeHash.
        ArgumentNullException.ThrowIfNull(canonicalJson);
        using var hmac = new HMACSHA256(SharedKey);
        byte[] hash = hmac.ComputeHash(canonicalJson);
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Verifies a tag against the canonical JSON bytes using a constant-time comparison.
    /// Returns <c>false</c> for a null/empty tag or malformed base64.
    /// </summary>
    public static bool Verify(byte[] canonicalJson, string? tag)
    {
        // A null or empty tag means an unsigned label; it reads as not verified instead of being
        // hashed.
        if (string.IsNullOrEmpty(tag))
        {
            return false;
        }

        byte[] given;
        try
        {
            // Malformed base64 is caught here so a damaged tag reads as false and never throws to
            // the caller.
            given = Convert.FromBase64String(tag);
        }
        catch (FormatException)
        {
            return false;
        }

        using var hmac = new HMACSHA256(SharedKey);
        byte[] expected = hmac.ComputeHash(canonicalJson);
        // A tag of the wrong length simply fails the fixed-time comparison; no separate length
        // check is needed.
        return CryptographicOperations.FixedTimeEquals(expected, given);
    }
}
