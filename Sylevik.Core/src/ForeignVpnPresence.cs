using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Sylevik.Core
{
    /// <summary>
    /// Whether another VPN's adapter is up next to ours. Crash reports carry it, because a foreign
    /// tunnel is the most common reason our core or tunnel dies without a fault of its own.
    /// </summary>
    public static class ForeignVpnPresence
    {
        public sealed class Verdict
        {
            public Verdict()
            {
                Names = new List<string>();
            }

            public Verdict(IList<string> names)
            {
                Names = new List<string>(names ?? new List<string>()).AsReadOnly();
            }

            public bool Present { get { return Names.Count > 0; } }

            /// <summary>
            /// The names of the foreign adapters that are up.
            /// </summary>
            public IList<string> Names { get; private set; }
        }

        /// <summary>
        /// A foreign tunnel adapter that is up, by the rules of ForeignSoftware; our own adapter
        /// and the one the marker names do not count.
        /// </summary>
        public static Verdict Inspect(IList<TunProcess.AdapterCandidate> candidates, string ownMarker)
        {
            var names = new List<string>();
            if (candidates != null)
                foreach (TunProcess.AdapterCandidate c in candidates)
                    if (c.Status == OperationalStatus.Up && ForeignSoftware.IsForeignTunnelAdapter(c, ownMarker))
                        names.Add(c.Name);
            return new Verdict(names);
        }

        /// <summary>
        /// Adapters that are tunnels by their kind: point-to-point links (the built-in VPN client)
        /// and tunnel interfaces.
        /// </summary>
        public static bool IsForeign(TunProcess.AdapterCandidate adapter)
        {
            return adapter != null
                && (adapter.Type == NetworkInterfaceType.Ppp || adapter.Type == NetworkInterfaceType.Tunnel);
        }

        /// <summary>
        /// Our own adapter from an earlier version, which the marker names.
        /// </summary>
        public static bool IsOwnStale(TunProcess.AdapterCandidate adapter, string ownMarker)
        {
            return adapter != null && !string.IsNullOrEmpty(ownMarker)
                && string.Equals(adapter.Name, ownMarker.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The marker's adapter name, or null when there is none or it cannot be read.
        /// </summary>
        public static string SafeReadMarker()
        {
            try { return LegacyTunOwnership.ReadMarker(); }
            catch (Exception) { return null; }
        }

        public static string Wire(bool present)
        {
            return present ? "1" : "0";
        }

        /// <summary>
        /// " other_vpn_if=Name1,Name2", or empty when none is up.
        /// </summary>
        public static string LogSuffix(Verdict verdict)
        {
            if (verdict == null || !verdict.Present) return string.Empty;
            var clean = new List<string>();
            foreach (string name in verdict.Names) clean.Add(name.Replace(' ', '_'));
            return " other_vpn_if=" + string.Join(",", clean);
        }
    }
}
