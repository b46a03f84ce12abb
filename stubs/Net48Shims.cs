// Shims for members that newer .NET has and net48 lacks, so the calling lines stay as written.
using System.Security.Cryptography;

namespace System.Windows.Forms
{
    public enum HighDpiMode { PerMonitorV2 }

    internal static class HighDpiShim
    {
        // net48 has no per-monitor DPI API; the mode is left to the application manifest.
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}

namespace System.Security.Cryptography
{
    public enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation }

    internal static class ECDsaShim
    {
        // DER prefix of a SubjectPublicKeyInfo for a P-256 key in uncompressed form (0x04 || X || Y).
        private static readonly byte[] P256Prefix = Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE");

        /// <summary>Reads the P-256 public key of a PEM SubjectPublicKeyInfo.</summary>
        public static void ImportFromPem(this ECDsa ecdsa, string pem)
        {
            string body = string.Concat(pem.Split('\n').Where(line => !line.StartsWith("-----")));
            byte[] der = Convert.FromBase64String(body.Trim());
            if (der.Length != P256Prefix.Length + 64 || !der.Take(P256Prefix.Length).SequenceEqual(P256Prefix))
                throw new CryptographicException();
            ecdsa.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = der.Skip(P256Prefix.Length).Take(32).ToArray(), Y = der.Skip(P256Prefix.Length + 32).ToArray() },
            });
        }

        // net48's VerifyData already takes IEEE P1363 (r || s) signatures, the only format named here.
        public static bool VerifyData(this ECDsa ecdsa, byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format) =>
            ecdsa.VerifyData(data, signature, hash);
    }
}
