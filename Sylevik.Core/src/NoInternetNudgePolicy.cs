using System;

namespace Sylevik.Core
{
    /// <summary>
    /// An uplink change (cable in, Wi-Fi joined) during a wait for the network brings the next
    /// retry forward. Nudges are spaced so a flapping adapter cannot turn the wait into a storm
    /// of retries.
    /// </summary>
    public static class NoInternetNudgePolicy
    {
        /// <summary>The delay of a nudge when nothing was tried recently.</summary>
        public const int NudgeDelayMs = 2000;

        /// <summary>A full retry or a nudge within this window pushes the nudge back to its end.</summary>
        public const int MinSpacingMs = 15000;

        /// <summary>
        /// Delay in ms for a retry brought forward by an uplink change. Both arguments are the ms
        /// since the last full retry and since the last nudge; -1 means never.
        /// </summary>
        public static int DelayForUplinkChange(int msSinceFullRetry, int msSinceNudge)
        {
            int delay = NudgeDelayMs;
            // The most recent of the two decides how long the nudge still has to wait; a value of
            // -1 (never) leaves the plain delay.
            if (msSinceFullRetry >= 0 && msSinceFullRetry < MinSpacingMs)
                delay = Math.Max(delay, MinSpacingMs - msSinceFullRetry);
            if (msSinceNudge >= 0 && msSinceNudge < MinSpacingMs)
                delay = Math.Max(delay, MinSpacingMs - msSinceNudge);
            return delay;
        }

        /// <summary>A nudge applies only when it would fire sooner than the tick already scheduled.</summary>
        public static bool ShouldNudge(int msUntilScheduledTick, int nudgeDelayMs)
        {
            return nudgeDelayMs < msUntilScheduledTick;
        }
    }
}
