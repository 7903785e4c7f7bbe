using System;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// The pause between the polls of a subscription that is still activating. Wake ends the
    /// current (or the next) pause early, for instance when a payment has just come through; the
    /// cancel check is polled so a stale attempt stops waiting promptly.
    /// </summary>
    public sealed class ActivationPause
    {
        const int CancelPollMs = 200;
        readonly AutoResetEvent _wake = new AutoResetEvent(false);

        public void Sleep(int ms, Func<bool> cancelled)
        {
            int deadline = Environment.TickCount + Math.Max(0, ms);
            while (true)
            {
                if (cancelled != null && cancelled()) return;
                int left = deadline - Environment.TickCount;
                if (left <= 0) return;
                if (_wake.WaitOne(Math.Min(left, CancelPollMs))) return;
            }
        }

        public void Wake()
        {
            _wake.Set();
        }
    }
}
