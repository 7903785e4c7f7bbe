namespace Sylevik.Core
{
    // Which notice the tray shows.
    public enum TrayNoticeKind
    {
        /// <summary>
        /// Zero value: an unset notice kind reads as None.
        /// </summary>
        None,
        Support,
        Offer,
        TrialLastDay,
        TrialEnded,
        SubscriptionExpiring,
        SubscriptionEnded,
        EmailGate,
    }

    // Where clicking a tray notice leads.
    public enum TrayNoticeTarget
    {
        /// <summary>
        /// Zero value: an unset target opens MainWindow.
        /// </summary>
        MainWindow,
        Support,
        Offer,
        Plans,
        TrialPaywall,
        EmailGate,
    }

    // Which subscription notice is shown.
    public enum ServiceNoticeKind
    {
        /// <summary>
        /// Zero value: an unset kind reads as SubscriptionExpiring.
        /// </summary>
        SubscriptionExpiring,
        SubscriptionEnded,
        // The trial is ending (heartbeat kind "trial").
        Trial,
    }
}
