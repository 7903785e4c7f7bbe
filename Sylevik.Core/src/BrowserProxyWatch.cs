using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace Sylevik.Core
{
    /// <summary>
    /// Watches, tick by tick, whether the browsers use our proxy in browser-only mode. One tick
    /// can catch a burst of direct connections (sites on the bypass list go direct), so only
    /// several ticks in a row without a single proxied connection count as a bypass.
    /// </summary>
    public sealed class BrowserProxyWatch
    {
        /// <summary>
        /// Ticks in a row with browser traffic but none through us before a bypass is suspected.
        /// </summary>
        public const int TicksToSuspect = 3;

        /// <summary>
        /// Image names of the browsers watched, lower case without ".exe".
        /// </summary>
        private static readonly string[] BrowserProcesses =
        {
            "chrome", "msedge", "firefox", "browser", "opera", "brave", "vivaldi", "iexplore",
        };

        public int Streak { get; private set; }

        /// <summary>
        /// A browser used our proxy at least once this session.
        /// </summary>
        public bool EverSawProxy { get; private set; }

        public void Reset()
        {
            Streak = 0;
            EverSawProxy = false;
        }

        /// <summary>
        /// Fine as soon as a browser talks to our port; Bypassing after enough ticks of browser
        /// traffic that all went direct; Unknown while it cannot tell (no sample, no browser
        /// traffic, or a streak still building).
        /// </summary>
        public BrowserProxyVerdict Observe(BrowserProxySample sample)
        {
            if (sample == null) return BrowserProxyVerdict.Unknown;
            if (sample.ViaProxy > 0)
            {
                EverSawProxy = true;
                Streak = 0;
                return BrowserProxyVerdict.Fine;
            }
            if (sample.Direct == 0) return BrowserProxyVerdict.Unknown;
            Streak++;
            return Streak >= TicksToSuspect ? BrowserProxyVerdict.Bypassing : BrowserProxyVerdict.Unknown;
        }

        /// <summary>
        /// Counts the browsers' established connections: to our HTTP port on loopback, or to any
        /// address outside this machine.
        /// </summary>
        public static BrowserProxySample Summarize(IList<TcpTable.Connection> connections,
            IDictionary<int, string> processNames, int httpPort)
        {
            int viaProxy = 0, direct = 0;
            var browsers = new List<string>();
            if (connections == null || processNames == null) return new BrowserProxySample(0, 0, browsers);
            foreach (TcpTable.Connection c in connections)
            {
                string name;
                if (c == null || !processNames.TryGetValue(c.OwnerPid, out name) || !IsBrowser(name)) continue;
                if (IPAddress.IsLoopback(c.RemoteAddress))
                {
                    if (c.RemotePort != httpPort) continue;
                    viaProxy++;
                }
                else direct++;
                string clean = Normalize(name);
                if (!browsers.Contains(clean)) browsers.Add(clean);
            }
            return new BrowserProxySample(viaProxy, direct, browsers);
        }

        public static string Describe(BrowserProxySample sample, int streak)
        {
            if (sample == null) return "sample=none streak=" + streak.ToString(CultureInfo.InvariantCulture);
            return "browsers=" + (sample.Browsers.Count == 0 ? "-" : string.Join(",", sample.Browsers))
                + " direct=" + sample.Direct.ToString(CultureInfo.InvariantCulture)
                + " proxy=" + sample.ViaProxy.ToString(CultureInfo.InvariantCulture)
                + " streak=" + streak.ToString(CultureInfo.InvariantCulture);
        }

        private static bool IsBrowser(string processName)
        {
            return Array.IndexOf(BrowserProcesses, Normalize(processName)) >= 0;
        }

        private static string Normalize(string processName)
        {
            string name = (processName ?? string.Empty).Trim().ToLowerInvariant();
            return name.EndsWith(".exe", StringComparison.Ordinal) ? name.Substring(0, name.Length - 4) : name;
        }
    }
}
