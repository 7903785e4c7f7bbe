using System.Collections.Generic;
using System.Net;

namespace Sylevik.Core
{
    /// <summary>
    /// The facts of one network adapter that PingCards.IsCardAdapter judges.
    /// </summary>
    public sealed class PingCardAdapter
    {
        public PingCardAdapter(string name, string description, int interfaceType, bool up, int gatewayCount,
            List<IPAddress> addresses)
        {
            Name = name ?? string.Empty;
            Description = description ?? string.Empty;
            InterfaceType = interfaceType;
            Up = up;
            GatewayCount = gatewayCount;
            Addresses = addresses ?? new List<IPAddress>();
        }

        public string Name { get; private set; }

        public string Description { get; private set; }

        /// <summary>The NetworkInterfaceType value as an int.</summary>
        public int InterfaceType { get; private set; }

        public bool Up { get; private set; }

        /// <summary>IPv4 gateways of the adapter; 0 when the caller did not read them.</summary>
        public int GatewayCount { get; private set; }

        public List<IPAddress> Addresses { get; private set; }
    }
}
