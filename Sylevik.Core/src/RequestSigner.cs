using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

using System.Security.Cryptography;

namespace Sylevik.Core
{
    /// <summary>
    /// Shared request HMAC: computes X-Ion-Ts and X-Ion-Sig as
    /// <c>HMAC_SHA256(secret, deviceId + "." + ts)</c>.
    /// </summary>
    public sealed class RequestSigner
    {
        private readonly byte[] _key;
        private readonly Func<DateTime> _nowUtc;

        public static string Secret() { return /*CORE_SECRET*/"" + /*CORE_SECRET*/""; }

        public RequestSigner(string secret = null, Func<DateTime> nowUtc = null)
        {
            string resolved = secret ?? Secret();
            // An empty secret disables signing exactly as a null one does.
            _key = string.IsNullOrEmpty(resolved) ? null : Encoding.UTF8.GetBytes(resolved);
            _nowUtc = nowUtc ?? (() => DateTime.UtcNow);
        }

        public bool Enabled { get { return _key != null; } }

        /// <summary>Headers for a device-scoped request, or an empty map when
        /// disabled (no secret). The timestamp is taken at signing
        /// time, so the service window is computed against the device clock.</summary>
        public Dictionary<string, string> HeadersFor(string deviceId)
        {
            var headers = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!Enabled) return headers;
            // Whole seconds since the Unix epoch, with the fraction truncated. A local-kind clock
            // value is converted first.
            long now = (long)(_nowUtc().ToUniversalTime() - UnixEpoch).TotalSeconds;
            string ts = now.ToString(CultureInfo.InvariantCulture);
            headers["X-Ion-Ts"] = ts;
            // The signed message is the device id, a dot, then the timestamp. For example, device
            // "abc" at ts 1000 signs "abc.1000".
            headers["X-Ion-Sig"] = HexDigest(_key, Encoding.UTF8.GetBytes(deviceId + "." + ts));
            return headers;
        }

        /// <summary>Lowercase hex HMAC-SHA-256.</summary>
        public static string HexDigest(byte[] key, byte[] message)
        {
            // A new HMAC is created and disposed on every call. Nothing keyed is kept between
            // calls.
            using (var hmac = new HMACSHA256(key))
            {
                byte[] digest = hmac.ComputeHash(message);
                var sb = new StringBuilder(digest.Length * 2);
                // Two lowercase hex digits per byte, so the 32-byte digest becomes 64 characters.
                foreach (byte b in digest) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
