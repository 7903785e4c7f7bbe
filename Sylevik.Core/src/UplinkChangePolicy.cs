using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Decides whether a burst of network events changed the uplink: the physical default route
    /// (interface, gateway, address) is compared before and after.
    /// </summary>
    public static class UplinkChangePolicy
    {
        /// <summary>The identity of a default route; null when there is none.</summary>
        public static string Signature(NetRoute route)
        {
            if (route == null) return null;
            return "if=" + route.InterfaceIndex.ToString(CultureInfo.InvariantCulture)
                + " gw=" + (route.Gateway ?? string.Empty)
                + " addr=" + (route.InterfaceAddress ?? string.Empty);
        }

        /// <summary>
        /// A real change needs a baseline, a reading, and a difference between them. A difference
        /// seen while the program itself is changing the network (NetworkTransition) is its own.
        /// </summary>
        public static bool IsRealChange(string previous, string current)
        {
            if (previous == null || current == null) return false;
            if (string.Equals(previous, current, StringComparison.Ordinal)) return false;
            return !NetworkTransition.Active;
        }
    }
}
