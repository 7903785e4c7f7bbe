using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// When a system proxy left behind is ours and dead: it points at this machine and nobody
    /// listens there, so every browser request fails until it is turned off.
    /// </summary>
    public static class ProxyRepairPolicy
    {
        /// <summary>
        /// A proxy server on loopback ("127.0.0.1:10809", "localhost:10809", or the http= part of
        /// a per-scheme list). Only our core listens there.
        /// </summary>
        public static bool IsOurProxy(string server)
        {
            return PortOf(server) > 0;
        }

        /// <summary>
        /// Turn it off when it is on, ours, nobody listens, and no core of ours runs that could
        /// still be opening the port.
        /// </summary>
        public static bool ShouldTurnOff(int enable, string server, bool listening, bool coreRunning)
        {
            return enable != 0 && IsOurProxy(server) && !listening && !coreRunning;
        }

        /// <summary>
        /// The loopback port of the proxy server, or 0 when it is not a loopback server.
        /// </summary>
        internal static int PortOf(string server)
        {
            if (string.IsNullOrEmpty(server)) return 0;
            foreach (string raw in server.Split(';'))
            {
                string part = raw.Trim();
                int eq = part.IndexOf('=');
                // A per-scheme list names the scheme before "="; only http and https count.
                if (eq >= 0)
                {
                    string scheme = part.Substring(0, eq).Trim().ToLowerInvariant();
                    if (scheme != "http" && scheme != "https") continue;
                    part = part.Substring(eq + 1).Trim();
                }
                if (part.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) part = part.Substring(7);
                int colon = part.LastIndexOf(':');
                if (colon <= 0) continue;
                string host = part.Substring(0, colon);
                int port;
                if (!int.TryParse(part.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)) continue;
                if (port <= 0 || port > 65535) continue;
                if (host == "127.0.0.1" || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return port;
            }
            return 0;
        }
    }
}
