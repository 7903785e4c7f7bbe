using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// A core that crashes on its own is restarted quietly, but at most MaxRestarts times in a
    /// sliding window, so a core that keeps crashing does not restart forever.
    /// </summary>
    public sealed class CorePanicRestartPolicy
    {
        public const int MaxRestarts = 6;
        public static readonly TimeSpan Window = TimeSpan.FromSeconds(600);

        readonly List<DateTime> _restarts = new List<DateTime>();

        /// <summary>Counts a restart and says whether it may happen; a refused one is not counted.</summary>
        public bool RegisterAndAllow(DateTime nowUtc)
        {
            Prune(nowUtc);
            if (_restarts.Count >= MaxRestarts) return false;
            _restarts.Add(nowUtc);
            return true;
        }

        public int CountInWindow(DateTime nowUtc)
        {
            Prune(nowUtc);
            return _restarts.Count;
        }

        void Prune(DateTime nowUtc)
        {
            _restarts.RemoveAll(at => nowUtc - at >= Window);
        }
    }
}
