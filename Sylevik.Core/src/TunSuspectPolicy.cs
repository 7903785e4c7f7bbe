using System;

namespace Sylevik.Core
{
    /// <summary>
    /// When the idle helper is no longer trusted for reuse: a failure that points at the tunnel
    /// layer itself rather than at the node or the network.
    /// </summary>
    public static class TunSuspectPolicy
    {
        /// <summary>
        /// Tunnel-layer health failures in a row that make the helper suspect.
        /// </summary>
        public const int HealthFailuresToSuspect = 2;

        /// <summary>
        /// All nodes failed while the internet worked directly, and every failure was a tunnel
        /// failure (its name says "tunnel"): the nodes are fine, our tunnel is not.
        /// </summary>
        public static bool AllNodesFailedMakesSuspect(VerdictTally tally, string internetDirect)
        {
            if (tally == null || tally.Total == 0 || internetDirect != "1") return false;
            foreach (string kind in tally.Kinds)
                if (kind.IndexOf("tunnel", StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        public static bool HealthCheckMakesSuspect(HealthTickVerdict verdict, int tunnelFailures)
        {
            return verdict == HealthTickVerdict.TunnelFail && tunnelFailures >= HealthFailuresToSuspect;
        }

        /// <summary>
        /// Sources that say something about the tunnel itself, a resume with the session attached
        /// among them. A network change is tracked on its own, and a TCP failure of the health
        /// check is the node's.
        /// </summary>
        public static bool IsSuspect(TunSuspectSource source)
        {
            switch (source)
            {
                case TunSuspectSource.NetworkChanged:
                case TunSuspectSource.HealthCheckTcp:
                    return false;
                default:
                    return true;
            }
        }
    }
}
