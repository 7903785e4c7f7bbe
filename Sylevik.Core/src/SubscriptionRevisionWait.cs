using System;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// Waits until the panel has issued the subscription: the revision that the heartbeat reports
    /// turns from 0 to a number. An unknown revision (null, no heartbeat answer yet) is not waited for.
    /// </summary>
    public sealed class SubscriptionRevisionWait
    {
        public const int PollMs = 250;

        public Func<int?> SubRev { get; set; }
        public Func<bool> Cancelled { get; set; }
        /// <summary>Called once when waiting starts.</summary>
        public Action Waiting { get; set; }

        public SubscriptionRevisionWaitOutcome Run(int timeoutMs)
        {
            if (!IsZero()) return SubscriptionRevisionWaitOutcome.NotNeeded;
            Waiting?.Invoke();
            int started = Environment.TickCount;
            while (true)
            {
                if (Cancelled != null && Cancelled()) return SubscriptionRevisionWaitOutcome.Cancelled;
                if (!IsZero()) return SubscriptionRevisionWaitOutcome.Arrived;
                int left = timeoutMs - unchecked(Environment.TickCount - started);
                if (left <= 0) return SubscriptionRevisionWaitOutcome.TimedOut;
                Thread.Sleep(Math.Min(PollMs, left));
            }
        }

        private bool IsZero()
        {
            int? rev = SubRev == null ? null : SubRev();
            return rev.HasValue && rev.Value == 0;
        }
    }
}
