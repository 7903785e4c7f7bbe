using System;

namespace Sylevik.Core
{
    /// <summary>
    /// The wait after a connect that ended in "no internet": each tick probes the direct path and
    /// reconnects once the probe shows a network again.
    /// </summary>
    public static class NoInternetRetryPolicy
    {
        /// <summary>
        /// One entry per attempt (1-based); later attempts repeat the last entry, the 30 s the
        /// retry timer is created with.
        /// </summary>
        private static readonly int[] DelaysMs = { 10000, 20000, 30000 };

        /// <summary>
        /// From this attempt on a tick reconnects even without a passing probe, so a probe that
        /// keeps failing (a network that blocks only the probe hosts) cannot hold the wait forever.
        /// </summary>
        public const int BlindRetryAttempt = 6;

        /// <summary>Delay in ms before the given 1-based attempt's tick.</summary>
        public static int DelayMs(int attempt)
        {
            if (attempt < 1) attempt = 1;
            return attempt <= DelaysMs.Length ? DelaysMs[attempt - 1] : DelaysMs[DelaysMs.Length - 1];
        }

        /// <summary>
        /// Whether the tick of `attempt` starts a reconnect: a passing probe always does; a failed
        /// or skipped (null) probe only once the attempts reach BlindRetryAttempt.
        /// </summary>
        public static bool ShouldReconnect(bool? probeOk, int attempt)
        {
            return probeOk == true || attempt >= BlindRetryAttempt;
        }
    }
}
