using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Sylevik.Core
{
    /// <summary>
    /// The uplink reading while the program sits disconnected and idle: the set of real uplink
    /// adapters and their addresses, read from the adapters alone, with no route table query.
    /// </summary>
    public static class IdleUplink
    {
        /// <summary>
        /// The idle reading is used only while disconnected, before the idle period ended and a
        /// route baseline exists, and while no retry is waiting on the network.
        /// </summary>
        public static bool Applies(bool disconnected, bool idleOver, bool hasRouteBaseline,
            bool noInternetWaiting, bool reconnecting)
        {
            return disconnected && !idleOver && !hasRouteBaseline && !noInternetWaiting && !reconnecting;
        }

        /// <summary>"index:address" of each real uplink, sorted; empty when there is none.</summary>
        public static string Read()
        {
            var parts = new List<string>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!UplinkAvailability.IsRealUplink(nic)) continue;
                string index = "?";
                string address = string.Empty;
                try
                {
                    IPInterfaceProperties props = nic.GetIPProperties();
                    index = props.GetIPv4Properties().Index.ToString(CultureInfo.InvariantCulture);
                    foreach (UnicastIPAddressInformation a in props.UnicastAddresses)
                    {
                        if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        address = a.Address.ToString();
                        break;
                    }
                }
                catch (NetworkInformationException) { }
                catch (NotImplementedException) { }
                parts.Add(index + ":" + address);
            }
            parts.Sort(StringComparer.Ordinal);
            return string.Join(",", parts.ToArray());
        }
    }
}
