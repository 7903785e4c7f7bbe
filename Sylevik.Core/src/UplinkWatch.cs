using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// While the full tunnel runs, checks that the adapter the session was built on is still the
    /// uplink it was: present, up, with a gateway and with the same address.
    /// </summary>
    public static class UplinkWatch
    {
        /// <summary>Why the session's uplink changed, or null when it did not.</summary>
        public static string Verdict(int index, string address, IList<UplinkNic> nics)
        {
            if (nics == null) return null;
            UplinkNic nic = null;
            foreach (UplinkNic n in nics)
            {
                if (n != null && !n.OwnTunnel && n.Index == index) { nic = n; break; }
            }
            if (nic == null) return "gone";
            if (!nic.Up) return "down";
            if (!nic.HasGateway) return "no_gateway";
            if (!string.IsNullOrEmpty(address)
                && !nic.Ipv4.Exists(ip => string.Equals(ip, address.Trim(), StringComparison.OrdinalIgnoreCase)))
                return "address";
            return null;
        }
    }
}
