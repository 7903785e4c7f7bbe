namespace Sylevik.Core
{
    // How a referral-screen request ended.
    public enum ReferralClaimKind
    {
        Ok,

        // The server refused the code.
        Rejected,

        Unavailable // server/network unreachable — the window still holds what was typed
    }

    // Bounds the referral screen holds its data to.
    public static class ReferralLimits
    {
        /// <summary>
        /// 16384 is 16 * 1024.
        /// </summary>
        public const int BodyMax = 16384;
        public const int UrlMax = 512;
        /// <summary>
        /// 999999 is the largest six-digit number.
        /// </summary>
        public const int CountMax = 999999;
        public const int InviterDaysMax = 365;
        public const int InputMax = 200;
        /// <summary>
        /// Counted in seconds, as Retry-After is, 86400 is one day.
        /// </summary>
        public const int RetryAfterMax = 86400;
    }
}
