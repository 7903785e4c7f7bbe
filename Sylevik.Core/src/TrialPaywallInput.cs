using System;

namespace Sylevik.Core
{
    /// <summary>
    /// The facts TrialNoticePolicy.Paywall weighs before the paywall opens at the end of a trial:
    /// the account and its key, what was already shown, and what else is on screen now.
    /// </summary>
    public sealed class TrialPaywallInput
    {
        /// <summary>Account status from /me.</summary>
        public string Status { get; set; }

        public DateTime? ExpireAtUtc { get; set; }

        /// <summary>The trial notice key of the current subscription period.</summary>
        public long? Key { get; set; }

        public TrialNoticeMarks Marks { get; set; }

        /// <summary>The user entered a subscription link by hand.</summary>
        public bool ManualKey { get; set; }

        public bool Preview { get; set; }

        /// <summary>The paywall's block was already seen for this key.</summary>
        public bool BlockSeen { get; set; }

        public bool StartupOfferSettled { get; set; }

        public bool StartupOfferShown { get; set; }

        public bool PaymentOpen { get; set; }

        /// <summary>A payment is pending with the server.</summary>
        public bool OutstandingPayment { get; set; }

        public bool OfferFormOpen { get; set; }

        public bool DialogOpen { get; set; }

        public bool UpdateInFlight { get; set; }

        public bool WindowVisible { get; set; }

        public bool Connecting { get; set; }

        /// <summary>A live offer could be shown instead of the plain plans.</summary>
        public bool OfferLive { get; set; }
    }
}
