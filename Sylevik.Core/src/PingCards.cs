using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Sylevik.Core
{
    /// <summary>
    /// The physical network cards ("card adapters") and their IPv4 addresses. Pings and probes bind
    /// to these addresses so they leave through the card and not through a running tunnel.
    /// </summary>
    public static class PingCards
    {
        // Name or description parts of virtual adapters: our own and other tunnels, VPN clients,
        // virtual machines and the loopback.
        private static readonly string[] VirtualMarks =
        {
            "wintun", "sylevik", "tap-", "tap windows", "tun", "vpn", "wireguard", "openvpn",
            "virtual", "vmware", "virtualbox", "hyper-v", "vethernet", "loopback", "pseudo",
            "teredo", "isatap", "docker", "bluetooth",
        };

        /// <summary>
        /// IPv4 addresses of every up card adapter, in the order the system lists them. An adapter
        /// that can't be read is skipped.
        /// </summary>
        public static IList<IPAddress> Read()
        {
            List<IPAddress> sources = new List<IPAddress>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (nic.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }
                    IPInterfaceProperties props = nic.GetIPProperties();
                    List<IPAddress> addresses = new List<IPAddress>();
                    foreach (UnicastIPAddressInformation unicast in props.UnicastAddresses)
                    {
                        addresses.Add(unicast.Address);
                    }
                    int gateways = 0;
                    foreach (GatewayIPAddressInformation gateway in props.GatewayAddresses)
                    {
                        if (gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(IPAddress.Any))
                        {
                            gateways++;
                        }
                    }
                    PingCardAdapter adapter = new PingCardAdapter(nic.Name, nic.Description,
                        (int)nic.NetworkInterfaceType, true, gateways, addresses);
                    if (!IsCardAdapter(adapter))
                    {
                        continue;
                    }
                    foreach (IPAddress address in addresses)
                    {
                        if (IsUsableV4(address) && !sources.Contains(address))
                        {
                            sources.Add(address);
                        }
                    }
                }
                catch (Exception)
                {
                    // One unreadable adapter does not hide the others.
                }
            }
            return sources;
        }

        /// <summary>
        /// An up Ethernet, Wi-Fi or modem adapter that is not virtual by name and has a usable
        /// IPv4 address.
        /// </summary>
        public static bool IsCardAdapter(PingCardAdapter adapter)
        {
            if (adapter == null || !adapter.Up)
            {
                return false;
            }
            NetworkInterfaceType type = (NetworkInterfaceType)adapter.InterfaceType;
            if (type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel)
            {
                return false;
            }
            string text = (adapter.Name + " " + adapter.Description).ToLowerInvariant();
            foreach (string mark in VirtualMarks)
            {
                if (text.IndexOf(mark, StringComparison.Ordinal) >= 0)
                {
                    return false;
                }
            }
            foreach (IPAddress address in adapter.Addresses)
            {
                if (IsUsableV4(address))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsUsableV4(IPAddress address)
        {
            if (address == null || address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
            {
                return false;
            }
            byte[] b = address.GetAddressBytes();
            // 169.254/16 is the address a card gives itself without DHCP: no route out.
            return !(b[0] == 169 && b[1] == 254) && !(b[0] == 0);
        }
    }
}
