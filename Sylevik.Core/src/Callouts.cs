namespace Sylevik.Core
{
    // Which plans screen a trial callout should open.
    public enum TrialPaywallTarget
    {
        Plans,
        Offer
    }

    // Whether a trial callout opens, and why not when it doesn't.
    public enum TrialPaywallVerdict
    {
        /// <summary>
        /// Zero value: an unset verdict reads as None.
        /// </summary>
        None,
        Open,
        Counted,
        Deferred,
        Unavailable
    }
}
