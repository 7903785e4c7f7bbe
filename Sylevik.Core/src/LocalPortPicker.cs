using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Sylevik.Core
{
    /// <summary>
    /// The candidate pairs for the core's two local listeners. The default pair comes first; each
    /// further candidate sits two ports higher, so a pair taken by another program is stepped over
    /// as a whole.
    /// </summary>
    public static class LocalPortPicker
    {
        public const int CandidateCount = 8;

        // The ports of XrayConfigBuilder.SocksPort and HttpPort (10808, 10809), written out so the
        // picker does not depend on the config builder.
        static LocalPortPair _default = new LocalPortPair(10808, 10809);

        /// <summary>The pair used when nothing was picked; never null.</summary>
        public static LocalPortPair Default
        {
            get { return _default; }
            set { _default = value ?? new LocalPortPair(10808, 10809); }
        }

        /// <summary>The default pair and the shifted pairs after it, in picking order.</summary>
        public static IList<LocalPortPair> Candidates
        {
            get
            {
                var pairs = new List<LocalPortPair>(CandidateCount);
                LocalPortPair first = Default;
                for (int i = 0; i < CandidateCount; i++)
                {
                    int socks = first.Socks + 2 * i;
                    int http = first.Http + 2 * i;
                    if (socks > 65535 || http > 65535) break;
                    pairs.Add(new LocalPortPair(socks, http));
                }
                return new ReadOnlyCollection<LocalPortPair>(pairs);
            }
        }

        /// <summary>The first candidate with neither port known to be busy; null when all are.</summary>
        public static LocalPortPair NextFree(IList<LocalPortPair> candidates, int[] busy)
        {
            if (candidates == null) return null;
            foreach (LocalPortPair pair in candidates)
            {
                if (pair != null && !IsBusy(busy, pair.Socks) && !IsBusy(busy, pair.Http)) return pair;
            }
            return null;
        }

        /// <summary>The busy set with one more port; the original array is left as it was.</summary>
        public static int[] WithBusy(int[] busy, int port)
        {
            int[] current = busy ?? new int[0];
            if (port <= 0 || port > 65535 || IsBusy(current, port)) return current;
            int[] grown = new int[current.Length + 1];
            Array.Copy(current, grown, current.Length);
            grown[current.Length] = port;
            return grown;
        }

        /// <summary>
        /// A busy port during a connect gets one repick per connect, and only when a free pair other
        /// than the one just taken exists.
        /// </summary>
        public static bool ShouldRepick(bool portBusy, bool repickUsed, LocalPorts taken, LocalPortPair next)
        {
            if (!portBusy || repickUsed || next == null) return false;
            return taken == null || taken.Socks != next.Socks || taken.Http != next.Http;
        }

        /// <summary>The port of `next` in the role the busy port had in `taken` (SOCKS or HTTP).</summary>
        public static int CounterpartPort(LocalPortPair taken, int busyPort, LocalPortPair next)
        {
            if (next == null) return 0;
            return taken != null && taken.Http == busyPort ? next.Http : next.Socks;
        }

        static bool IsBusy(int[] busy, int port)
        {
            if (busy == null) return false;
            foreach (int b in busy) if (b == port) return true;
            return false;
        }
    }
}
