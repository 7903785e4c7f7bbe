using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Sylevik.Core
{
    /// <summary>
    /// The release signing keys a root vouched for, with the certificate's epoch. The signed
    /// document is <c>{"type":"sylevik.keys","epoch":3,"keys":[{"id","n","e"}]}</c>, where n and e
    /// are the RSA modulus and exponent in base64.
    /// </summary>
    public sealed class KeyCertificate
    {
        private readonly Dictionary<string, RSAParameters> _keys;

        internal KeyCertificate(int epoch, Dictionary<string, RSAParameters> keys)
        {
            Epoch = epoch;
            _keys = keys;
        }

        /// <summary>Grows with every new set of keys; an older certificate is a rollback.</summary>
        public int Epoch { get; private set; }

        internal bool TryGetKey(string id, out RSAParameters key)
        {
            return _keys.TryGetValue(id ?? string.Empty, out key);
        }

        /// <summary>The keys of a certificate document; entries without id, modulus or exponent are skipped.</summary>
        internal static Dictionary<string, RSAParameters> ReadKeys(Dictionary<string, object> root)
        {
            Dictionary<string, RSAParameters> keys = new Dictionary<string, RSAParameters>(StringComparer.Ordinal);
            object raw;
            List<object> items = root != null && root.TryGetValue("keys", out raw) ? raw as List<object> : null;
            if (items == null) return keys;
            foreach (object item in items)
            {
                Dictionary<string, object> key = item as Dictionary<string, object>;
                string id = Json.GetString(key, "id");
                byte[] n = Base64(Json.GetString(key, "n"));
                byte[] e = Base64(Json.GetString(key, "e"));
                if (string.IsNullOrEmpty(id) || n == null || e == null) continue;
                keys[id] = new RSAParameters { Modulus = n, Exponent = e };
            }
            return keys;
        }

        private static byte[] Base64(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            try { return Convert.FromBase64String(value); }
            catch (FormatException) { return null; }
        }
    }
}
