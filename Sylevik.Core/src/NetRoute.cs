namespace Sylevik.Core
{
    /// <summary>
    /// One IPv4 route: destination prefix, next hop and the interface it leaves through. The
    /// default route also carries the interface's own address, which the core binds its direct
    /// outbound to.
    /// </summary>
    public sealed class NetRoute
    {
        public NetRoute(string destination, int prefixLength, string gateway, int interfaceIndex,
            string interfaceAddress, int metric)
        {
            Destination = destination ?? string.Empty;
            PrefixLength = prefixLength;
            Gateway = gateway ?? string.Empty;
            InterfaceIndex = interfaceIndex;
            InterfaceAddress = interfaceAddress;
            Metric = metric;
        }

        public string Destination { get; private set; }

        public int PrefixLength { get; private set; }

        /// <summary>
        /// The next hop; "0.0.0.0" or empty for an on-link route.
        /// </summary>
        public string Gateway { get; private set; }

        public int InterfaceIndex { get; private set; }

        /// <summary>
        /// The first IPv4 address of the interface, or null when it has none or was not read.
        /// </summary>
        public string InterfaceAddress { get; private set; }

        public int Metric { get; private set; }

        public override string ToString()
        {
            return Destination + "/" + PrefixLength + " via " + (Gateway.Length == 0 ? "on-link" : Gateway)
                + " if=" + InterfaceIndex + " metric=" + Metric;
        }
    }
}
