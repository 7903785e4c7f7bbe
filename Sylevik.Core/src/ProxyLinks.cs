/*
 * Turns a share link into a VlessLink, which carries all the supported protocols, choosing the
 * parser by scheme. TryParse trims the text, reads the scheme before "://" in any letter case, and
 * hands the trimmed link to one parser. A vless link goes straight to VlessLink.TryParse. A trojan
 * link reuses VlessLink's user-link parsing. A vmess link is decoded from base64 JSON and its keys
 * are mapped field by field. An ss link is split with VlessLink helpers and its user info is
 * decoded here. Rejected input gives false.
 */
using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Parses every share-link kind the core can use: <c>vless://</c>, <c>vmess://</c> (base64
    /// JSON), <c>trojan://</c> and <c>ss://</c> (SIP002 and the older all-base64 form).
    /// </summary>
    public static class ProxyLinks
    {
        public static bool TryParse(string text, out VlessLink link)
        {
            link = null;
            if (string.IsNullOrEmpty(text)) return false;
            string raw = text.Trim();
            int colon = raw.IndexOf("://", StringComparison.Ordinal);
            // A value of -1 means there is no "://", and 0 means the scheme is empty, as in
            // "://host". Both are rejected.
            if (colon <= 0) return false;
            switch (raw.Substring(0, colon).ToLowerInvariant())
            {
                case "vless": return VlessLink.TryParse(raw, out link);
                case "vmess": return TryParseVmess(raw, out link);
                case "trojan": return TryParseTrojan(raw, out link);
                case "ss": return TryParseShadowsocks(raw, out link);
                default: return false;
            }
        }

        private static bool TryParseVmess(string raw, out VlessLink link)
        {
            link = null;
            string body = raw.Substring("vmess://".Length);
            // The fragment is removed before decoding, because the vmess remark comes from the
            // JSON "ps" key, not from the URL.
            int hash = body.IndexOf('#');
            if (hash >= 0) body = body.Substring(0, hash);
            string json = VlessLink.DecodeBase64(body);
            // DecodeBase64 returning null rejects the link.
            if (json == null) return false;
            Dictionary<string, object> obj;
            try { obj = Json.ParseObject(json); }
            catch (FormatException) { return false; }
            int port;
            // The port is read as scalar text and must parse to a number from 1 to 65535. For
            // example, "443" passes, while "0" and "70000" fail.
            string portText = Json.GetScalarString(obj, "port");
            if (!int.TryParse(portText, out port) || port < 1 || port > 65535) return false;
            // Surrounding brackets are trimmed, so "[::1]" becomes "::1".
            string host = (Json.GetString(obj, "add") ?? string.Empty).Trim().Trim('[', ']');
            string id = (Json.GetString(obj, "id") ?? string.Empty).Trim();
            if (host.Length == 0 || id.Length == 0) return false;
            string network = VlessLink.NormalizeNetwork(Json.GetString(obj, "net"));
            string tls = (Json.GetString(obj, "tls") ?? string.Empty).Trim().ToLowerInvariant();
            string type = (Json.GetString(obj, "type") ?? string.Empty).Trim();
            // An empty "tls" becomes "none". Every other text field becomes an empty string when
            // it is missing.
            var parsed = new VlessLink
            {
                Protocol = "vmess",
                Uuid = id,
                Host = host,
                Port = port,
                NetworkType = network,
                Security = tls.Length == 0 ? "none" : tls,
                Sni = (Json.GetString(obj, "sni") ?? string.Empty).Trim(),
                Fingerprint = (Json.GetString(obj, "fp") ?? string.Empty).Trim(),
                Alpn = VlessLink.SplitList(Json.GetString(obj, "alpn")),
                Path = (Json.GetString(obj, "path") ?? string.Empty).Trim(),
                RequestHost = (Json.GetString(obj, "host") ?? string.Empty).Trim(),
                VmessSecurity = (Json.GetString(obj, "scy") ?? string.Empty).Trim(),
                Remark = (Json.GetString(obj, "ps") ?? string.Empty).Trim(),
                RawLink = raw,
            };
            // In vmess JSON "type" is the header type, and for grpc the service name travels in "path".
            if (network == "grpc")
            {
                parsed.ServiceName = parsed.Path;
                parsed.Mode = type;
            }
            else if (network == "kcp")
            {
                // For kcp, the header comes from "type" and the seed from "path".
                parsed.Header = type;
                parsed.Seed = parsed.Path;
            }
            else if (network == "quic")
            {
                // For quic, "host" carries the QUIC security setting and "path" carries the key.
                // Path and RequestHost also keep their own values.
                parsed.Header = type;
                parsed.QuicSecurity = parsed.RequestHost;
                parsed.QuicKey = parsed.Path;
            }
            else
            {
                // All other networks read "type" only as the header type.
                parsed.Header = type;
            }
            link = parsed;
            return true;
        }

        private static bool TryParseTrojan(string raw, out VlessLink link)
        {
            string password;
            Dictionary<string, string> query;
            // Trojan runs over TLS unless the link says otherwise.
            if (!VlessLink.TryParseUserLink(raw, "trojan", "tls", out link, out password, out query)) return false;
            // TryParseUserLink returns the user part as password, and it is stored on the link
            // here.
            link.Password = password;
            return true;
        }

        private static bool TryParseShadowsocks(string raw, out VlessLink link)
        {
            link = null;
            // SplitUrl separates the authority from the query and the '#' remark.
            string rest = raw.Substring("ss://".Length);
            string authority, remark;
            Dictionary<string, string> query;
            VlessLink.SplitUrl(rest, out authority, out query, out remark);
            if (authority.IndexOf('@') < 0)
            {
                // The older form: everything before '#' is base64 of "method:password@host:port".
                string decoded = VlessLink.DecodeBase64(VlessLink.Unescape(authority));
                // The whole older-form body must decode. Otherwise the link is rejected.
                if (decoded == null) return false;
                authority = decoded;
            }
            string user, host;
            int port;
            // Host and port must both be valid, or the link is rejected.
            if (!VlessLink.SplitAuthority(authority, out user, out host, out port)) return false;
            // SIP002 sends the user info base64-encoded, the 2022 ciphers also plain and percent-encoded.
            string userInfo = VlessLink.Unescape(user);
            // User info that already contains ':' is used as plain "method:password". Otherwise it
            // is base64-decoded, and a failed decode becomes empty, which the next check rejects.
            if (userInfo.IndexOf(':') < 0) userInfo = VlessLink.DecodeBase64(userInfo) ?? string.Empty;
            int sep = userInfo.IndexOf(':');
            // This rejects an empty method (sep 0) and an empty password (':' last). Only the
            // first ':' splits the text, so "aes-256-gcm:a:b" gives method "aes-256-gcm" and
            // password "a:b".
            if (sep <= 0 || sep == userInfo.Length - 1) return false;
            link = new VlessLink
            {
                Protocol = "ss",
                Method = userInfo.Substring(0, sep),
                Password = userInfo.Substring(sep + 1),
                Host = host,
                Port = port,
                Remark = remark,
                RawLink = raw,
            };
            return true;
        }
    }
}
