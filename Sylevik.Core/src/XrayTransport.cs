using System;
using System.Collections.Generic;
using System.Net;

namespace Sylevik.Core
{
    /// <summary>
    /// What the core can build from a link, and the transport values
    /// <see cref="XrayConfigBuilder"/> writes that depend on more than one link field.
    /// </summary>
    public static class XrayTransport
    {
        /// <summary>The only flow the client declares (<c>vision</c> in <see cref="ClientCaps"/>).</summary>
        public const string VisionFlow = "xtls-rprx-vision";

        private static readonly string[] Protocols = { "vless", "vmess", "trojan", "ss" };
        private static readonly string[] Networks = { "tcp", "ws", "grpc", "http", "kcp", "quic" };
        private static readonly string[] Securities = { "none", "tls", "reality" };
        // REALITY is only carried by these transports.
        private static readonly string[] RealityNetworks = { "tcp", "grpc", "http" };

        /// <summary>
        /// Why no configuration can be built for the link; null when it can. The text names the
        /// part, e.g. <c>network:xhttp</c> or <c>reality:no_public_key</c>.
        /// </summary>
        public static string UnsupportedReason(VlessLink link)
        {
            if (link == null) return "no_link";
            if (Array.IndexOf(Protocols, link.Protocol) < 0) return "protocol:" + link.Protocol;
            if (string.Equals(link.Protocol, "ss", StringComparison.Ordinal))
                return link.Method.Length == 0 || link.Password.Length == 0 ? "ss:incomplete" : null;
            if (Array.IndexOf(Networks, link.NetworkType) < 0) return "network:" + link.NetworkType;
            if (Array.IndexOf(Securities, link.Security) < 0) return "security:" + link.Security;
            if (string.Equals(link.Security, "reality", StringComparison.Ordinal))
            {
                if (Array.IndexOf(RealityNetworks, link.NetworkType) < 0) return "reality:" + link.NetworkType;
                if (link.PublicKey.Length == 0) return "reality:no_public_key";
            }
            if (link.Flow.Length > 0 && !string.Equals(link.Flow, VisionFlow, StringComparison.Ordinal))
                return "flow:" + link.Flow;
            return null;
        }

        /// <summary>Splits links into those the core can use and descriptions of the others
        /// (<c>label=reason</c>, e.g. <c>vmess:xhttp/tls=network:xhttp</c>).</summary>
        public static BuildableLinkSet SelectBuildable(IList<VlessLink> links)
        {
            var usable = new List<VlessLink>();
            var dropped = new List<string>();
            if (links != null)
            {
                foreach (VlessLink link in links)
                {
                    string reason = UnsupportedReason(link);
                    if (reason == null) usable.Add(link);
                    else dropped.Add(ClientCaps.VariantLabel(link) + "=" + reason);
                }
            }
            return new BuildableLinkSet(usable, dropped);
        }

        /// <summary>The vless flow to write: vision only applies to VLESS over raw TCP with TLS or
        /// REALITY; anything else gets no flow.</summary>
        public static string FlowFor(VlessLink link)
        {
            if (link == null || !link.IsVless) return string.Empty;
            if (!string.Equals(link.Flow, VisionFlow, StringComparison.Ordinal)) return string.Empty;
            if (!string.Equals(link.NetworkType, "tcp", StringComparison.Ordinal)) return string.Empty;
            if (!string.Equals(link.Security, "tls", StringComparison.Ordinal)
                && !string.Equals(link.Security, "reality", StringComparison.Ordinal)) return string.Empty;
            return VisionFlow;
        }

        /// <summary>The vmess cipher; <c>auto</c> when the link names none.</summary>
        public static string VmessSecurityFor(VlessLink link)
        {
            string scy = link == null ? string.Empty : link.VmessSecurity;
            return string.IsNullOrEmpty(scy) ? "auto" : scy;
        }

        /// <summary>
        /// The TLS server name: the link's <c>sni</c>, else its HTTP host, else the server address
        /// when it is a name and not an IP address; empty when none of these is there.
        /// </summary>
        public static string WireName(VlessLink link)
        {
            if (link == null) return string.Empty;
            if (link.Sni.Length > 0) return link.Sni;
            string host = HttpHost(link);
            if (host.Length > 0) return host;
            IPAddress ip;
            return IPAddress.TryParse(link.Host, out ip) ? string.Empty : link.Host;
        }

        /// <summary>The first HTTP Host of the link (<c>host</c> key); empty when none.</summary>
        public static string HttpHost(VlessLink link)
        {
            IList<string> hosts = HttpHosts(link);
            return hosts.Count > 0 ? hosts[0] : string.Empty;
        }

        /// <summary>All HTTP Hosts of the link (<c>host</c> key, comma-separated).</summary>
        public static IList<string> HttpHosts(VlessLink link)
        {
            return VlessLink.SplitList(link == null ? null : link.RequestHost);
        }

        /// <summary>The header type of tcp, kcp and quic (<c>headerType</c>); empty when none.</summary>
        public static string HeaderType(VlessLink link)
        {
            return link == null ? string.Empty : link.Header;
        }
    }
}
