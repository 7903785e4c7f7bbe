namespace Sylevik.Core
{
    /// <summary>
    /// The handoff the pass produced: the node to try now, how long it waited, the round it
    /// belongs to, and whether the pass was cancelled.
    /// </summary>
    public sealed class FastCheckStart
    {
        public FastCheckStart(VlessLink node, int waitedMs, FastCheckRound round, bool cancelled)
        {
            Node = node;
            // A negative wait is clamped, so -5 becomes 0 and WaitedMs is never below zero.
            WaitedMs = waitedMs < 0 ? 0 : waitedMs;
            Round = round;
            // Cancelled is stored independently of Node; nothing here ties it to a null node.
            Cancelled = cancelled;
        }

        /// <summary>The node to try now, or null when none was picked.</summary>
        public VlessLink Node { get; private set; }

        /// <summary>Wait spent before the node was picked; never negative.</summary>
        public int WaitedMs { get; private set; }

        /// <summary>The round this start belongs to.</summary>
        public FastCheckRound Round { get; private set; }

        /// <summary>True when the pass was cancelled before it could pick a node.</summary>
        public bool Cancelled { get; private set; }
    }
}
