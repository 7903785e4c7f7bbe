using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The time after a payment or a granted trial in which the subscription is expected to be
    /// issued: while it is open, an "activating" answer is waited out instead of failing the
    /// connect. Times are <see cref="System.Environment.TickCount"/> values.
    /// </summary>
    public sealed class SubscriptionActivationWindow
    {
        /// <summary>How long the window stays open.</summary>
        public const int WindowMs = 180000;

        private readonly object _sync = new object();
        private bool _open;
        private int _openedTick;
        private string _reason;

        /// <summary>Why the window was opened last (<c>payment</c>, <c>trial</c>); null before.</summary>
        public string Reason { get { lock (_sync) return _reason; } }

        /// <summary>Opens (or restarts) the window; returns the log line.</summary>
        public string Open(int nowTick, string reason)
        {
            lock (_sync)
            {
                _open = true;
                _openedTick = nowTick;
                _reason = reason;
            }
            return "sub_activation open reason=" + (reason ?? "-")
                + " window_ms=" + WindowMs.ToString(CultureInfo.InvariantCulture);
        }

        public bool IsOpen(int nowTick)
        {
            lock (_sync)
            {
                // Tick subtraction stays right across the wrap of TickCount.
                return _open && unchecked(nowTick - _openedTick) < WindowMs;
            }
        }

        public void Close()
        {
            lock (_sync) _open = false;
        }
    }
}
