using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// What the full tunnel will change, worked out before anything is changed: the server's
    /// addresses, which stay outside the tunnel, the backend addresses that bypass it, and the
    /// physical default route they leave through. The epoch ties a later Attach to this plan.
    /// </summary>
    public sealed class TunnelPlan
    {
        internal TunnelPlan(int epoch, IList<string> serverIps, IDictionary<string, IList<string>> apiBypassByHost,
            NetRoute defaultRoute)
        {
            Epoch = epoch;
            ServerIps = new List<string>(serverIps).AsReadOnly();
            DefaultRoute = defaultRoute;
            var byHost = new Dictionary<string, IList<string>>();
            var all = new List<string>();
            if (apiBypassByHost != null)
            {
                foreach (KeyValuePair<string, IList<string>> pair in apiBypassByHost)
                {
                    var ips = new List<string>();
                    foreach (string ip in pair.Value)
                    {
                        // A backend address that is also the server is already routed outside.
                        if (ServerIps.Contains(ip) || ips.Contains(ip)) continue;
                        ips.Add(ip);
                        if (!all.Contains(ip)) all.Add(ip);
                    }
                    if (ips.Count > 0) byHost[pair.Key] = ips.AsReadOnly();
                }
            }
            ApiBypassByHost = byHost;
            ApiBypassIps = all.AsReadOnly();
        }

        public int Epoch { get; private set; }

        /// <summary>
        /// Every IPv4 address of the server; the first one is dialled.
        /// </summary>
        public IList<string> ServerIps { get; private set; }

        public string DialAddress { get { return ServerIps.Count > 0 ? ServerIps[0] : null; } }

        public IList<string> ApiBypassIps { get; private set; }

        internal IDictionary<string, IList<string>> ApiBypassByHost { get; private set; }

        public NetRoute DefaultRoute { get; private set; }

        public int PhysicalInterfaceIndex { get { return DefaultRoute == null ? 0 : DefaultRoute.InterfaceIndex; } }
    }
}
