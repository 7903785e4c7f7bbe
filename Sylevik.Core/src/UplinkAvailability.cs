using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Sylevik.Core
{
    /// <summary>
    /// Whether the computer has a real uplink: an adapter that is up, is neither loopback nor a
    /// tunnel, and has an IPv4 gateway. Without one, probing the internet is pointless.
    /// </summary>
    public static class UplinkAvailability
    {
        public static bool IsRealUplinkUp()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (IsRealUplink(nic)) return true;
            }
            return false;
        }

        internal static bool IsRealUplink(NetworkInterface nic)
        {
            if (nic.OperationalStatus != OperationalStatus.Up) return false;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) return false;
            try
            {
                foreach (GatewayIPAddressInformation gw in nic.GetIPProperties().GatewayAddresses)
                {
                    if (gw.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.Any.Equals(gw.Address))
                        return true;
                }
            }
            catch (NetworkInformationException) { }
            return false;
        }
    }
}
