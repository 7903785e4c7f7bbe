using System;

namespace Sylevik.Core
{
    /// <summary>
    /// Announces that the API bypass of a host was rolled back, so the owner of the routes can
    /// remove that host's bypass routes.
    /// </summary>
    public static class ApiBypassMonitor
    {
        /// <summary>Raised with the host whose bypass was rolled back.</summary>
        public static event Action<string> RolledBack;

        internal static void Announce(string host)
        {
            Action<string> handler = RolledBack;
            if (handler != null)
            {
                handler(host);
            }
        }
    }
}
