using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>One network adapter as the uplink watch sees it.</summary>
    public sealed class UplinkNic
    {
        public UplinkNic(int index, bool up, List<string> ipv4, bool hasGateway, bool ownTunnel)
        {
            Index = index;
            Up = up;
            Ipv4 = ipv4 ?? new List<string>();
            HasGateway = hasGateway;
            OwnTunnel = ownTunnel;
        }

        public int Index { get; private set; }
        public bool Up { get; private set; }
        public List<string> Ipv4 { get; private set; }
        public bool HasGateway { get; private set; }
        /// <summary>The adapter of our own tunnel, which is never an uplink.</summary>
        public bool OwnTunnel { get; private set; }
    }
}
