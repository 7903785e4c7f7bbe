namespace Sylevik.Core
{
    // Subscription notice kinds as they are named on the wire.
    public static class SubNoticeKinds
    {
        /// <summary>
        /// Wire names: the receiving side matches on these exact strings.
        /// </summary>
        public const string TrialLastDay = "trial_last_day";
        public const string TrialEnded = "trial_ended";
        public const string PaidSoon = "paid_soon";
        public const string PaidLastDay = "paid_last_day";
        public const string PaidEnded = "paid_ended";
    }
}
