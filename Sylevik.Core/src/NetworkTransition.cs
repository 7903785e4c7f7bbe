using System;

namespace Sylevik.Core
{
    /// <summary>
    /// Marks a span in which the program itself is changing the network (starting a connect,
    /// moving to a node's new address, taking the tunnel down). Network events inside the span
    /// are the program's own doing, and the uplink watch does not take them for a new uplink.
    /// </summary>
    public static class NetworkTransition
    {
        static readonly object Sync = new object();
        static int _untilTick;
        static bool _marked;

        /// <summary>Starts or extends the span to ms from now; a shorter mark never cuts a longer one.</summary>
        public static void Mark(int ms)
        {
            if (ms <= 0) return;
            int until = Environment.TickCount + ms;
            lock (Sync)
            {
                if (!_marked || until - _untilTick > 0) _untilTick = until;
                _marked = true;
            }
        }

        /// <summary>A marked span is still running.</summary>
        internal static bool Active
        {
            get
            {
                lock (Sync) return _marked && _untilTick - Environment.TickCount > 0;
            }
        }
    }
}
