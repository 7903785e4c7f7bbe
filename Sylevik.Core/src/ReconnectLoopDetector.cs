using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Sees reconnect loops: sessions that keep coming up and dropping again, or attempts that keep
    /// failing, Threshold times within the window. A detected loop is reported once, and the next
    /// start should try another node. A session that holds longer than the window ends the loop.
    /// </summary>
    public sealed class ReconnectLoopDetector
    {
        public const int Threshold = 3;
        public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

        /// <summary>What a newly detected loop looked like.</summary>
        public sealed class LoopReport
        {
            public LoopReport(int count, int avgUptimeS)
            {
                Count = count;
                AvgUptimeS = avgUptimeS;
            }

            /// <summary>Reconnects and failed attempts in the window.</summary>
            public int Count { get; private set; }
            /// <summary>Average life of the sessions lost in the window, in whole seconds; 0 if none.</summary>
            public int AvgUptimeS { get; private set; }
        }

        sealed class Entry
        {
            public DateTime At;
            public int? UptimeS;
        }

        readonly List<Entry> _events = new List<Entry>();
        readonly List<Entry> _losses = new List<Entry>();
        DateTime? _connectedAt;
        bool _reported;

        /// <summary>Set when a loop is reported; cleared once a start has moved to another node.</summary>
        public bool PreferDifferentNode { get; private set; }

        public void OnVerifiedConnect(DateTime nowUtc)
        {
            _connectedAt = nowUtc;
        }

        /// <summary>A verified session ended. One that outlived the window ends any loop.</summary>
        public void OnConnectionLost(DateTime nowUtc)
        {
            if (_connectedAt == null) return;
            TimeSpan held = nowUtc - _connectedAt.Value;
            _connectedAt = null;
            if (held > Window)
            {
                _events.Clear();
                _losses.Clear();
                _reported = false;
                PreferDifferentNode = false;
                return;
            }
            _losses.Add(new Entry { At = nowUtc, UptimeS = Math.Max(0, (int)held.TotalSeconds) });
        }

        /// <summary>An automatic reconnect after a lost session; a report when this makes a loop.</summary>
        public LoopReport RegisterAutoReconnect(DateTime nowUtc)
        {
            Prune(nowUtc);
            // The uptime of the loss just before this reconnect, if one is known.
            int? uptime = null;
            if (_losses.Count > 0)
            {
                Entry last = _losses[_losses.Count - 1];
                if (!_events.Exists(e => e.UptimeS.HasValue && e.At >= last.At)) uptime = last.UptimeS;
            }
            _events.Add(new Entry { At = nowUtc, UptimeS = uptime });
            return ReportIfLoop();
        }

        /// <summary>A connect attempt that failed; a report when this makes a loop.</summary>
        public LoopReport RegisterFailedAttempt(DateTime nowUtc)
        {
            Prune(nowUtc);
            _events.Add(new Entry { At = nowUtc });
            return ReportIfLoop();
        }

        public int CountInWindow(DateTime nowUtc)
        {
            Prune(nowUtc);
            return _events.Count;
        }

        public bool LoopActive(DateTime nowUtc)
        {
            return CountInWindow(nowUtc) >= Threshold;
        }

        /// <summary>Live sessions (not failed attempts) dropped Threshold times within the window.</summary>
        public bool LiveLossLoopActive(DateTime nowUtc)
        {
            Prune(nowUtc);
            return _losses.Count >= Threshold;
        }

        /// <summary>A start went to another node: the loop's request for one is served.</summary>
        public void NodeSwitched()
        {
            PreferDifferentNode = false;
        }

        LoopReport ReportIfLoop()
        {
            if (_events.Count < Threshold || _reported) return null;
            _reported = true;
            PreferDifferentNode = true;
            int sum = 0, n = 0;
            foreach (Entry e in _events)
            {
                if (!e.UptimeS.HasValue) continue;
                sum += e.UptimeS.Value;
                n++;
            }
            return new LoopReport(_events.Count, n == 0 ? 0 : sum / n);
        }

        void Prune(DateTime nowUtc)
        {
            _events.RemoveAll(e => nowUtc - e.At > Window);
            _losses.RemoveAll(e => nowUtc - e.At > Window);
            // A loop that fell apart may be reported again when it comes back.
            if (_events.Count < Threshold) _reported = false;
        }
    }
}
