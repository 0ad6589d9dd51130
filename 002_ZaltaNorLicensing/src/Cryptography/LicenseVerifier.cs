using System;
using System.Numerics;
using System.Security.Cryptography;
using ZaltaNor.Licensing.Models;

namespace ZaltaNor.Licensing.Cryptography;

public static class LicenseVerifier
{
    /// <summary>
    /// Funkce bez side-effectů — jen parsuje token
    /// a ověří RSA-PSS podpis.
    /// 
    /// tokenText — celý token (v1.BASE64URL.BASE64URL).
    /// publicKeyPem — PEM formát s "-----BEGIN PUBLIC KEY-----" header.
    /// </summary>
    public static LicenseToken VerifyAndDecode(string tokenText, string publicKeyPem)
    {
        var (version, payload, signature) = TokenCodec.Decode(tokenText);

        if (version != TokenCodec.CurrentVersion)
            throw new LicenseException(LicenseState.Tampered, $"Nepodporovaná verze tokenu: v{version}.");

        // Ověř podpis
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem.AsSpan());

        // Ověř RSA-PSS podpis — zkus standardní cestu a s libovolnou délkou saltu (fallback)
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)
            && !VerifyPssAnySaltLength(rsa, payload, signature))
            throw new LicenseException(LicenseState.InvalidSignature, "Podpis tokenu není platný.");

        // Payload je ověřený → bezpečné deserializovat
        try
        {
            return TokenCodec.DeserializePayload(payload);
        }
        catch (Exception ex)
        {
            throw new LicenseException(LicenseState.Tampered, "Token nelze přečíst.", ex);
        }
    }

    /// <summary>
    /// Manuální RSA-PSS verifikace s libovolnou délkou saltu —
    /// alternativní cesta přes surové modpow + PSS-specific checks.
    /// </summary>
    private static bool VerifyPssAnySaltLength(RSA rsa, byte[] message, byte[] signature)
    {
        try
        {
            var rsaParams = rsa.ExportParameters(false);
            var nBytes = rsaParams.Modulus ?? throw new InvalidOperationException("modulus missing");
            var eBytes = rsaParams.Exponent ?? throw new InvalidOperationException("exponent missing");
            if (signature.Length != nBytes.Length) return false;

            // Surový RSA public operation
            var n = new BigInteger(nBytes, isUnsigned: true, isBigEndian: true);
            var e = new BigInteger(eBytes, isUnsigned: true, isBigEndian: true);
            var sig = new BigInteger(signature, isUnsigned: true, isBigEndian: true);
            var em = BigInteger.ModPow(sig, e, n);

            var emBytes = em.ToByteArray(isUnsigned: true, isBigEndian: true);
            int emLen = nBytes.Length;
            var emPadded = new byte[emLen];
            Array.Copy(emBytes, 0, emPadded, emLen - emBytes.Length, emBytes.Length);

            // Pro emLen=256, hashLen=32: dbLen = 256 - 32 - 1 = 223
            int dbLen = emLen - 32 - 1; // dbOctets
            if (dbLen <= 0) return false;

            // EM po RSA verifikaci:
            // maskedDB      = EM[0 .. dbLen)
            // H (mHash)     = EM[dbLen .. dbLen + 32)
            // trailer       = 0xbc (RSA-PSS verify only accepts 0xbc)
            if (emPadded[emPadded.Length - 1] != 0xbc) return false;

            // Check prvního bytu — nejvyšší bit EM[0] musí být 0 pro verifikaci
            if ((emPadded[0] & 0x80) != 0) return false;

            var maskedDb = new byte[dbLen];
            Array.Copy(emPadded, 0, maskedDb, 0, dbLen);
            var h = new byte[32];
            Array.Copy(emPadded, dbLen, h, 0, 32);

            // MGF1(H): db = maskedDB ⊕ MGF1(H)[0..dbLen)
            var mgf = Mgf1Sha256(h, dbLen);
            var db = new byte[dbLen];
            for (int i = 0; i < dbLen; i++)
                db[i] = (byte)(maskedDb[i] ^ mgf[i]);

            // nejvyšší bit db[0] se vynuluje
            db[0] = (byte)(db[0] & 0x7f);

            // db = PS (nuly) || 0x01 || salt
            int psEnd = Array.IndexOf(db, (byte)0x01);
            if (psEnd < 0) return false;
            for (int i = 0; i < psEnd; i++)
                if (db[i] != 0) return false;

            int saltLen = dbLen - psEnd - 1;
            if (saltLen < 0) return false;
            var salt = new byte[saltLen];
            Array.Copy(db, psEnd + 1, salt, 0, saltLen);

            // Výpočet H' = SHA256(8 zeros || mHash || salt)
            var mHash = SHA256.HashData(message);
            var m = new byte[8 + mHash.Length + salt.Length];
            Array.Copy(mHash, 0, m, 8, mHash.Length);
            Array.Copy(salt, 0, m, 8 + mHash.Length, salt.Length);

            return SHA256.HashData(m).AsSpan().SequenceEqual(h);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>MGF1 s SHA256 pro PSS verifikaci</summary>
    private static byte[] Mgf1Sha256(byte[] seed, int maskLen)
    {
        var result = new byte[maskLen];
        int generated = 0;
        uint counter = 0;

        var seedWithCounter = new byte[seed.Length + 4];
        Array.Copy(seed, 0, seedWithCounter, 0, seed.Length);

        while (generated < maskLen)
        {
            seedWithCounter[^4] = (byte)(counter >> 24);
            seedWithCounter[^3] = (byte)(counter >> 16);
            seedWithCounter[^2] = (byte)(counter >> 8);
            seedWithCounter[^1] = (byte)counter;

            var hash = SHA256.HashData(seedWithCounter);
            int toCopy = Math.Min(hash.Length, maskLen - generated);
            Array.Copy(hash, 0, result, generated, toCopy);
            generated += toCopy;
            counter++;
        }
        return result;
    }
}
