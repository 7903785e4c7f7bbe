using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Sylevik.Core
{
    /// <summary>
    /// Builds the JSON configuration that the bundled Xray-core reads (Xray --config config.json).
    /// It is essentially the parsed link plus local inbounds, outbounds and routing.
    /// Only the settings the link carries are written; defaults are left to the core.
    /// </summary>
    public static class XrayConfigBuilder
    {
        // Local SOCKS5 / HTTP ports
        public const int SocksPort = 10808;
        public const int HttpPort = 10809;

        // Fixed indentation levels for the hand-built JSON
        private const string Indent8 = "        ";
        private const string Indent10 = "          ";
        private const string Indent12 = "            ";
        private const string Indent14 = "              ";
        private const string Indent16 = "                ";

        // Resolver and its tag used when IP range exceptions are active outside full mode
        public const string RangesDnsPrimary = "tcp://1.1.1.1:53";
        public const string RangesDnsTag = "dns-ru";

        // loglevel field of a built configuration
        private static readonly Regex LogLevelField = new Regex(
            "\"loglevel\"\\s*:\\s*\"([A-Za-z]+)\"");

        /// <summary>The lowercase loglevel of a built configuration, otherwise null.</summary>
        public static string LogLevelOf(string config)
        {
            // Null or empty input gives null rather than throwing, so callers can pass a
            // configuration that has not been built yet.
            if (string.IsNullOrEmpty(config)) { return null; }
            // Only the first loglevel field is read, and its value must be letters only, or there
            // is no match.
            Match m = LogLevelField.Match(config);
            if (!m.Success) { return null; }
            return m.Groups[1].Value.ToLowerInvariant();
        }

        /// <summary>Configuration for the link without exceptions, in browser mode.</summary>
        public static string Build(VlessLink link)
        {
            return Build(link, null);
        }

        /// <summary>
        /// Configuration for the link with the chosen exceptions, in browser mode.
        /// <paramref name="rules"/> may be null.
        /// </summary>
        public static string Build(VlessLink link, BypassRules rules)
        {
            return Build(link, rules, ConnectionMode.BrowserOnly);
        }

        /// <summary>Configuration for the link, the exceptions and the given mode.</summary>
        public static string Build(VlessLink link, BypassRules rules, ConnectionMode mode)
        {
            return Build(link, rules, mode, null);
        }

        /// <summary>
        /// Configuration whose local inbounds listen on the given ports.
        /// </summary>
        public static string BuildOnPorts(VlessLink link, BypassRules rules,
                                          ConnectionMode mode, LocalPortPair ports)
        {
            return Build(link, rules, mode, null, null,null,ports);
        }

        /// <summary>
        /// Configuration on the given ports with a snapshot of IPv4 ranges for exceptions.
        /// </summary>
        public static string BuildOnPorts(VlessLink link, BypassRules rules,
                                          ConnectionMode mode, LocalPortPair ports,
                                          IpRangesSnapshot ranges)
        {
            return Build(link, rules, mode, null, null, null, ports, 0, ranges);
        }

        /// <summary>Configuration that, in full mode, dials the given address instead of the link's host.</summary>
        public static string Build(VlessLink link, BypassRules rules,
                                   ConnectionMode mode, string dialAddress)
        {
            return Build(link, rules, mode, dialAddress, null);
        }

        /// <summary>Configuration with a dial address and the physical interface address.</summary>
        public static string Build(VlessLink link, BypassRules rules,
                                   ConnectionMode mode, string dialAddress,
                                   string interfaceAddress)
        {
            return Build(link, rules, mode, dialAddress, interfaceAddress, null);
        }

        /// <summary>
        /// Configuration that also routes the given torrent ports direct when the direct
        /// outbound is bound to the physical interface.
        /// </summary>
        public static string Build(VlessLink link, BypassRules rules,
                                   ConnectionMode mode, string dialAddress,
                                   string interfaceAddress,
                                   IList<int> torrentPorts)
        {
            return Build(link, rules, mode, dialAddress, interfaceAddress, torrentPorts, null);
        }

        /// <summary>
        /// Configuration on the given local ports.
        /// </summary>
        public static string Build(VlessLink link, BypassRules rules,
                                    ConnectionMode mode, string dialAddress,
                                    string interfaceAddress,
                                    IList<int> torrentPorts, LocalPortPair ports)
        {
            return Build(link, rules, mode, dialAddress, interfaceAddress, torrentPorts, ports, 0);
        }

        /// <summary>
        /// Configuration with a known physical interface index.
        /// </summary>
        public static string Build(VlessLink link, BypassRules rules,
                                    ConnectionMode mode, string dialAddress,
                                    string interfaceAddress,
                                    IList<int> torrentPorts, LocalPortPair ports,
                                    int physicalInterfaceIndex)
        {
            return Build(link, rules, mode, dialAddress, interfaceAddress, torrentPorts, ports,
                         physicalInterfaceIndex, null);
        }

        /// <summary>
        /// Full configuration: inbounds, outbounds, optional DNS and routing.
        /// </summary>
        public static string Build(VlessLink link, BypassRules rules,
                                    ConnectionMode mode, string dialAddress,
                                    string interfaceAddress,
                                    IList<int> torrentPorts, LocalPortPair ports,
                                    int physicalInterfaceIndex, IpRangesSnapshot ranges)
        {
            if (link == null) { throw new ArgumentNullException("link"); }
            // A null port pair falls back to the default pair, so both inbounds always get a port.
            LocalPortPair local = ports ?? LocalPortPicker.Default;

            // Transports the core cannot handle are refused up front.
            string transportProblem = XrayTransport.UnsupportedReason(link);
            // Refusing here, before anything is written, means an unsupported link never yields a
            // half-built configuration.
            if (transportProblem != null)
            {
                throw new UnsupportedTransportException(
                    link.Protocol, link.NetworkType, link.Security, transportProblem);
            }

            // In full mode a different dial address pins the server address.
            bool pinned = mode == ConnectionMode.FullTunnel
                          && !string.IsNullOrEmpty(dialAddress)
                          && !string.Equals(dialAddress, link.Host, StringComparison.OrdinalIgnoreCase);
            // The comparison ignores case, so a dial address that differs from the host only in
            // case does not count as pinned and adds no gRPC authority.
            string dial = pinned ? dialAddress : link.Host;

            // The direct outbound is bound to the physical interface when one is known.
            int directInterface = TorrentBypassPolicy.DirectInterfaceIndex(
                mode, interfaceAddress, physicalInterfaceIndex);
            // An index of zero or less counts as unbound, so the direct outbound carries no
            // sockopt.
            bool bound = directInterface > 0;
            // Torrent ports matter only with a bound direct outbound; otherwise this stays null
            // and no port rule is written.
            IList<int> torrentRulePorts = bound ? TorrentPortScan.RulePorts(torrentPorts) : null;

            // IP range exceptions only where they apply.
            IpRangesSnapshot bindRanges = RangesBelongHere(mode, bound, rules, ranges) ? ranges : null;

            // This is only a starting capacity. With 500 ranges it is 4096 + 500 * 20 = 14096
            // characters, and the builder still grows past that if needed.
            StringBuilder sb = new StringBuilder(
                bindRanges == null ? 2048 : 4096 + bindRanges.V4.Count * 20);
            sb.Append("{\n");

            // log: level from the core log setting; access log off
            sb.Append("  \"log\": { \"loglevel\": \"").Append(CoreLogLevers.XrayLogLevel()).Append("\", \"access\": \"none\" },\n");

            // inbounds: SOCKS5 and HTTP on loopback
            sb.Append("  \"inbounds\": [\n");
            sb.Append("    {\n");
            sb.Append("      \"tag\": \"socks-in\",\n");
            sb.Append("      \"listen\": \"127.0.0.1\",\n");
            sb.Append("      \"port\": ").Append(local.Socks.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("      \"protocol\": \"socks\",\n");
            sb.Append("      \"settings\": { \"udp\": true, \"auth\": \"noauth\" },\n");
            // routeOnly is set only in full mode with range exceptions, so sniffed domains are
            // used for routing only there.
            sb.Append(bindRanges != null && mode == ConnectionMode.FullTunnel
                ? "      \"sniffing\": { \"enabled\": true, \"destOverride\": [\"http\", \"tls\"], \"routeOnly\": true }\n"
                : "      \"sniffing\": { \"enabled\": true, \"destOverride\": [\"http\", \"tls\"] }\n");
            sb.Append("    },\n");
            sb.Append("    {\n");
            sb.Append("      \"tag\": \"http-in\",\n");
            sb.Append("      \"listen\": \"127.0.0.1\",\n");
            sb.Append("      \"port\": ").Append(local.Http.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("      \"protocol\": \"http\",\n");
            sb.Append("      \"settings\": {}\n");
            sb.Append("    }\n");
            sb.Append("  ],\n");

            // outbounds
            //   proxy  — the server;
            //   direct — freedom, bound to the physical interface when known;
            //   block  — blackhole, only when a block rule needs it.
            sb.Append("  \"outbounds\": [\n");
            sb.Append("    {\n");
            sb.Append("      \"tag\": \"proxy\",\n");
            AppendProxyProtocol(sb, link, dial);
            sb.Append("      \"streamSettings\": {\n");
            AppendStreamSettings(sb, link, pinned);
            sb.Append("      }\n");
            sb.Append("    },\n");
            sb.Append("    { \"tag\": \"direct\", \"protocol\": \"freedom\", \"settings\": {}");
            if (bound)
            {
                // The index is written as a quoted string, so index 12 becomes "interface": "12".
                sb.Append(", \"streamSettings\": { \"sockopt\": { \"interface\": ")
                  .Append(Json.Quote(directInterface.ToString(CultureInfo.InvariantCulture)))
                  .Append(" } }");
            }
            sb.Append(" }");
            // The block outbound must exist exactly when a rule targets it. These two checks
            // mirror blockTorrent and blockQuic in the routing rules, so change both places
            // together.
            if (TorrentBlockBelongsHere(mode, bound)
                || QuicBlockBelongsHere(mode, bound, rules))
            {
                sb.Append(",\n    { \"tag\": \"block\", \"protocol\": \"blackhole\", \"settings\": {} }");
            }
            // The last outbound ends without a comma; the block outbound, when present, brings its
            // own leading comma.
            sb.Append("\n");
            sb.Append("  ],\n");

            // Own resolver for IP range exceptions outside full mode.
            bool splitDns = bindRanges != null && !(mode == ConnectionMode.FullTunnel);
            // The resolver is used only with range exceptions outside full mode. Its tag lets the
            // first routing rule send its own queries through the proxy.
            if (splitDns)
            {
                sb.Append("  \"dns\": {\n");
                sb.Append("    \"servers\": [").Append(Json.Quote(RangesDnsPrimary)).Append("],\n");
                sb.Append("    \"disableFallback\": true,\n");
                // Only IPv4 answers are asked for, matching the IPv4-only range snapshot.
                sb.Append("    \"queryStrategy\": \"UseIPv4\",\n");
                sb.Append("    \"tag\": ").Append(Json.Quote(RangesDnsTag)).Append("\n");
                sb.Append("  },\n");
            }

            // routing
            sb.Append("  \"routing\": {\n");
            // With the own resolver, IPIfNonMatch resolves domains that matched no rule, so the IP
            // range rules can still apply to them.
            sb.Append(splitDns ? "    \"domainStrategy\": \"IPIfNonMatch\",\n" : "    \"domainStrategy\": \"AsIs\",\n");
            AppendRoutingRules(sb, rules, mode, bound, torrentRulePorts, bindRanges);
            sb.Append("  }\n");

            sb.Append("}\n");
            return sb.ToString();
        }

        // Protocol and server settings of the proxy outbound.
        private static void AppendProxyProtocol(StringBuilder sb, VlessLink link, string address)
        {
            // Invariant culture keeps the port digits plain whatever the system locale is.
            string port = link.Port.ToString(CultureInfo.InvariantCulture);

            // The check is ordinal and case-sensitive. Trojan and shadowsocks share the servers
            // layout; only shadowsocks adds a method.
            if (string.Equals(link.Protocol, "trojan", StringComparison.Ordinal)
                || string.Equals(link.Protocol, "ss", StringComparison.Ordinal))
            {
                bool trojan = string.Equals(link.Protocol, "trojan", StringComparison.Ordinal);
                sb.Append("      \"protocol\": ")
                    .Append(trojan ? "\"trojan\"" : "\"shadowsocks\"").Append(",\n");
                sb.Append("      \"settings\": {\n");
                sb.Append("        \"servers\": [\n");
                sb.Append("          {\n");
                sb.Append("            \"address\": ").Append(Json.Quote(address)).Append(",\n");
                sb.Append("            \"port\": ").Append(port).Append(",\n");
                if (!trojan)
                {
                    sb.Append("            \"method\": ").Append(Json.Quote(link.Method)).Append(",\n");
                }
                sb.Append("            \"password\": ").Append(Json.Quote(link.Password)).Append("\n");
                sb.Append("          }\n");
                sb.Append("        ]\n");
                sb.Append("      },\n");
                return;
            }

            // Any protocol other than exactly "vmess" that reaches this point is written as vless.
            bool vmess = string.Equals(link.Protocol, "vmess", StringComparison.Ordinal);
            sb.Append("      \"protocol\": ").Append(vmess ? "\"vmess\"" : "\"vless\"").Append(",\n");
            sb.Append("      \"settings\": {\n");
            sb.Append("        \"vnext\": [\n");
            sb.Append("          {\n");
            sb.Append("            \"address\": ").Append(Json.Quote(address)).Append(",\n");
            sb.Append("            \"port\": ").Append(port).Append(",\n");
            sb.Append("            \"users\": [\n");
            sb.Append("              {\n");
            sb.Append("                \"id\": ").Append(Json.Quote(link.Uuid)).Append(",\n");
            if (vmess)
            {
                // VMess carries its own security; VLESS uses encryption none plus flow.
                sb.Append("                \"security\": ")
                    .Append(Json.Quote(XrayTransport.VmessSecurityFor(link))).Append("\n");
            }
            else
            {
                sb.Append("                \"encryption\": \"none\",\n");
                sb.Append("                \"flow\": ").Append(Json.Quote(XrayTransport.FlowFor(link))).Append("\n");
            }
            sb.Append("              }\n");
            sb.Append("            ]\n");
            sb.Append("          }\n");
            sb.Append("        ]\n");
            sb.Append("      },\n");
        }

        /// <summary>
        /// streamSettings of the proxy outbound.
        /// </summary>
        private static void AppendStreamSettings(StringBuilder sb, VlessLink link, bool pinned)
        {
            // Fields are collected and joined at the end, so the last one never has a trailing
            // comma and optional parts can be skipped freely.
            List<string> fields = new List<string>();

            // network and security
            fields.Add(Field(Indent8, "network", Json.Quote(link.NetworkType)));
            // "none" writes no security field. Any other value is written as is, even if no
            // settings object below matches it.
            if (!string.Equals(link.Security, "none", StringComparison.Ordinal))
            {
                fields.Add(Field(Indent8, "security", Json.Quote(link.Security)));
            }

            // TLS or REALITY settings
            string security = BuildSecuritySettings(link);
            if (security != null)
            {
                fields.Add(security);
            }

            // transport-specific settings
            string transport = BuildTransportSettings(link, pinned);
            if (transport != null)
            {
                fields.Add(transport);
            }

            sb.Append(string.Join(",\n", fields.ToArray())).Append("\n");
        }

        /// <summary>REALITY or TLS settings; null when neither is used.</summary>
        private static string BuildSecuritySettings(VlessLink link)
        {
            // Unlike TLS, REALITY writes all five fields even when they are empty.
            if (string.Equals(link.Security, "reality", StringComparison.Ordinal))
            {
                List<string> r = new List<string>();
                r.Add(Field(Indent10, "serverName", Json.Quote(XrayTransport.WireName(link))));
                r.Add(Field(Indent10, "fingerprint", Json.Quote(link.Fingerprint)));
                r.Add(Field(Indent10, "publicKey", Json.Quote(link.PublicKey)));
                r.Add(Field(Indent10, "shortId", Json.Quote(link.ShortId)));
                r.Add(Field(Indent10, "spiderX", Json.Quote(link.SpiderX)));
                return Obj(Indent8, "realitySettings", r);
            }

            if (string.Equals(link.Security, "tls", StringComparison.Ordinal))
            {
                List<string> t = new List<string>();
                string name = XrayTransport.WireName(link);
                // An empty wire name writes no serverName.
                if (name.Length > 0)
                {
                    t.Add(Field(Indent10, "serverName", Json.Quote(name)));
                }
                if (link.Alpn.Count > 0)
                {
                    t.Add(Field(Indent10, "alpn", Arr(Indent10, link.Alpn)));
                }
                if (!string.IsNullOrEmpty(link.Fingerprint))
                {
                    t.Add(Field(Indent10, "fingerprint", Json.Quote(link.Fingerprint)));
                }
                // allowInsecure is always written, so the false value is explicit too.
                t.Add(Field(Indent10, "allowInsecure", link.AllowInsecure ? "true" : "false"));
                return Obj(Indent8, "tlsSettings", t);
            }

            return null;
        }

        /// <summary>Settings of the link's transport: grpc, ws, http, tcp (with an HTTP header),
        /// kcp or quic. Other transports, and transports with nothing to set, give null.</summary>
        private static string BuildTransportSettings(VlessLink link, bool pinned)
        {
            // The match is case-sensitive. Any other network gives null, and streamSettings then
            // holds only network and security.
            switch (link.NetworkType)
            {
                case "grpc":
                    return BuildGrpcSettings(link, pinned);
                case "ws":
                    return BuildWsSettings(link);
                case "http":
                    return BuildHttpSettings(link);
                case "tcp":
                    return BuildTcpSettings(link);
                case "kcp":
                    return BuildKcpSettings(link);
                case "quic":
                    return BuildQuicSettings(link);
                default:
                    return null;
            }
        }

        private static string BuildGrpcSettings(VlessLink link, bool pinned)
        {
            List<string> g = new List<string>();
            g.Add(Field(Indent10, "serviceName", Json.Quote(link.ServiceName)));

            // When a pinned address is dialed, the link's host stays the gRPC authority.
            if (pinned)
            {
                // The dialed address is the pinned one, so the link's host has to be carried
                // separately as the gRPC authority.
                g.Add(Field(Indent10, "authority", Json.Quote(link.Host)));
            }

            // Multi mode only when the link asks for it.
            bool multi = string.Equals(link.Mode, "multi", StringComparison.OrdinalIgnoreCase);
            g.Add(Field(Indent10, "multiMode", multi ? "true" : "false"));

            return Obj(Indent8, "grpcSettings", g);
        }

        private static string BuildWsSettings(VlessLink link)
        {
            List<string> ws = new List<string>();
            if (!string.IsNullOrEmpty(link.Path))
            {
                ws.Add(Field(Indent10, "path", Json.Quote(link.Path)));
            }

            string host = XrayTransport.HttpHost(link);
            if (host.Length > 0)
            {
                ws.Add(Obj(Indent10, "headers", new List<string>
                {
                    Field(Indent12, "Host", Json.Quote(host))
                }));
            }

            // With neither a path nor a host there is nothing to write, so no empty wsSettings
            // object appears.
            return ws.Count == 0 ? null : Obj(Indent8, "wsSettings", ws);
        }

        private static string BuildHttpSettings(VlessLink link)
        {
            List<string> http = new List<string>();
            IList<string> hosts = XrayTransport.HttpHosts(link);
            if (hosts.Count > 0)
            {
                http.Add(Field(Indent10, "host", Arr(Indent10, hosts)));
            }
            if (!string.IsNullOrEmpty(link.Path))
            {
                http.Add(Field(Indent10, "path", Json.Quote(link.Path)));
            }

            return http.Count == 0 ? null : Obj(Indent8, "httpSettings", http);
        }

        private static string BuildTcpSettings(VlessLink link)
        {
            // Plain TCP needs no settings; only the HTTP header type does.
            if (!string.Equals(XrayTransport.HeaderType(link), "http", StringComparison.Ordinal))
            {
                return null;
            }

            List<string> request = new List<string>();
            if (!string.IsNullOrEmpty(link.Path))
            {
                // The path goes into a one-element array because the request header takes a list
                // of paths.
                request.Add(Field(Indent14, "path", Arr(Indent14, new List<string> { link.Path })));
            }
            IList<string> hosts = XrayTransport.HttpHosts(link);
            if (hosts.Count > 0)
            {
                request.Add(Obj(Indent14, "headers", new List<string>
                {
                    Field(Indent16, "Host", Arr(Indent16, hosts))
                }));
            }

            // The type is always written; request is added only when it has a path or hosts, so no
            // empty object appears.
            List<string> header = new List<string>();
            header.Add(Field(Indent12, "type", Json.Quote("http")));
            if (request.Count > 0)
            {
                header.Add(Obj(Indent12, "request", request));
            }

            // The result nests as tcpSettings > header > type and request.
            return Obj(Indent8, "tcpSettings", new List<string> { Obj(Indent10, "header", header) });
        }

        private static string BuildKcpSettings(VlessLink link)
        {
            List<string> kcp = new List<string>();
            if (!string.IsNullOrEmpty(link.Seed))
            {
                kcp.Add(Field(Indent10, "seed", Json.Quote(link.Seed)));
            }
            string header = XrayTransport.HeaderType(link);
            if (header.Length > 0)
            {
                kcp.Add(Obj(Indent10, "header", new List<string> { Field(Indent12, "type", Json.Quote(header)) }));
            }

            return kcp.Count == 0 ? null : Obj(Indent8, "kcpSettings", kcp);
        }

        private static string BuildQuicSettings(VlessLink link)
        {
            List<string> quic = new List<string>();
            // A null security counts as empty, and whitespace-only values write no security field.
            string security = (link.QuicSecurity ?? string.Empty).Trim();
            if (security.Length > 0)
            {
                quic.Add(Field(Indent10, "security", Json.Quote(security)));
            }
            if (!string.IsNullOrEmpty(link.QuicKey))
            {
                quic.Add(Field(Indent10, "key", Json.Quote(link.QuicKey)));
            }
            string header = XrayTransport.HeaderType(link);
            if (header.Length > 0)
            {
                quic.Add(Obj(Indent10, "header", new List<string> { Field(Indent12, "type", Json.Quote(header)) }));
            }

            return quic.Count == 0 ? null : Obj(Indent8, "quicSettings", quic);
        }

        // JSON helpers

        private static string Field(string indent, string name, string rawValue)
        {
            // rawValue goes in verbatim. Callers must pass it already quoted, or as a literal,
            // array or object.
            return indent + Json.Quote(name) + ": " + rawValue;
        }

        /// <summary>
        /// The fields must already be indented one level deeper than indent. An empty list would
        /// give an object with a blank line, so callers check the count first.
        /// </summary>
        private static string Obj(string indent, string name, IList<string> fields)
        {
            string[] rows = new string[fields.Count];
            fields.CopyTo(rows, 0);
            return indent + Json.Quote(name) + ": {\n" + string.Join(",\n", rows) + "\n" + indent + "}";
        }

        /// <summary>
        /// Each value is quoted and indented two spaces past indent. With Indent10 and ["h2"] the result
        /// is "[\n" + 12 spaces + "\"h2\"\n" + 10 spaces + "]".
        /// </summary>
        private static string Arr(string indent, IList<string> values)
        {
            string[] rows = new string[values.Count];
            for (int i = 0; i < values.Count; i++)
            {
                rows[i] = indent + "  " + Json.Quote(values[i]);
            }
            return "[\n" + string.Join(",\n", rows) + "\n" + indent + "]";
        }

        // UDP port of the rule that blocks QUIC
        internal const string QuicBlockPort = "443";

        /// <summary>
        /// Routing rules, in order: resolver traffic through the proxy, probe hosts through the
        /// proxy, BitTorrent blocked or sent direct, torrent ports direct, domain exceptions,
        /// DNS through the proxy and IP range exceptions, and finally the QUIC block.
        /// </summary>
        private static void AppendRoutingRules(StringBuilder sb, BypassRules rules,
                                               ConnectionMode mode, bool bound,
                                               IList<int> torrentRulePorts,
                                               IpRangesSnapshot ranges)
        {
            bool ipException = ranges != null;
            // The own resolver exists only with ranges outside full mode; this must agree with the
            // same test in Build.
            bool splitDns = ipException && !(mode == ConnectionMode.FullTunnel);

            // Domain exceptions apply in browser mode, and in full mode only with a bound direct outbound.
            IList<string> active = !(mode == ConnectionMode.FullTunnel) || bound
                ? (rules != null ? rules.ActiveSites : null) : null;
            bool domainRules = active != null && active.Count > 0;

            IList<string> keep = !(mode == ConnectionMode.FullTunnel) || bound
                ? (rules != null ? rules.ActiveKeepSites : null) : null;
            bool keepPinned = keep != null && keep.Count > 0;

            // With range exceptions the probe rule is always written. Without them, it is written
            // only when a bypass site would catch a probe host.
            bool probeDomains = ProbeHostCouldBeBypassed(active) || ipException;
            // A bound direct outbound is what lets BitTorrent go direct.
            bool bypass = bound;
            bool blockTorrent = TorrentBlockBelongsHere(mode, bound);
            // Port rules need a bound outbound and at least one port.
            bool pinTorrent = bypass && torrentRulePorts != null && torrentRulePorts.Count > 0;
            bool blockQuic = QuicBlockBelongsHere(mode, bound, rules);

            // blockQuic is left out because it implies bound, so bypass already covers it. With
            // nothing to write, rules is an empty array.
            if (!domainRules && !keepPinned && !bypass && !blockTorrent && !probeDomains
                && !ipException)
            {
                sb.Append("    \"rules\": []\n");
                return;
            }

            sb.Append("    \"rules\": [\n");

            // This rule comes first, so resolver queries are never caught by the IP range rules
            // further down.
            if (splitDns)
            {
                // Queries of the own resolver go through the proxy.
                sb.Append("      {\n");
                sb.Append("        \"type\": \"field\",\n");
                sb.Append("        \"inboundTag\": [").Append(Json.Quote(RangesDnsTag)).Append("],\n");
                sb.Append("        \"outboundTag\": \"proxy\"\n");
                sb.Append("      },\n");
            }

            // Rules are matched in order, so placing this before the domain exceptions keeps probe
            // hosts on the proxy even when a bypass site covers them.
            if (probeDomains)
            {
                // Probe hosts always go through the proxy.
                sb.Append("      {\n");
                sb.Append("        \"type\": \"field\",\n");
                sb.Append("        \"outboundTag\": \"proxy\",\n");
                sb.Append("        \"domain\": [\n");
                sb.Append(Indent10).Append(Json.Quote("full:probe.service-check.example")).Append(",\n");
                sb.Append(Indent10).Append(Json.Quote("full:cp.cloudflare.com")).Append("\n");
                sb.Append("        ]\n");
                // Each rule adds a trailing comma only if some later rule will be written. Adding
                // or moving a rule means updating every one of these expressions.
                sb.Append((bypass || blockTorrent || keepPinned || domainRules || ipException)
                    ? "      },\n" : "      }\n");
            }

            // blockTorrent and bypass exclude each other, so at most one BitTorrent rule is
            // written.
            if (blockTorrent)
            {
                // Without a bound direct outbound, BitTorrent over TCP is blocked.
                sb.Append("      {\n");
                sb.Append("        \"type\": \"field\",\n");
                sb.Append("        \"protocol\": [").Append(Json.Quote("bittorrent")).Append("],\n");
                sb.Append("        \"network\": ").Append(Json.Quote("tcp")).Append(",\n");
                sb.Append("        \"outboundTag\": \"block\"\n");
                sb.Append((bypass || keepPinned || domainRules || ipException) ? "      },\n" : "      }\n");
            }

            if (bypass)
            {
                // With a bound direct outbound, BitTorrent over TCP goes direct.
                sb.Append("      {\n");
                sb.Append("        \"type\": \"field\",\n");
                sb.Append("        \"protocol\": [").Append(Json.Quote("bittorrent")).Append("],\n");
                sb.Append("        \"network\": ").Append(Json.Quote("tcp")).Append(",\n");
                sb.Append("        \"outboundTag\": \"direct\"\n");
                sb.Append((pinTorrent || keepPinned || domainRules || ipException) ? "      },\n" : "      }\n");
            }

            if (pinTorrent)
            {
                // The torrent client's ports go direct as well.
                sb.Append("      {\n");
                sb.Append("        \"type\": \"field\",\n");
                // The ports become one comma-separated string, so [1000, 2000] gives "1000,2000".
                sb.Append("        \"port\": ").Append(Json.Quote(JoinPorts(torrentRulePorts))).Append(",\n");
                sb.Append("        \"outboundTag\": \"direct\"\n");
                sb.Append((keepPinned || domainRules || ipException) ? "      },\n" : "      }\n");
            }

            // With sites kept on the proxy, own sites go direct first.
            IList<string> own = keepPinned ? rules.ActiveOwnSites : null;
            bool ownRules = own != null && own.Count > 0;

            // With sites kept on the proxy, only the server's sites go direct; otherwise all active sites.
            IList<string> directDomains = keepPinned ? rules.ActiveServerSites : active;
            bool directDomainRules = directDomains != null && directDomains.Count > 0;

            // Own sites come before the kept sites, so an own site goes direct even when a kept
            // site covers it. The comma is fixed because the keep rule always follows.
            if (ownRules)
            {
                AppendDomainRule(sb, "direct", own, true);
            }

            // Kept sites come before the server's sites, so they stay on the proxy when both
            // match.
            if (keepPinned)
            {
                AppendDomainRule(sb, "proxy", keep, directDomainRules || blockQuic || ipException);
            }

            if (directDomainRules)
            {
                AppendDomainRule(sb, "direct", directDomains, blockQuic || ipException);
            }

            // Port 53 is sent through the proxy before the range rules, so DNS to an address in a
            // direct range still goes through the proxy. The comma is fixed because at least one
            // IP rule always follows.
            if (ipException)
            {
                sb.Append("      {\n");
                sb.Append("        \"type\": \"field\",\n");
                sb.Append("        \"port\": \"53\",\n");
                sb.Append("        \"outboundTag\": \"proxy\"\n");
                sb.Append("      },\n");

                // Range exceptions. With the own resolver the Telegram ranges are taken out of
                // the snapshot; otherwise Telegram is routed through the proxy first and the
                // rest goes direct.
                IList<string> ranges4 = splitDns
                    ? IpRanges.SubtractV4(ranges.V4, TelegramRanges.V4)
                    : ranges.V4;
                // The proxy rule for the excluded ranges is also written when subtraction leaves
                // nothing, so the port 53 rule is never left last.
                if (!splitDns || ranges4.Count == 0)
                {
                    AppendIpRule(sb, "proxy", TelegramRanges.V4, ranges4.Count > 0 || blockQuic);
                }
                if (ranges4.Count > 0)
                {
                    AppendIpRule(sb, "direct", ranges4, blockQuic);
                }
            }

            // This rule comes last, so UDP 443 already sent direct by an earlier rule is not
            // blocked.
            if (blockQuic)
            {
                // The closing rule blocks QUIC (UDP 443) that no earlier rule matched.
                sb.Append("      {\n");
                sb.Append("        \"type\": \"field\",\n");
                sb.Append("        \"network\": \"udp\",\n");
                sb.Append("        \"port\": ").Append(Json.Quote(QuicBlockPort)).Append(",\n");
                sb.Append("        \"outboundTag\": \"block\"\n");
                sb.Append("      }\n");
            }

            sb.Append("    ]\n");
        }

        /// <summary>Whether IP range exceptions belong in the configuration: a non-empty IPv4
        /// snapshot, server exceptions enabled, and browser mode or a bound direct outbound.</summary>
        public static bool RangesBelongHere(ConnectionMode mode, bool bound,
                                            BypassRules rules, IpRangesSnapshot ranges)
        {
            // V4 must be non-null. An empty snapshot counts as having no ranges.
            return ranges != null && ranges.V4.Count > 0 && rules != null && rules.ServerEnabled
                   && (!(mode == ConnectionMode.FullTunnel) || bound);
        }

        private static void AppendIpRule(StringBuilder sb, string outboundTag,
                                         IList<string> networks, bool comma)
        {
            sb.Append("      {\n");
            sb.Append("        \"type\": \"field\",\n");
            sb.Append("        \"outboundTag\": ").Append(Json.Quote(outboundTag)).Append(",\n");
            sb.Append("        \"ip\": [");
            for (int i = 0; i < networks.Count; i++)
            {
                if (i > 0) { sb.Append(','); }
                // Entries are written between quotes without escaping, so they must be plain
                // network text.
                sb.Append('"').Append(networks[i]).Append('"');
            }
            sb.Append("]\n");
            sb.Append(comma ? "      },\n" : "      }\n");
        }

        private static void AppendDomainRule(StringBuilder sb, string outboundTag,
                                             IList<string> domains, bool comma)
        {
            sb.Append("      {\n");
            sb.Append("        \"type\": \"field\",\n");
            sb.Append("        \"outboundTag\": ").Append(Json.Quote(outboundTag)).Append(",\n");
            sb.Append("        \"domain\": [\n");
            for (int i = 0; i < domains.Count; i++)
            {
                // Each site is written with the domain: prefix, after BypassRules.CoreDomain
                // converts it to the core's form.
                sb.Append(Indent10).Append(Json.Quote("domain:" + BypassRules.CoreDomain(domains[i])));
                sb.Append(i == domains.Count - 1 ? "\n" : ",\n");
            }
            sb.Append("        ]\n");
            sb.Append(comma ? "      },\n" : "      }\n");
        }

        /// <summary>Whether the closing UDP/443 block rule belongs in the configuration: full
        /// mode, a bound direct outbound and active bypass sites.</summary>
        public static bool QuicBlockBelongsHere(ConnectionMode mode, bool bound,
                                                BypassRules rules)
        {
            // A null rules object gives false.
            if (mode != ConnectionMode.FullTunnel || !bound || rules == null)
            {
                return false;
            }
            IList<string> active = rules.ActiveSites;
            return active != null && active.Count > 0;
        }

        /// <summary>
        /// BitTorrent is blocked in full mode when the direct outbound is not bound.
        /// </summary>
        internal static bool TorrentBlockBelongsHere(ConnectionMode mode, bool bound)
        {
            // This is the exact opposite of the bound BitTorrent rule in full mode; in browser
            // mode neither the block rule nor the block outbound is written.
            return mode == ConnectionMode.FullTunnel && !bound;
        }

        private static string JoinPorts(IList<int> ports)
        {
            // Six characters per port covers five digits and a comma.
            StringBuilder sb = new StringBuilder(ports.Count * 6);
            for (int i = 0; i < ports.Count; i++)
            {
                if (i > 0) { sb.Append(','); }
                sb.Append(ports[i].ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>Whether a bypass site would cover one of the probe hosts.</summary>
        private static bool ProbeHostCouldBeBypassed(IList<string> sites)
        {
            if (sites == null)
            {
                return false;
            }
                foreach (string site in sites)
                {
                    if (DomainRuleCovers(site, "probe.service-check.example")
                        || DomainRuleCovers(site, "cp.cloudflare.com"))
                    {
                        return true;
                    }
                }
            return false;
        }

        private static bool DomainRuleCovers(string site, string host)
        {
            return BypassRules.RuleCovers(site, host);
        }
    }
}
