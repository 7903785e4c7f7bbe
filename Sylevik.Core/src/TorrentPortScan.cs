using System;
using System.Collections.Generic;
using System.IO;

namespace Sylevik.Core
{
    /// <summary>
    /// Finds the ports torrent clients listen on. Peers connect to those ports from outside, which
    /// only works when the client's traffic leaves directly instead of through the VPN.
    /// </summary>
    public static class TorrentPortScan
    {
        /// <summary>
        /// At most this many ports go into one routing rule.
        /// </summary>
        public const int MaxRulePorts = 32;

        /// <summary>
        /// Image names of common torrent clients, lower case without ".exe".
        /// </summary>
        private static readonly string[] Clients =
        {
            "qbittorrent", "utorrent", "bittorrent", "transmission-qt", "transmission-daemon",
            "deluge", "deluged", "tixati", "biglybt", "azureus", "vuze", "frostwire", "picotorrent",
            "mediaget", "torrent",
        };

        /// <summary>
        /// Process names for the tunnel helper's direct rule, with ".exe".
        /// </summary>
        public static IList<string> ProcessRuleNames()
        {
            var names = new List<string>();
            foreach (string client in Clients) names.Add(client + ".exe");
            return names;
        }

        /// <summary>
        /// Non-loopback TCP and UDP ports held by torrent client processes, sorted, without
        /// repeats.
        /// </summary>
        public static IList<int> CollectPorts(IList<ListeningPortRow> tcp, IList<ListeningPortRow> udp,
            IDictionary<int, string> processNames)
        {
            var ports = new SortedSet<int>();
            if (processNames == null) return new List<int>();
            foreach (IList<ListeningPortRow> rows in new[] { tcp, udp })
            {
                if (rows == null) continue;
                foreach (ListeningPortRow row in rows)
                {
                    if (row == null || row.Loopback || row.OwnerPid <= 0) continue;
                    string name;
                    if (!processNames.TryGetValue(row.OwnerPid, out name) || !IsClient(name)) continue;
                    if (row.Port > 0 && row.Port <= 65535) ports.Add(row.Port);
                }
            }
            return new List<int>(ports);
        }

        /// <summary>
        /// The ports as a rule may carry them: valid, sorted, without repeats, at most
        /// <see cref="MaxRulePorts"/>. Null gives an empty list.
        /// </summary>
        public static IList<int> RulePorts(IList<int> ports)
        {
            var set = new SortedSet<int>();
            if (ports != null)
                foreach (int port in ports)
                    if (port > 0 && port <= 65535) set.Add(port);
            var list = new List<int>();
            foreach (int port in set)
            {
                if (list.Count >= MaxRulePorts) break;
                list.Add(port);
            }
            return list;
        }

        internal static bool IsClient(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return false;
            string name = Path.GetFileNameWithoutExtension(processName.Trim()).ToLowerInvariant();
            return Array.IndexOf(Clients, name) >= 0;
        }
    }
}
