using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>Version arithmetic and the installer's hash check of the update path.</summary>
    public static class UpdateChecker
    {
        /// <summary>
        /// Orders two versions "major.minor.patch[-pre]" as semver does: missing parts count as 0,
        /// a pre-release sorts before its release, and a leading "v" is ignored. Throws
        /// <see cref="FormatException"/> for text that is no version.
        /// </summary>
        public static int CompareSemver(string a, string b)
        {
            string preA, preB;
            int[] x = Parse(a, out preA);
            int[] y = Parse(b, out preB);
            for (int i = 0; i < 3; i++)
            {
                if (x[i] != y[i]) return x[i] < y[i] ? -1 : 1;
            }
            if (preA == null || preB == null) return preA == preB ? 0 : preA == null ? 1 : -1;
            return Math.Sign(string.CompareOrdinal(preA, preB));
        }

        private static int[] Parse(string version, out string pre)
        {
            string v = NormalizeVersion(version);
            if (v.Length == 0) throw new FormatException("версия не указана");
            pre = null;
            int dash = v.IndexOf('-');
            if (dash >= 0)
            {
                pre = v.Substring(dash + 1);
                v = v.Substring(0, dash);
            }
            string[] parts = v.Split('.');
            if (parts.Length > 3) throw new FormatException("версия из больше чем трёх чисел: " + version);
            int[] numbers = new int[3];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                    throw new FormatException("не версия: " + version);
            }
            return numbers;
        }

        /// <summary>The version as it goes into a file name: trimmed, without a leading "v", and
        /// only letters, digits, '.' and '-'.</summary>
        public static string NormalizeVersion(string version)
        {
            string v = (version ?? string.Empty).Trim();
            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase)) v = v.Substring(1);
            StringBuilder sb = new StringBuilder(v.Length);
            foreach (char c in v)
            {
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '.' || c == '-') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>True when the file's SHA-256 equals the hex digest (either case). An empty digest matches nothing.</summary>
        public static bool VerifyFileSha256(string path, string sha256)
        {
            if (string.IsNullOrWhiteSpace(sha256)) return false;
            byte[] hash;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(stream);
            }
            StringBuilder hex = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return string.Equals(hex.ToString(), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
