using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Ralrimex.Setup.Logic
{
    // The checks that a setup release passes before SelfUpdate hands off to it.
    public static class ReleaseCheck
    {
        /// <summary>Dotted numeric versions; an empty or malformed candidate is never newer.</summary>
        public static bool IsNewer(string candidate, string own)
        {
            var c = Parts(candidate);
            if (c == null) return false;
            var o = Parts(own) ?? new int[0];
            for (var i = 0; i < Math.Max(c.Length, o.Length); i++)
            {
                int a = i < c.Length ? c[i] : 0, b = i < o.Length ? o[i] : 0;
                if (a != b) return a > b;
            }
            return false;
        }

        private static int[] Parts(string version)
        {
            var parts = (version ?? "").Trim().Split('.');
            return parts.All(p => p.Length > 0 && p.All(char.IsDigit) && p.Length < 10) ? parts.Select(int.Parse).ToArray() : null;
        }

        public static string Sha256Hex(Stream stream)
        {
            using var sha = SHA256.Create();
            return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// RSA with SHA-256 (PKCS#1 v1.5) over "component\nversion\nsha256". The public key is the
        /// base64 of its CSP public-key blob; the signature is base64.
        /// </summary>
        public static bool VerifySignature(string publicKey, string component, string version, string sha256, string signature)
        {
            try
            {
                using var rsa = new RSACryptoServiceProvider();
                rsa.ImportCspBlob(Convert.FromBase64String(publicKey));
                var data = Encoding.UTF8.GetBytes(component + "\n" + version + "\n" + sha256);
                return rsa.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
        }
    }
}
