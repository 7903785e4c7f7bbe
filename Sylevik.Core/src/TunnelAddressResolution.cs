using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Sylevik.Core
{
    /// <summary>
    /// The addresses a tunnel is prepared for: the node's own addresses with where they came from
    /// (the fields of a <see cref="NodeAddressResult"/>), plus the addresses of each API host that
    /// must bypass the tunnel and the warnings met while collecting them.
    /// </summary>
    public sealed class TunnelAddressResolution
    {
        public TunnelAddressResolution(List<string> serverIps,
            List<KeyValuePair<string, List<string>>> apiBypassByHost,
            IList<string> warnings, string serverSource, string serverSystemNote)
        {
            // Copies, so later changes to the caller's lists do not show here.
            ServerIps = new List<string>(serverIps ?? new List<string>());
            ApiBypassByHost = new List<KeyValuePair<string, List<string>>>();
            if (apiBypassByHost != null)
            {
                foreach (KeyValuePair<string, List<string>> entry in apiBypassByHost)
                {
                    ApiBypassByHost.Add(new KeyValuePair<string, List<string>>(entry.Key,
                        new List<string>(entry.Value ?? new List<string>())));
                }
            }
            Warnings = new ReadOnlyCollection<string>(new List<string>(warnings ?? new List<string>()));
            ServerSource = serverSource ?? NodeAddressLookup.SourceSystem;
            ServerSystemNote = serverSystemNote;
        }

        /// <summary>The node's addresses; the first is the one dialled.</summary>
        public List<string> ServerIps { get; private set; }
        /// <summary>API host and its addresses, one entry per host, in the order the hosts were asked.</summary>
        public List<KeyValuePair<string, List<string>>> ApiBypassByHost { get; private set; }
        public ReadOnlyCollection<string> Warnings { get; private set; }
        /// <summary>Where the node's addresses came from (<see cref="NodeAddressResult.Source"/>).</summary>
        public string ServerSource { get; private set; }
        /// <summary>What the system resolver said when another source gave the address.</summary>
        public string ServerSystemNote { get; private set; }

        /// <summary>
        /// A node lookup alone is a resolution with no API hosts to bypass and no warnings. The
        /// lookup itself is kept, so converting back gives that same result while the server
        /// addresses are unchanged: the route planner keys what it learned on that instance.
        /// </summary>
        public static implicit operator TunnelAddressResolution(NodeAddressResult node)
        {
            if (node == null) return null;
            var resolution = new TunnelAddressResolution(new List<string>(node.Ips), null, null, node.Source, node.SystemNote);
            resolution._node = node;
            return resolution;
        }

        /// <summary>The server part of a resolution as a node lookup result.</summary>
        public static implicit operator NodeAddressResult(TunnelAddressResolution resolution)
        {
            if (resolution == null) return null;
            if (resolution._node != null && SameAddresses(resolution._node.Ips, resolution.ServerIps)) return resolution._node;
            return new NodeAddressResult(resolution.ServerIps, resolution.ServerSource, resolution.ServerSystemNote, 0);
        }

        NodeAddressResult _node;

        static bool SameAddresses(IList<string> a, IList<string> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
    }
}
