using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZaltaNor.Licensing;

/// <summary>
/// How a label was produced (LICENSING-FLOW.md §2.1, §9.7): during a trial (even one that
/// has since expired) or holding a valid deluxe licence. The value got <b>stored in the
/// label at save time</b> — never re-derived from the licence state afterwards, so that
/// removing the licence can neither remove satisfied save-time conditions nor re-stamp an
/// existing label. Labels saved in none of the way count as none.
/// </summary>
public enum LabelOrigin
{
    /// <summary>No grounding: plain/premium unlicensed save, or an unstamped legacy file.</summary>
    None = 0,

    /// <summary>Saved during a trial.</summary>
    Trial = 1,

    /// <summary>Saved in the Designer with a valid deluxe licence — permanently owned (§9.7).</summary>
    Paid = 2,
}

/// <summary>
/// The label's permanent origin stamp (LICENSING-FLOW.md §2.1): a small JSON object with
/// the create-time origin, the UTC create timestamp and a SHA-256 content binding, plus an
/// HMA-C tag over exactly those fields under a key compiled into the public assembly — so
/// a stamp cannot be forged by hand-writing one (a pasted or re-built stamp with origin
/// <see cref="LabelOrigin.Paid"/> fails verification), but it is explicitly not secrecy
/// against someone with the build. The file hash is what binds the stamp to this label:
/// moving or renaming the file still verifies, replacing the content does not.
/// </summary>
public static class LabelStamp
{
    private static readonly byte[] Key =
        Encoding.UTF8.GetBytes("ZaltaNor::Label::Origin::v2::StampKey::2026-10");

    private const int Version = 2;

    /// <summary>Creates the stamp for content with the given SHA-256 binding.</summary>
    public static string Create(LabelOrigin origin, byte[] contentHash,
                                DateTime? savedAtUtc = null)
    {
        if (origin == LabelOrigin.None)
        {
            throw new ArgumentException("A label without origin gets no stamp.", nameof(origin));
        }

        ArgumentNullException.ThrowIfNull(contentHash);

        // Any origin other than Paid is written as "trial", since None was rejected above.
        var originName = origin == LabelOrigin.Paid ? "paid" : "trial";
        // Example: a local 2026-03-01 10:30:45 at UTC+1 becomes "2026-03-01T09:30:45Z". Seconds
        // precision keeps the text stable, and Verify hashes this exact text.
        var savedAt = (savedAtUtc ?? DateTime.UtcNow).ToUniversalTime()
            .ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var hash = Convert.ToBase64String(contentHash);

        var stamp = new JsonObject
        {
            ["v"] = Version,
            ["origin"] = originName,
            ["savedAt"] = savedAt,
            ["hash"] = hash,
            ["mac"] = Mac(originName, savedAt, hash),
        };
        return stamp.ToJsonString();
    }

    /// <summary>
    /// Verifies a stamp against the label's content hash and returns its grounding —
    /// <see cref="LabelOrigin.None"/> (not grounded: treat as unpaid and watermark per
    /// expiry) for a malformed document, another version, a foreign MAC (forged or built
    /// by another tool), a content mismatch (content replaced, stamp copied over) or an
    /// unknown origin value.
    /// </summary>
    public static LabelOrigin Verify(string? stamp, byte[] contentHash)
    {
        // An empty content hash is rejected up front, so a stamp whose hash field is empty can
        // never match.
        if (string.IsNullOrWhiteSpace(stamp) || contentHash is not { Length: > 0 })
        {
            return LabelOrigin.None;
        }

        try
        {
            if (JsonNode.Parse(stamp) is not JsonObject obj)
            {
                return LabelOrigin.None;
            }

            // A missing or non-integer "v" becomes 0 and fails this check, so only version 2
            // stamps are read.
            if (((int?)obj["v"]).GetValueOrDefault() != Version)
            {
                return LabelOrigin.None;
            }

            var originName = obj["origin"]?.GetValue<string>();
            var savedAt = obj["savedAt"]?.GetValue<string>();
            var hash = obj["hash"]?.GetValue<string>();
            var mac = obj["mac"]?.GetValue<string>();
            if (originName is null || savedAt is null || hash is null || mac is null)
            {
                return LabelOrigin.None;
            }

            // Constant-time comparison of the MAC — the stamp is not a secret at all
            // (§2.1), the MAC only proves the origin was granted by ZaltaNor's
            // sanctioned creation flow rather than hand-written.
            var expected = Mac(originName, savedAt, hash);
            // Both MACs are base64 text, so their ASCII bytes are compared; the MAC is checked
            // before the hash field is decoded.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(mac)))
            {
                return LabelOrigin.None;
            }

            // The stored hash must equal the caller's content hash byte for byte; a stamp copied
            // onto different content fails here.
            if (!CryptographicOperations.FixedTimeEquals(
                    Convert.FromBase64String(hash), contentHash))
            {
                return LabelOrigin.None;
            }

            // Origin text outside "paid" and "trial" yields None even when the MAC matches.
            return originName switch
            {
                "paid" => LabelOrigin.Paid,
                "trial" => LabelOrigin.Trial,
                _ => LabelOrigin.None,
            };
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
            or FormatException or InvalidOperationException)
        {
            return LabelOrigin.None;
        }
    }

    /// <summary>
    /// Resolves a file's grounding (§9.7): the stamp decides when present, otherwise the
    /// legacy flag bit decides as "paid" (pre-stamp files keep their owner status forever);
    /// none of both is no grounding. The label JSON passed in is the canonical content
    /// reading of the saved file.
    /// </summary>
    public static LabelOrigin Resolve(byte[] contentHash, string? stamp,
                                      string? legacyTag, byte[] labelJson)
    {
        // Any non-blank stamp decides alone: a stamp that fails verification gives None and never
        // falls back to the legacy tag.
        if (!string.IsNullOrWhiteSpace(stamp))
        {
            return Verify(stamp, contentHash);
        }

        // With no stamp, a verified legacy tag always counts as Paid, never Trial; empty label
        // JSON gives None.
        return labelJson.Length > 0 && LabelIntegritySigner.Verify(labelJson, legacyTag)
            ? LabelOrigin.Paid
            : LabelOrigin.None;
    }

    /// <summary>HMAC over version|origin|savedAt|hash — the canonical MAC string (§2.1).</summary>
    private static string Mac(string origin, string savedAt, string hash)
    {
        using var hmac = new HMACSHA256(Key);
        // Example: "v2|paid|2026-03-01T09:30:45Z|<base64 hash>". The field order and the "|"
        // separators must stay as they are, or every existing stamp fails.
        var message = $"v{Version}|{origin}|{savedAt}|{hash}";
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(message)));
    }
}
