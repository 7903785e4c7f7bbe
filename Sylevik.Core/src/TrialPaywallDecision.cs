namespace Sylevik.Core
{
    /// <summary>Whether the trial paywall opens now, only counts as shown, waits, or stays shut; and where it leads.</summary>
    public sealed class TrialPaywallDecision
    {
        public TrialPaywallDecision(TrialPaywallVerdict verdict, TrialPaywallTarget target, string source)
        {
            Verdict = verdict;
            Target = target;
            Source = source;
        }

        public TrialPaywallVerdict Verdict { get; private set; }
        public TrialPaywallTarget Target { get; private set; }
        // Why it counts as shown without opening (for the log).
        public string Source { get; private set; }
    }
}
