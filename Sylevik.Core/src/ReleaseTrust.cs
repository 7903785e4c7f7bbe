using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Sylevik.Core
{
    /// <summary>
    /// The root keys a key certificate must be signed with (RSA, SHA-256, PKCS#1 v1.5), by key id.
    /// <see cref="Production"/> holds none in this build: its roots are not provisioned, so the
    /// signed update channel stays off and the plain manifest is used.
    /// </summary>
    public sealed class ReleaseTrust
    {
        private readonly Dictionary<string, RSAParameters> _roots = new Dictionary<string, RSAParameters>(StringComparer.Ordinal);

        public ReleaseTrust(IDictionary<string, RSAParameters> roots)
        {
            if (roots == null) return;
            foreach (KeyValuePair<string, RSAParameters> root in roots)
            {
                if (!string.IsNullOrEmpty(root.Key) && root.Value.Modulus != null && root.Value.Exponent != null)
                    _roots[root.Key] = root.Value;
            }
        }

        /// <summary>The trust the program checks releases against; no roots are provisioned in this build.</summary>
        public static ReleaseTrust Production { get; set; } = new ReleaseTrust(null);

        public bool IsConfigured { get { return _roots.Count > 0; } }

        internal bool TryGetRoot(string id, out RSAParameters key)
        {
            return _roots.TryGetValue(id ?? string.Empty, out key);
        }
    }
}
