namespace Sylevik.Core
{
    /// <summary>
    /// How long a detached tunnel helper may idle as a spare, and how long its stop may take.
    /// </summary>
    public static class TunIdlePolicy
    {
        /// <summary>
        /// A spare unused this long is stopped.
        /// </summary>
        public const int IdleStopMs = 5 * 60 * 1000;
        /// <summary>
        /// A helper with routes attached gets time to take its adapter down in order.
        /// </summary>
        public const int AttachedGracefulMs = 4500;
        public const int IdleGracefulMs = 1500;
        public const int DefaultForceWaitMs = 5000;
        public const int FastForceWaitMs = 2000;

        public static bool ShouldStopIdle(int idleMs)
        {
            return idleMs >= IdleStopMs;
        }

        /// <summary>
        /// The fast path does not wait for a graceful end at all.
        /// </summary>
        public static int GracefulStopMs(bool fast, bool idleProven)
        {
            if (fast) return 0;
            return idleProven ? IdleGracefulMs : AttachedGracefulMs;
        }

        public static int ForceWaitMs(bool fast)
        {
            return fast ? FastForceWaitMs : DefaultForceWaitMs;
        }
    }
}
