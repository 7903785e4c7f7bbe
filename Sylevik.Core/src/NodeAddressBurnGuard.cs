using System;
using System.Collections.Generic;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// Before a node is burned for a failed check, asks whether it was dialled on an address it
    /// no longer has. The system resolver and a second opinion are asked with the tunnel out of
    /// the way; when both agree the node moved, the new addresses are pinned for this attempt and
    /// the same node is tried again instead of being burned. Each host gets one such check per
    /// attempt.
    /// </summary>
    public sealed class NodeAddressBurnGuard
    {
        public const string SourceMovedBack = "moved_back";

        readonly HashSet<string> _checked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <param name="link">The node whose check failed.</param>
        /// <param name="dialed">The address the failed step dialled; null when no address was pinned.</param>
        /// <param name="addresses">The attempt's addresses; a move is pinned there.</param>
        /// <param name="detach">Takes the tunnel down so lookups leave on the real network; false when the attempt went stale.</param>
        /// <param name="resolve">The system resolver.</param>
        /// <param name="secondOpinion">The independent resolver (DNS over HTTPS).</param>
        /// <param name="settleMs">How long the network gets to settle after the detach.</param>
        /// <param name="waitedMs">Time spent, to be kept out of the circle's clock.</param>
        /// <returns>The move to retry on, or null when the node stays burned.</returns>
        public StaleAddressMove Check(VlessLink link, string dialed, AttemptAddresses addresses,
            Func<bool> detach, Func<string, IList<string>> resolve, Func<string, IList<string>> secondOpinion,
            int settleMs, out int waitedMs)
        {
            waitedMs = 0;
            if (link == null || string.IsNullOrEmpty(link.Host) || !NodeAddressLookup.IsUsable(dialed)) return null;
            string host = link.Host.Trim();
            string entryKey = FailoverPolicy.NodeKey(link);
            lock (_checked)
            {
                if (!_checked.Add(host)) return null;
            }
            int started = Environment.TickCount;
            try
            {
                // A step that dialled an address taken from a move hint goes back to where the node
                // was before the hint.
                string from = addresses == null ? null : addresses.MoveBackFor(host, dialed);
                if (from != null)
                {
                    var back = new List<string> { from };
                    addresses.NoteMoved(host, back, SourceMovedBack, dialed, entryKey);
                    return new StaleAddressMove(back, SourceMovedBack, true);
                }
                if (detach != null && !detach()) return null;
                if (settleMs > 0) Thread.Sleep(Math.Min(settleMs, NodeAddressDrift.BurnGuardRaceCapMs));
                StaleAddressAnswer answer = Ask(host, resolve, secondOpinion);
                var live = new List<string> { dialed.Trim() };
                DriftResult result = NodeAddressDrift.Judge(live, answer.System, answer.Doh);
                if (!NodeAddressDrift.IsMoved(result)) return null;
                // Both answers left the dialled address: the system answer is preferred when it has one.
                bool fromSystem = answer.System.Count > 0;
                IList<string> moved = fromSystem ? answer.System : answer.Doh;
                string source = fromSystem ? NodeAddressLookup.SourceSystem : NodeAddressLookup.SourceDoh;
                if (addresses != null) addresses.NoteMoved(host, moved, source, dialed, entryKey);
                return new StaleAddressMove(new List<string>(moved), source, false);
            }
            finally
            {
                int spent = Environment.TickCount - started;
                waitedMs = spent < 0 ? 0 : spent;
            }
        }

        /// <summary>Both resolvers at once, each given at most the race cap; a silent one answers empty.</summary>
        static StaleAddressAnswer Ask(string host, Func<string, IList<string>> resolve, Func<string, IList<string>> secondOpinion)
        {
            int started = Environment.TickCount;
            IList<string>[] answers = new IList<string>[2];
            var done = new[] { new ManualResetEvent(false), new ManualResetEvent(false) };
            Func<string, IList<string>>[] lookups = { resolve, secondOpinion };
            for (int i = 0; i < 2; i++)
            {
                int slot = i;
                if (lookups[slot] == null) { done[slot].Set(); continue; }
                ThreadPool.QueueUserWorkItem(delegate
                {
                    IList<string> ips = null;
                    try { ips = lookups[slot](host); } catch (Exception) { }
                    lock (answers) answers[slot] = Usable(ips);
                    try { done[slot].Set(); } catch (ObjectDisposedException) { }
                });
            }
            foreach (ManualResetEvent e in done)
            {
                int left = NodeAddressDrift.BurnGuardRaceCapMs - (Environment.TickCount - started);
                e.WaitOne(left > 0 ? left : 0);
            }
            lock (answers)
                return new StaleAddressAnswer(answers[0], answers[1], Environment.TickCount - started);
        }

        static IList<string> Usable(IList<string> ips)
        {
            var usable = new List<string>();
            if (ips == null) return usable;
            foreach (string ip in ips)
                if (NodeAddressLookup.IsUsable(ip) && !usable.Contains(ip.Trim())) usable.Add(ip.Trim());
            return usable;
        }
    }
}
