/*
 * Supports the update checks: it builds the UTF-8 text that release signatures cover, verifies an
 * ECDSA signature over it, and hashes package files for comparison.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Strings;

namespace Launcher;

internal static class SignatureVerifier
{
    public const string AppName = "EvroNix";
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE03oMhuIecwgaKgF00HBURkqhDBiI\r\nNPDSvZDmjO+B+PitRzcPcdr1B5VO3hkPuOqL3YbZRRi0sy++ifLvdkI1ZA==\r\n-----END PUBLIC KEY-----";

    public static byte[] BuildSignedPayload(string version, string sha256)
    {
        // The hash is uppercased so the payload does not depend on the case used in release
        // metadata, and it matches ComputeSha256's uppercase hex.
        return Encoding.UTF8.GetBytes(StringTable.GetString73() + StringTable.GetString11() + version + StringTable.GetString11() + sha256.ToUpperInvariant());
    }

    public static bool VerifySignature(string version, string sha256, string signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(StringTable.GetString74());
            byte[] signatureBytes = Convert.FromBase64String(signature.Trim());

            // Signatures use fixed-width r||s concatenation, not DER. Bad Base64, an unreadable
            // key or a mismatch all return false.
            return ecdsa.VerifyData(BuildSignedPayload(version, sha256), signatureBytes, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch
        {
            return false;
        }
    }

    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
