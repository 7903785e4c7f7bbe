using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Sylevik.Core
{
    /// <summary>
    /// Everything the CLIENT knows about its own environment when it judges a release document.
    /// </summary>
    public sealed class ReleaseContext
    {
        /// <summary>
        /// This overload treats the clock as trusted.
        /// </summary>
        public ReleaseContext(string build, string arch, string channel, string currentVersion, DateTime utcNow)
            : this(build, arch, channel, currentVersion, utcNow, true)
        {
        }

        public ReleaseContext(string build, string arch, string channel, string currentVersion, DateTime utcNow, bool clockTrusted)
        {
            Build = build;
            Arch = arch;
            Channel = channel;
            CurrentVersion = currentVersion;
            UtcNow = utcNow;
            ClockTrusted = clockTrusted;
        }

        /// <summary>The build this device is put in.</summary>
        public string Build { get; private set; }
        /// <summary>The architecture this device runs.</summary>
        public string Arch { get; private set; }

        /// <summary>The channel this device is published to.</summary>
        public string Channel { get; private set; }

        /// <summary>The version this device is running.</summary>
        public string CurrentVersion { get; private set; }

        public DateTime UtcNow { get; private set; }

        /// <summary>Whether `UtcNow` came from a clock this machine trusts. Defaults to trusted.</summary>
        public bool ClockTrusted { get; private set; }
    }

    /// <summary>
    /// The result of a signed release check: the verified release document together with the key certificate that
    /// vouched for it.
    /// </summary>
    public sealed class SignedReleaseCheck
    {
        public SignedReleaseCheck(ReleaseDocument document, KeyCertificate keys)
        {
            Document = document;
            Keys = keys;
        }

        /// <summary>The release, with `Expired` already set. Expiry does not make the document untrusted, so the two are
        /// reported together rather than one being swallowed into the other.</summary>
        public ReleaseDocument Document { get; private set; }

        /// <summary>The certificate the release was verified against.</summary>
        public KeyCertificate Keys { get; private set; }
    }

    /// <summary>
    /// Checks the two signed documents of the update channel. Both come in the same envelope:
    /// <c>{"payload":"&lt;base64 of the JSON document&gt;","key":"&lt;key id&gt;","sig":"&lt;base64&gt;"}</c>,
    /// where sig is RSA with SHA-256 and PKCS#1 v1.5 padding over the payload bytes. The key
    /// certificate is signed by a root of the <see cref="ReleaseTrust"/>, the release by a key the
    /// certificate names. Neither may fall below the floors the <see cref="UpdateState"/> keeps.
    /// </summary>
    public static class ReleaseVerifier
    {
        public static KeyCertificate VerifyKeyCertificate(string blob, ReleaseTrust trust, UpdateState state, out string error)
        {
            if (trust == null || !trust.IsConfigured) { error = "корневые ключи не вшиты"; return null; }
            byte[] payload, signature;
            string keyId;
            if (!Open(blob, out payload, out keyId, out signature, out error)) { error = "сертификат ключей: " + error; return null; }
            RSAParameters root;
            if (!trust.TryGetRoot(keyId, out root)) { error = "сертификат ключей подписан неизвестным корнем " + keyId; return null; }
            if (!SignatureMatches(root, payload, signature)) { error = "подпись сертификата ключей не сошлась"; return null; }

            Dictionary<string, object> doc;
            if (!ReleaseJson.TryReadObject(payload, out doc, out error)) { error = "сертификат ключей: " + error; return null; }
            if (!string.Equals(Json.GetString(doc, "type"), "sylevik.keys", StringComparison.Ordinal))
            {
                error = "документ не является сертификатом ключей";
                return null;
            }
            int epoch = (int)ReleaseJson.GetDouble(doc, "epoch", -1);
            if (epoch < 0) { error = "в сертификате ключей нет эпохи"; return null; }
            // An older certificate may name keys that have since been withdrawn.
            if (epoch < state.KeyEpoch) { error = "сертификат ключей старее принятого (эпоха " + epoch + " < " + state.KeyEpoch + ")"; return null; }
            Dictionary<string, RSAParameters> keys = KeyCertificate.ReadKeys(doc);
            if (keys.Count == 0) { error = "в сертификате нет ключей"; return null; }
            state.RaiseKeyEpoch(epoch);
            error = null;
            return new KeyCertificate(epoch, keys);
        }

        public static ReleaseDocument VerifyRelease(string blob, KeyCertificate keys, ReleaseContext context, UpdateState state, out string error)
        {
            byte[] payload, signature;
            string keyId;
            if (!Open(blob, out payload, out keyId, out signature, out error)) { error = "документ релиза: " + error; return null; }
            RSAParameters key;
            if (keys == null || !keys.TryGetKey(keyId, out key)) { error = "релиз подписан неизвестным ключом " + keyId; return null; }
            if (!SignatureMatches(key, payload, signature)) { error = "подпись релиза не сошлась"; return null; }

            ReleaseDocument release;
            if (!ReleaseDocument.TryParse(payload, out release, out error)) return null;
            // A document for another build, architecture or channel is not this device's release.
            if (!Fits(release.Build, context.Build) || !Fits(release.Arch, context.Arch) || !Fits(release.Channel, context.Channel))
            {
                error = "релиз выпущен для " + release.Build + "/" + release.Arch + "/" + release.Channel;
                return null;
            }
            if (release.Seq < state.MinSeq) { error = "релиз старее принятого (seq " + release.Seq + " < " + state.MinSeq + ")"; return null; }
            // Only a clock this machine trusts can say the release has lapsed.
            release.Expired = context.ClockTrusted && release.NotAfter != DateTime.MinValue && context.UtcNow > release.NotAfter;
            error = null;
            return release;
        }

        /// <summary>An empty field of the document applies to every device.</summary>
        private static bool Fits(string published, string mine)
        {
            return published.Length == 0 || string.Equals(published, mine ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Open(string blob, out byte[] payload, out string keyId, out byte[] signature, out string error)
        {
            payload = null;
            keyId = null;
            signature = null;
            Dictionary<string, object> envelope;
            try { envelope = Json.ParseObject(blob ?? string.Empty); }
            catch (FormatException) { error = "конверт не разобрался"; return false; }
            keyId = Json.GetString(envelope, "key");
            string body = Json.GetString(envelope, "payload");
            string sig = Json.GetString(envelope, "sig");
            if (string.IsNullOrEmpty(keyId) || string.IsNullOrEmpty(body) || string.IsNullOrEmpty(sig))
            {
                error = "в конверте нет payload, key или sig";
                return false;
            }
            try
            {
                payload = Convert.FromBase64String(body);
                signature = Convert.FromBase64String(sig);
            }
            catch (FormatException) { error = "payload или sig не в base64"; return false; }
            error = null;
            return true;
        }

        private static bool SignatureMatches(RSAParameters key, byte[] payload, byte[] signature)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                try
                {
                    rsa.ImportParameters(key);
                    return rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
                catch (CryptographicException)
                {
                    return false;
                }
            }
        }
    }
}
