using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Sylevik.Core
{
    // Planning from the addresses the connect attempt resolved itself.
    public sealed partial class NetworkRoutes
    {
        /// <summary>
        /// Backend addresses worked out next to a node result, picked up by PrepareForDial.
        /// </summary>
        private static readonly ConditionalWeakTable<NodeAddressResult, IDictionary<string, IList<string>>> ApiBypassFor =
            new ConditionalWeakTable<NodeAddressResult, IDictionary<string, IList<string>>>();

        /// <summary>
        /// The node's addresses as they will be dialled: IPv4 only, without repeats. The backend
        /// hosts' addresses are remembered with the result so that PrepareForDial can keep them
        /// outside the tunnel, except our own probe's addresses, which must cross it.
        /// </summary>
        public static NodeAddressResult PreparationAddresses(NodeAddressResult node, string[] serviceHosts,
            IList<string> ownedProbeIps, Func<string, IList<string>> serviceIpsOf)
        {
            if (node == null) throw new NetworkRoutesException("адрес сервера не определён");
            var ips = new List<string>();
            foreach (string ip in node.Ips)
                if (IsIpv4Literal(ip) && !ips.Contains(ip)) ips.Add(ip);
            if (ips.Count == 0) throw new NetworkRoutesException("у сервера нет адреса IPv4");
            var result = new NodeAddressResult(ips, node.Source, node.SystemNote, node.ElapsedMs);
            var byHost = new Dictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase);
            if (serviceHosts != null && serviceIpsOf != null)
            {
                foreach (string host in serviceHosts)
                {
                    if (string.IsNullOrEmpty(host) || byHost.ContainsKey(host)) continue;
                    IList<string> known;
                    try { known = serviceIpsOf(host); }
                    catch (NetworkRoutesException) { continue; }
                    var keep = new List<string>();
                    foreach (string ip in known ?? new List<string>())
                        if (IsIpv4Literal(ip) && (ownedProbeIps == null || !ownedProbeIps.Contains(ip)))
                            keep.Add(ip);
                    if (keep.Count > 0) byHost[host] = keep;
                }
            }
            ApiBypassFor.Add(result, byHost);
            return result;
        }

        /// <summary>
        /// The plan for dialling these addresses over the current physical default route.
        /// </summary>
        public static TunnelPlan PrepareForDial(NodeAddressResult resolved)
        {
            if (resolved == null || resolved.Ips.Count == 0)
                throw new NetworkRoutesException("адрес сервера не определён");
            ThrowIfOtherVpn();
            NetRoute route = FindDefaultRoute();
            if (route == null) throw new NetworkRoutesException("нет маршрута по умолчанию");
            return PrepareForDialWith(resolved, route);
        }

        /// <summary>
        /// The plan over a given physical default route, with the backend addresses remembered
        /// for this result.
        /// </summary>
        internal static TunnelPlan PrepareForDialWith(NodeAddressResult resolved, NetRoute route)
        {
            IDictionary<string, IList<string>> byHost;
            ApiBypassFor.TryGetValue(resolved, out byHost);
            return Publish(resolved.Ips, byHost, route);
        }

        /// <summary>
        /// Plans a tunnel from an address resolution made for this attempt, after putting back any
        /// snapshot a previous session left. Backend hosts keep their addresses outside the tunnel,
        /// except addresses of our own probe, which must cross it.
        /// </summary>
        public TunnelPlan Prepare(string serverHost, IList<string> serviceHosts, IList<string> ownedProbeIps,
            TunnelAddressResolution resolved)
        {
            ClearWarnings();
            RestorePendingOrThrow();
            var ips = new List<string>();
            if (resolved != null && resolved.ServerIps != null)
                foreach (string ip in resolved.ServerIps)
                    if (IsIpv4Literal(ip) && !ips.Contains(ip)) ips.Add(ip);
            if (ips.Count == 0) ips.AddRange(ResolveServerAddresses(serverHost));
            NetRoute route = FindDefaultRoute();
            if (route == null) throw new NetworkRoutesException("нет маршрута по умолчанию");
            var byHost = new Dictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase);
            if (resolved != null && resolved.ApiBypassByHost != null)
            {
                foreach (KeyValuePair<string, List<string>> pair in resolved.ApiBypassByHost)
                {
                    if (serviceHosts != null && !Contains(serviceHosts, pair.Key)) continue;
                    var keep = new List<string>();
                    foreach (string ip in pair.Value ?? new List<string>())
                        if (IsIpv4Literal(ip) && (ownedProbeIps == null || !ownedProbeIps.Contains(ip))) keep.Add(ip);
                    if (keep.Count > 0) byHost[pair.Key] = keep;
                }
            }
            if (resolved != null && resolved.Warnings != null)
                foreach (string warning in resolved.Warnings) AddWarning(warning);
            return Publish(ips, byHost, route);
        }

        private static bool Contains(IList<string> hosts, string host)
        {
            foreach (string h in hosts)
                if (string.Equals(h, host, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
