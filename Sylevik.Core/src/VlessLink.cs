using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// One parsed share link of the subscription: <c>vless://</c>, and through
    /// <see cref="ProxyLinks"/> also <c>vmess://</c>, <c>trojan://</c> and <c>ss://</c>. The fields
    /// follow the share-link query keys (<c>type</c>, <c>security</c>, <c>sni</c>, <c>fp</c>,
    /// <c>pbk</c>, <c>sid</c>, <c>spx</c>, <c>flow</c>, <c>alpn</c>, <c>path</c>, <c>host</c>,
    /// <c>serviceName</c>, <c>mode</c>, <c>headerType</c>, <c>seed</c>, <c>quicSecurity</c>,
    /// <c>key</c>); <see cref="XrayConfigBuilder"/> turns them into the core's outbound.
    /// Text fields are never null.
    /// </summary>
    public sealed class VlessLink
    {
        private static readonly IList<string> NoAlpn = new ReadOnlyCollection<string>(new string[0]);

        internal VlessLink()
        {
            Protocol = Uuid = Host = Sni = Fingerprint = PublicKey = ShortId = SpiderX = Flow = string.Empty;
            Path = RequestHost = ServiceName = Mode = Header = Seed = QuicSecurity = QuicKey = string.Empty;
            Password = Method = VmessSecurity = Remark = RawLink = string.Empty;
            NetworkType = "tcp";
            Security = "none";
            Alpn = NoAlpn;
        }

        /// <summary><c>vless</c>, <c>vmess</c>, <c>trojan</c> or <c>ss</c>.</summary>
        public string Protocol { get; internal set; }
        public bool IsVless { get { return string.Equals(Protocol, "vless", StringComparison.Ordinal); } }

        /// <summary>The user id of vless and vmess.</summary>
        public string Uuid { get; internal set; }
        /// <summary>The server address, without IPv6 brackets.</summary>
        public string Host { get; internal set; }
        public int Port { get; internal set; }

        /// <summary><c>tcp</c>, <c>ws</c>, <c>grpc</c>, <c>http</c> (h2), <c>kcp</c>, <c>quic</c>, or what the link names.</summary>
        public string NetworkType { get; internal set; }
        /// <summary><c>none</c>, <c>tls</c>, <c>reality</c>, or what the link names.</summary>
        public string Security { get; internal set; }

        public string Sni { get; internal set; }
        public string Fingerprint { get; internal set; }
        public string PublicKey { get; internal set; }
        public string ShortId { get; internal set; }
        public string SpiderX { get; internal set; }
        /// <summary>The <c>flow</c> the link asks for; <see cref="XrayTransport.FlowFor"/> says whether it applies.</summary>
        public string Flow { get; internal set; }
        public IList<string> Alpn { get; internal set; }
        public bool AllowInsecure { get; internal set; }

        public string Path { get; internal set; }
        /// <summary>The <c>host</c> key: the HTTP Host header(s), comma-separated.</summary>
        public string RequestHost { get; internal set; }
        public string ServiceName { get; internal set; }
        public string Mode { get; internal set; }
        /// <summary>The <c>headerType</c> key.</summary>
        public string Header { get; internal set; }
        public string Seed { get; internal set; }
        public string QuicSecurity { get; internal set; }
        public string QuicKey { get; internal set; }

        /// <summary>The password of trojan and shadowsocks.</summary>
        public string Password { get; internal set; }
        /// <summary>The shadowsocks cipher.</summary>
        public string Method { get; internal set; }
        /// <summary>The vmess <c>scy</c> cipher.</summary>
        public string VmessSecurity { get; internal set; }

        /// <summary>The name after <c>#</c>, decoded.</summary>
        public string Remark { get; internal set; }
        /// <summary>The link as it came, kept for the subscription cache.</summary>
        public string RawLink { get; internal set; }

        /// <summary>What tells several nodes behind one address apart: the user id, or the password.</summary>
        public string NodeIdentity
        {
            get { return Uuid.Length > 0 ? Uuid : Password; }
        }

        /// <summary>Parses a <c>vless://</c> link. Other schemes and broken links give false.</summary>
        public static bool TryParse(string text, out VlessLink link)
        {
            link = null;
            string raw = (text ?? string.Empty).Trim();
            if (!raw.StartsWith("vless://", StringComparison.OrdinalIgnoreCase)) return false;
            VlessLink parsed;
            string user;
            Dictionary<string, string> query;
            if (!TryParseUserLink(raw, "vless", "none", out parsed, out user, out query)) return false;
            // A vless link may only ask for no encryption.
            string encryption = Get(query, "encryption");
            if (encryption.Length > 0 && !string.Equals(encryption, "none", StringComparison.OrdinalIgnoreCase)) return false;
            parsed.Uuid = user;
            link = parsed;
            return true;
        }

        /// <summary>
        /// Parses <c>scheme://user@host:port?query#remark</c>, the form of vless and trojan links:
        /// address, remark and the query keys; <paramref name="user"/> is the decoded user part,
        /// which must not be empty.
        /// </summary>
        internal static bool TryParseUserLink(string raw, string protocol, string defaultSecurity,
            out VlessLink link, out string user, out Dictionary<string, string> query)
        {
            link = null;
            string remark, authority, host;
            int port;
            SplitUrl(raw.Substring(raw.IndexOf("://", StringComparison.Ordinal) + 3), out authority, out query, out remark);
            if (!SplitAuthority(authority, out user, out host, out port)) return false;
            user = Unescape(user);
            if (user.Length == 0) return false;
            link = new VlessLink { Protocol = protocol, Host = host, Port = port, Remark = remark, RawLink = raw };
            link.ApplyQuery(query, defaultSecurity);
            return true;
        }

        /// <summary>Applies the standard query keys; <paramref name="defaultSecurity"/> stands when the link names none.</summary>
        internal void ApplyQuery(Dictionary<string, string> query, string defaultSecurity)
        {
            NetworkType = NormalizeNetwork(Get(query, "type"));
            string security = Get(query, "security").ToLowerInvariant();
            Security = security.Length == 0 ? defaultSecurity : security;
            Sni = Get(query, "sni");
            if (Sni.Length == 0) Sni = Get(query, "peer");
            Fingerprint = Get(query, "fp");
            PublicKey = Get(query, "pbk");
            ShortId = Get(query, "sid");
            SpiderX = Get(query, "spx");
            Flow = Get(query, "flow");
            Alpn = SplitList(Get(query, "alpn"));
            string insecure = Get(query, "allowInsecure");
            if (insecure.Length == 0) insecure = Get(query, "insecure");
            AllowInsecure = insecure == "1" || string.Equals(insecure, "true", StringComparison.OrdinalIgnoreCase);
            Path = Get(query, "path");
            RequestHost = Get(query, "host");
            ServiceName = Get(query, "serviceName");
            Mode = Get(query, "mode");
            Header = Get(query, "headerType");
            Seed = Get(query, "seed");
            QuicSecurity = Get(query, "quicSecurity");
            QuicKey = Get(query, "key");
        }

        /// <summary>The network names of other clients mapped to the core's: <c>raw</c> is tcp, <c>h2</c> is http.</summary>
        internal static string NormalizeNetwork(string type)
        {
            string t = (type ?? string.Empty).Trim().ToLowerInvariant();
            if (t.Length == 0 || t == "raw") return "tcp";
            if (t == "h2") return "http";
            return t;
        }

        internal static IList<string> SplitList(string csv)
        {
            if (string.IsNullOrEmpty(csv)) return NoAlpn;
            var list = new List<string>();
            foreach (string part in csv.Split(','))
            {
                string p = part.Trim();
                if (p.Length > 0) list.Add(p);
            }
            return new ReadOnlyCollection<string>(list);
        }

        /// <summary>Splits <c>authority?query#fragment</c> (the text after the scheme).</summary>
        internal static void SplitUrl(string rest, out string authority, out Dictionary<string, string> query, out string remark)
        {
            remark = string.Empty;
            int hash = rest.IndexOf('#');
            if (hash >= 0)
            {
                remark = Unescape(rest.Substring(hash + 1)).Trim();
                rest = rest.Substring(0, hash);
            }
            query = new Dictionary<string, string>(StringComparer.Ordinal);
            int q = rest.IndexOf('?');
            if (q >= 0)
            {
                foreach (string pair in rest.Substring(q + 1).Split('&'))
                {
                    if (pair.Length == 0) continue;
                    int eq = pair.IndexOf('=');
                    string key = Unescape(eq < 0 ? pair : pair.Substring(0, eq));
                    string value = eq < 0 ? string.Empty : Unescape(pair.Substring(eq + 1));
                    // The first occurrence of a key counts.
                    if (!query.ContainsKey(key)) query[key] = value;
                }
                rest = rest.Substring(0, q);
            }
            // A path after the authority ("host:443/") carries nothing for these links.
            int slash = rest.IndexOf('/');
            authority = slash >= 0 ? rest.Substring(0, slash) : rest;
        }

        /// <summary>Splits <c>user@host:port</c>; IPv6 hosts come in brackets. The port must be 1–65535.</summary>
        internal static bool SplitAuthority(string authority, out string user, out string host, out int port)
        {
            user = string.Empty;
            host = null;
            port = 0;
            if (string.IsNullOrEmpty(authority)) return false;
            int at = authority.LastIndexOf('@');
            if (at >= 0)
            {
                user = authority.Substring(0, at);
                authority = authority.Substring(at + 1);
            }
            string portText;
            if (authority.StartsWith("[", StringComparison.Ordinal))
            {
                int close = authority.IndexOf(']');
                if (close < 0 || close + 1 >= authority.Length || authority[close + 1] != ':') return false;
                host = authority.Substring(1, close - 1);
                portText = authority.Substring(close + 2);
            }
            else
            {
                int colon = authority.LastIndexOf(':');
                if (colon < 0) return false;
                host = authority.Substring(0, colon);
                portText = authority.Substring(colon + 1);
            }
            host = host.Trim();
            if (host.Length == 0) return false;
            return int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port)
                && port >= 1 && port <= 65535;
        }

        internal static string Get(Dictionary<string, string> query, string key)
        {
            string value;
            return query != null && query.TryGetValue(key, out value) && value != null ? value.Trim() : string.Empty;
        }

        internal static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            try
            {
                return Uri.UnescapeDataString(text);
            }
            catch (Exception)
            {
                return text;
            }
        }

        /// <summary>Decodes base64 or base64url, with or without padding; null when it is not base64.</summary>
        internal static string DecodeBase64(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string s = text.Trim().Replace('-', '+').Replace('_', '/').Replace("\r", string.Empty).Replace("\n", string.Empty);
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                case 1: return null;
            }
            try
            {
                return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(s));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
