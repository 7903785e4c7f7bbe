namespace Sylevik.Core
{
    /// <summary>
    /// Whether the next full tunnel can reuse the helper left idle by the last one. Reuse saves
    /// the slow adapter setup but is allowed only for a proven, healthy spare that was started
    /// with the same SOCKS port and direct rules.
    /// </summary>
    public static class TunReusePolicy
    {
        public static TunReuseVerdict Decide(TunReuseInput input)
        {
            if (input == null) return Recreate("no_input", false);
            bool alive = input.ProcessAlive;
            switch (input.State)
            {
                case TunSessionState.IdleProven: break;
                case TunSessionState.Starting: return Recreate("state_starting", alive);
                case TunSessionState.Attached: return Recreate("state_attached", alive);
                default: return Recreate("state_none", alive);
            }
            if (!alive) return Recreate("process_dead", false);
            if (input.Suspect) return Recreate("suspect", true);
            if (input.ResumedSinceDetach) return Recreate("resumed", true);
            if (input.IdleTimeoutMs > 0 && input.IdleMs >= input.IdleTimeoutMs) return Recreate("idle_timeout", true);
            if (input.ProcessSocksPort != input.WantedSocksPort) return Recreate("socks_port_changed", true);
            if (!string.Equals(input.ProcessDirectSignature ?? "none", input.WantedDirectSignature ?? "none"))
                return Recreate("direct_rules_changed", true);
            if (input.ProvenInterfaceIndex <= 0) return Recreate("adapter_not_proven", true);
            if (!input.AdapterUp) return Recreate("adapter_down", true);
            return new TunReuseVerdict(TunReuseDecision.Reuse, "idle_proven", false);
        }

        private static TunReuseVerdict Recreate(string reason, bool stopBeforeStart)
        {
            return new TunReuseVerdict(TunReuseDecision.Recreate, reason, stopBeforeStart);
        }
    }
}
