namespace Sylevik.Core
{
    // How the wait for a new subscription's details ended.
    public enum SubscriptionRevisionWaitOutcome
    {
        /// <summary>
        /// Zero value: an unset wait outcome reads as NotNeeded.
        /// </summary>
        NotNeeded,
        Arrived,
        TimedOut,
        Cancelled
    }

    // What the new-account flow decides for an action.
    public enum NewAccountDecision
    {
        // An existing account: the action proceeds on its own terms.
        NoBarrier,

        Create,

        OwnEmail,

        NotOffered,
    }

    // Which step of the new-account flow is running.
    public enum NewAccountStep
    {
        Register,
        EmailCheck
    }

    // How a public-offer lookup ended.
    public enum PublicOfferStatus
    {
        /// <summary>
        /// Zero value: an unset status reads as Ok, not Failed.
        /// </summary>
        Ok,
        NotModified,
        Failed
    }
}
