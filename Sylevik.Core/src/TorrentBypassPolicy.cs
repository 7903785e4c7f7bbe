using System.Net;
using System.Net.Sockets;

namespace Sylevik.Core
{
    /// <summary>
    /// Where traffic that goes around the full tunnel (torrents, bypassed sites and ranges)
    /// leaves: bound to the physical interface, so it does not fall back into the tunnel.
    /// Outside full tunnel nothing needs binding.
    /// </summary>
    public static class TorrentBypassPolicy
    {
        /// <summary>
        /// The IPv4 address of the physical interface to send direct traffic from; null outside
        /// full tunnel or without a usable address.
        /// </summary>
        public static string SendThroughAddress(ConnectionMode mode, string interfaceAddress)
        {
            if (mode != ConnectionMode.FullTunnel || string.IsNullOrEmpty(interfaceAddress))
            {
                return null;
            }
            IPAddress address;
            if (!IPAddress.TryParse(interfaceAddress.Trim(), out address)
                || address.AddressFamily != AddressFamily.InterNetwork
                || IPAddress.Any.Equals(address) || IPAddress.IsLoopback(address))
            {
                return null;
            }
            return address.ToString();
        }

        /// <summary>
        /// The interface index the direct outbound binds to; 0 (unbound) outside full tunnel,
        /// without a send address or without a positive index.
        /// </summary>
        public static int DirectInterfaceIndex(ConnectionMode mode, string interfaceAddress, int physicalInterfaceIndex)
        {
            if (physicalInterfaceIndex <= 0 || SendThroughAddress(mode, interfaceAddress) == null)
            {
                return 0;
            }
            return physicalInterfaceIndex;
        }
    }
}
