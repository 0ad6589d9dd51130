/*
 * Turns a password into a salted PBKDF2-SHA256 hash and checks later passwords against it: Create
 * draws a fresh 16-byte salt, and Verify derives again with the stored salt and iteration count
 * and compares in constant time.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZaltaNor.PrintStation.Models;

/// <summary>The settings password, kept only as a salted PBKDF2 hash.</summary>
public sealed class SettingsLock
{
    private const int DefaultIterations = 100_000;

    public byte[] Salt { get; init; } = [];
    public byte[] Hash { get; init; } = [];
    public int Iterations { get; init; }

    public static SettingsLock Create(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return new SettingsLock { Salt = salt, Hash = Derive(password, salt, DefaultIterations), Iterations = DefaultIterations };
    }

    /// <summary>
    /// Zero iterations, as in a default-constructed lock, fails every password before any
    /// derivation runs.
    /// </summary>
    public bool Verify(string password) =>
        Iterations > 0 && CryptographicOperations.FixedTimeEquals(Derive(password, Salt, Iterations), Hash);

    private static byte[] Derive(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);
}
