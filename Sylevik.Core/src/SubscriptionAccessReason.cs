namespace Sylevik.Core
{
    // Why the app treats the user as having no working subscription.
    public enum SubscriptionAccessReason
    {
        /// <summary>
        /// First member, so the zero value: an unset reason reads as None.
        /// </summary>
        None,
        TrialEnded,
        SubscriptionEnded,
        Suspended,
        DeviceLimit,
        UnsupportedClient,
        NoSubscription,
        TrialDisabled,
        Unknown,
    }
}
