using System;

namespace Sylevik.Core
{
    /// <summary>
    /// Which card explains a connect that tried every node and got nowhere: out of time, a key
    /// the nodes do not know yet, TLS being intercepted on this side, names that did not resolve,
    /// no network at all, or the plain "no node answered".
    /// </summary>
    public static class AllNodesFailedTextPolicy
    {
        /// <summary>
        /// TLS interception on the user's side (an antivirus or a filter opening TLS): with a
        /// trusted key, the network works and the nodes answer on TCP, yet every step's TLS was
        /// refused as invalid.
        /// </summary>
        public static bool TlsInterceptSide(string stop, string internetBy, FastCheckCounts screen,
            int realityInvalidSteps, int steps, bool keyTrusted)
        {
            // A circle cut short by the time budget did not see every node.
            if (string.Equals(stop, FailoverStopReasons.Budget, StringComparison.Ordinal)) return false;
            if (!keyTrusted || steps <= 0 || realityInvalidSteps < steps) return false;
            if (internetBy == null) return false;
            // Nodes that do not even answer on TCP point at the network, not at TLS.
            return screen == null || screen.Checked == 0 || screen.Ok > 0;
        }

        public static AllNodesFailedCard Choose(bool freshKey, string stop, bool dnsOnly, string internetBy,
            FastCheckCounts screen, int realityInvalidSteps, int steps, bool keyTrusted)
        {
            // A stop by the time budget left nodes untried, so no verdict about the nodes stands.
            if (string.Equals(stop, FailoverStopReasons.Budget, StringComparison.Ordinal)) return AllNodesFailedCard.Budget;
            if (freshKey && keyTrusted) return AllNodesFailedCard.FreshKey;
            if (TlsInterceptSide(stop, internetBy, screen, realityInvalidSteps, steps, keyTrusted)) return AllNodesFailedCard.TlsIntercept;
            if (dnsOnly) return AllNodesFailedCard.Dns;
            if (internetBy == null) return AllNodesFailedCard.Network;
            return AllNodesFailedCard.Default;
        }

        public static string CardLine(AllNodesFailedCard card)
        {
            string name;
            switch (card)
            {
                case AllNodesFailedCard.Network: name = "network"; break;
                case AllNodesFailedCard.Dns: name = "dns"; break;
                case AllNodesFailedCard.Budget: name = "budget"; break;
                case AllNodesFailedCard.FreshKey: name = "fresh_key"; break;
                case AllNodesFailedCard.TlsIntercept: name = "tls_intercept"; break;
                default: name = "default"; break;
            }
            return "all_nodes_failed_card card=" + name;
        }
    }
}
