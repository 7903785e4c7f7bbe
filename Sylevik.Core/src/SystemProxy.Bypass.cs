using System.Collections.Generic;
using System.Text;

namespace Sylevik.Core
{
    // The bypass list of the browser-only proxy, made from the user's rules.
    public sealed partial class SystemProxy
    {
        /// <summary>
        /// Windows keeps at most about this many characters of the proxy bypass list; sites past
        /// it are cut.
        /// </summary>
        public const int MaxOverrideChars = 2048;

        /// <summary>
        /// Turns the proxy on for our HTTP inbound. Local addresses and the rules' sites bypass it.
        /// </summary>
        public void Enable(BypassRules rules)
        {
            int cut;
            Apply(BuildOverride(rules, out cut));
        }

        /// <summary>
        /// How many of the rules' sites do not fit into the bypass list.
        /// </summary>
        public static int OverrideCutCount(BypassRules rules)
        {
            int cut;
            BuildOverride(rules, out cut);
            return cut;
        }

        internal static string BuildOverride(BypassRules rules, out int cut)
        {
            cut = 0;
            var sb = new StringBuilder("<local>");
            IList<string> sites = rules == null ? null : rules.ActiveSitesExceptKept;
            if (sites == null) return sb.ToString();
            foreach (string site in sites)
            {
                if (string.IsNullOrEmpty(site)) continue;
                // A site covers its subdomains too; a zone is matched by its subdomains only.
                string bare = site.TrimStart('*', '.');
                string entry = BypassRules.IsZone(site) ? ";*." + bare : ";" + bare + ";*." + bare;
                if (sb.Length + entry.Length > MaxOverrideChars) { cut++; continue; }
                sb.Append(entry);
            }
            return sb.ToString();
        }
    }
}
