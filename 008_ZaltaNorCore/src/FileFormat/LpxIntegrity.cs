namespace ZaltaNor.Core.FileFormat;

/// <summary>
/// The integrity data read from an .lpx archive: the computed content hash, the stamp
/// from <c>integrity.json</c>, the legacy tag from <c>integrity.hmac</c>, and the raw
/// <see cref="LabelJson"/> bytes of <c>label.json</c>.
/// </summary>
public sealed record LpxIntegrity(byte[] ContentHash, string? Stamp, string? LegacyTag, byte[] LabelJson)
{
    /// <summary>
    /// Shared empty value with no stamp, tag or label; its ContentHash is empty, not the hash of an
    /// empty archive.
    /// </summary>
    public static LpxIntegrity None { get; } = new(Array.Empty<byte>(), null, null, Array.Empty<byte>());
}
