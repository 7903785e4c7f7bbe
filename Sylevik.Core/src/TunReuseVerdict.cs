namespace Sylevik.Core
{
    /// <summary>
    /// Reuse the idle helper and its adapter, or start afresh; a helper that is still running is
    /// then stopped first.
    /// </summary>
    public sealed class TunReuseVerdict
    {
        public TunReuseVerdict(TunReuseDecision decision, string reason, bool stopBeforeStart)
        {
            Decision = decision;
            Reason = reason ?? string.Empty;
            // Only a recreate stops anything.
            StopBeforeStart = decision == TunReuseDecision.Recreate && stopBeforeStart;
        }

        public TunReuseDecision Decision { get; private set; }

        public bool Reuse { get { return Decision == TunReuseDecision.Reuse; } }

        public string Reason { get; private set; }

        public bool StopBeforeStart { get; private set; }

        public string Summary()
        {
            return "decision=" + (Reuse ? "reuse" : "recreate") + " reason=" + Reason
                + (StopBeforeStart ? " stop_first=1" : string.Empty);
        }
    }
}
