using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Processes whose traffic the tunnel helper sends straight out of the physical interface
    /// instead of into the VPN (torrent clients and the apps the server list names).
    /// </summary>
    public sealed class TunDirectRules
    {
        private static readonly TunDirectRules NoRules = new TunDirectRules(0, null);

        public TunDirectRules(int interfaceIndex, List<string> processNames)
        {
            InterfaceIndex = interfaceIndex;
            var names = new List<string>();
            if (processNames != null)
            {
                foreach (string raw in processNames)
                {
                    if (string.IsNullOrEmpty(raw)) continue;
                    string name = raw.Trim();
                    if (name.Length == 0) continue;
                    // Names are compared without case, so one spelling of each is kept.
                    bool seen = false;
                    foreach (string kept in names)
                        if (string.Equals(kept, name, StringComparison.OrdinalIgnoreCase)) { seen = true; break; }
                    if (!seen) names.Add(name);
                }
            }
            ProcessNames = names.AsReadOnly();
        }

        /// <summary>
        /// No direct rules: the helper sends everything into the VPN.
        /// </summary>
        public static TunDirectRules None { get { return NoRules; } }

        public int InterfaceIndex { get; private set; }

        public IList<string> ProcessNames { get; private set; }

        /// <summary>
        /// Rules need an interface to leave through and at least one process.
        /// </summary>
        public bool Active { get { return InterfaceIndex > 0 && ProcessNames.Count > 0; } }

        /// <summary>
        /// Equal for rules that make the helper behave the same, so a running helper can be
        /// reused only when its signature matches, e.g. "if=12;qbittorrent.exe,utorrent.exe".
        /// </summary>
        public string Signature()
        {
            if (!Active) return "none";
            var sorted = new List<string>();
            foreach (string name in ProcessNames) sorted.Add(name.ToLowerInvariant());
            sorted.Sort(StringComparer.Ordinal);
            return "if=" + InterfaceIndex.ToString(CultureInfo.InvariantCulture) + ";" + string.Join(",", sorted);
        }
    }
}
