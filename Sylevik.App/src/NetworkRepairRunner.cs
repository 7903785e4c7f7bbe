/*
 * Runs the three repair callbacks and packs their results into a NetworkRepairOutcome. A step that
 * throws keeps its failed default and is reported by phase name and exception type name.
 */
using System;

namespace Sylevik.App
{
    // Repair runs every independent step in order and reports its own failures.
    //
    // Tunnel first, then core, then proxy: if one step throws, the remaining steps still get
    // their chance.
    internal static class NetworkRepairRunner
    {
        public static NetworkRepairOutcome Run(
            Func<TunnelCleanupResult> tunnel,
            Func<bool> core,
            Func<bool> proxy,
            Action<string> failure)
        {
            // These defaults are the failed readings, and a null tunnel result makes both tunnel
            // fields false in the outcome.
            TunnelCleanupResult tunnelCleanup = null;
            bool coreStopped = false;
            bool proxyRestored = false;

            try { tunnelCleanup = tunnel(); }
            catch (Exception ex) { Report(failure, "tunnel", ex); }

            try { coreStopped = core(); }
            catch (Exception ex) { Report(failure, "core", ex); }

            try { proxyRestored = proxy(); }
            catch (Exception ex) { Report(failure, "proxy", ex); }

            return new NetworkRepairOutcome(coreStopped, tunnelCleanup, proxyRestored);
        }

        private static void Report(Action<string> failure, string phase, Exception ex)
        {
            // Any exception from the failure callback is swallowed and a null callback is skipped,
            // so reporting cannot stop the later steps.
            try
            {
                if (failure != null)
                {
                    failure(phase + " " + ex.GetType().Name);
                }
            }
            catch (Exception) { }
        }
    }

    internal sealed class TunnelCleanupResult
    {
        /// <summary>
        /// Both fields start true, so a result reads as failed only where the cleanup set a field
        /// to false.
        /// </summary>
        public bool ProcessStopped = true;
        public bool RoutesRestored = true;
        public bool Success { get { return ProcessStopped && RoutesRestored; } }
    }
}
