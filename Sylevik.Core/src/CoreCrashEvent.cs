/*
 * Builds the data map of a core_crash event for either the core or the tunnel helper. Both go
 * through Common for the shared fields, and only the core adds its failure kind, crash site and
 * signature.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>The data of a core_crash event, for the core and for the tunnel helper.</summary>
    public static class CoreCrashEvent
    {
        public static Dictionary<string, string> CoreData(CoreFailKind kind, int? exitCode, bool duringConnect,
            string crashSite, string signature, bool otherVpn)
        {
            Dictionary<string, string> data = Common("core", exitCode, duringConnect, otherVpn);
            data["kind"] = Slug(kind.ToString());
            // Site and signature are left out, not written empty, when they are missing.
            if (!string.IsNullOrEmpty(crashSite)) data["site"] = crashSite;
            if (!string.IsNullOrEmpty(signature)) data["signature"] = signature;
            return data;
        }

        public static Dictionary<string, string> TunData(int? exitCode, bool duringConnect, bool otherVpn)
        {
            return Common("tun", exitCode, duringConnect, otherVpn);
        }

        private static Dictionary<string, string> Common(string component, int? exitCode, bool duringConnect, bool otherVpn)
        {
            // An exit code of 1 becomes "00000001" and -1 becomes "FFFFFFFF", because X8 prints
            // the int's two's-complement bits. A missing code gives "unknown".
            return new Dictionary<string, string>
            {
                { "component", component },
                // Exit codes read as eight hex digits, like the local log writes them.
                { "exit_code", exitCode.HasValue ? exitCode.Value.ToString("X8", CultureInfo.InvariantCulture) : "unknown" },
                { "during_connect", duringConnect ? "1" : "0" },
                { "other_vpn", otherVpn ? "1" : "0" },
            };
        }

        // An enum name in snake case: PortBusy → port_busy.
        internal static string Slug(string name)
        {
            StringBuilder sb = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                // Every capital after the first gets its own underscore, so IOError gives
                // i_o_error, and a one-word name is just lower-cased.
                if (char.IsUpper(c) && i > 0) sb.Append('_');
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
