/*
 * Records which of four repair steps succeeded and combines them into one Success flag and a log
 * summary. A null tunnel result counts as both tunnel steps failed, and a summary reads like
 * "core=ok tun=failed routes_dns=failed proxy=ok".
 */
namespace Sylevik.App
{
    internal sealed class NetworkRepairOutcome
    {
        public readonly bool CoreStopped;
        public readonly bool TunnelStopped;
        public readonly bool RoutesRestored;
        public readonly bool ProxyRestored;

        public NetworkRepairOutcome(
            bool coreStopped,
            TunnelCleanupResult tunnel,
            bool proxyRestored)
        {
            CoreStopped = coreStopped;
            TunnelStopped = tunnel != null && tunnel.ProcessStopped;
            RoutesRestored = tunnel != null && tunnel.RoutesRestored;
            ProxyRestored = proxyRestored;
        }

        public bool Success
        {
            get
            {
                return CoreStopped && TunnelStopped && RoutesRestored && ProxyRestored;
            }
        }

        public string Summary()
        {
            return "core=" + Word(CoreStopped)
                + " tun=" + Word(TunnelStopped)
                + " routes_dns=" + Word(RoutesRestored)
                + " proxy=" + Word(ProxyRestored);
        }

        private static string Word(bool ok) { return ok ? "ok" : "failed"; }
    }
}
