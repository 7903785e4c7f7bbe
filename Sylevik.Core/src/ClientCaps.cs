using System;

namespace Sylevik.Core
{
    /// <summary>
    /// What this client can actually talk to, declared on subscription requests in the
    /// X-Ion-Caps header, and the labels used for endpoint variants in reports.
    /// </summary>
    public static class ClientCaps
    {
        public const string HeaderName = "X-Ion-Caps";

        /// <summary>
        /// The full subscription capability set this client declares.
        /// </summary>
        public const string SubscriptionCaps = "tcp,grpc,ws,h2,reality,tls,vision,vmess,trojan,ss,sub202";

        /// <summary>
        /// This matches the last token of SubscriptionCaps; changing one means changing the other.
        /// </summary>
        public const string Sub202 = "sub202";

        /// <summary>
        /// Token budget — sanity, not policy; it bounds the value we put on the wire.
        /// </summary>
        public const int MaxTokens = 16;
        /// <summary>
        /// The current set is 11 tokens and 56 characters, inside both limits.
        /// </summary>
        public const int MaxBytes = 128;

        /// <summary>
        /// Report token of a network type: "http" is reported as "h2", a missing network as an
        /// empty token, and other networks name themselves.
        /// </summary>
        public static string TokenOfNetwork(string network)
        {
            // A null network gives an empty token rather than null.
            if (network == "http") return "h2";
            return network ?? string.Empty;
        }

        /// <summary>Label form of a link for report extras, e.g. "tcp/reality+vision" or "vmess:ws/tls".</summary>
        public static string VariantLabel(VlessLink link)
        {
            if (link == null) return string.Empty;
            // An "ss" link is labelled "ss" alone, without network or security.
            if (string.Equals(link.Protocol, "ss", StringComparison.Ordinal))
                return link.Protocol;
            // VLESS links get no prefix, so one over tcp with reality and vision reads
            // "tcp/reality+vision".
            var protocolPrefix = link.IsVless ? string.Empty : link.Protocol + ":";
            // Only the exact flow "xtls-rprx-vision" adds "+vision". A null security leaves an
            // empty part, as in "ws/".
            var vision = string.Equals(XrayTransport.FlowFor(link), "xtls-rprx-vision",
                StringComparison.Ordinal);
            return protocolPrefix + TokenOfNetwork(link.NetworkType) + "/" +
                (link.Security ?? string.Empty) + (vision ? "+vision" : string.Empty);
        }
    }
}
