using System;
using System.Globalization;
using System.Threading;

namespace Sylevik.Core {
    // Bounded watchdog for a posted UI work item. When the work has not finished
    // within the cap, a `ui_stall where=... ms=... entered=0|1` line is written;
    // `entered` reports whether the work item itself was reached. When a reported
    // stall later finishes, Done() writes the matching
    // `ui_stall_end where=... ms=...` line. Writer failures are swallowed.
    public sealed class UiStallWatch {
        public const int DefaultCapMs = 10000;
        private readonly string _where;
        private readonly Action<string> _log;
        /// <summary>
        /// Environment.TickCount wraps about every 24.9 days; the int subtraction in ElapsedMs
        /// still gives the right span below that, and a negative result is clamped to 0.
        /// </summary>
        private readonly int _postedTick;
        private bool _entered;
        private bool _finished;
        private bool _stallReported;
        private readonly object _sync = new object();
        private readonly ManualResetEvent _done = new ManualResetEvent(false);

        public UiStallWatch(string where, Action<string> log) {
            _where = string.IsNullOrEmpty(where) ? "unknown" : where;
            _log = log;
            _postedTick = Environment.TickCount;
        }

        // Ownership mark for the work item itself: call it as the deferred
        // delegate's first statement.
        public void Enter() { lock (_sync) _entered = true; }

        // Release the watchdog. Idempotent: exactly one caller wins.
        public void Done() {
            lock (_sync) {
                if (_finished) return;
                _finished = true;
                // A stall that was reported gets its closing line.
                if (_stallReported)
                    Write(EndLine(_where, ElapsedMs()));
            }
            _done.Set();
        }

        // Blocks until the work is done or the cap elapses. Returns true
        // when Done ran in time; false means the cap elapsed (the stall line
        // is already written).
        public bool Watch(int capMs) {
            // A negative cap is treated as 0.
            if (_done.WaitOne(Math.Max(0, capMs))) return true;
            lock (_sync) {
                // Done may have run between the timeout and this lock; then no stall is reported.
                if (_finished) return true;
                _stallReported = true;
                Write(StallLine(_where, ElapsedMs(), _entered));
            }
            return false;
        }

        public static string StallLine(string where, int ms, bool entered) {
            return "ui_stall where=" + where
                + " ms=" + ms.ToString(CultureInfo.InvariantCulture)
                + " entered=" + (entered ? "1" : "0");
        }

        public static string EndLine(string where, int ms) {
            return "ui_stall_end where=" + where
                + " ms=" + ms.ToString(CultureInfo.InvariantCulture);
        }

        int ElapsedMs() {
            int d = Environment.TickCount - _postedTick;
            return d < 0 ? 0 : d;
        }

        // Never lets the watchdog die on a writer failure.
        private void Write(string line) {
            var log = _log;
            if (log == null) return;
            try { log(line); } catch (Exception) { }
        }
    }
}
