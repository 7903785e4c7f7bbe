using System;

namespace Sylevik.Core
{
    /// <summary>
    /// When the heartbeat should ask the server to hold its answer until something changes (a long
    /// wait instead of the next beat): while the user pays, looks at plans or chats with support,
    /// while the access is about to end or just ended, or when the server asks for it.
    /// </summary>
    public static class HeartbeatWaitPolicy
    {
        public const int AfterPaymentMs = 10 * 60 * 1000;
        public const int ExpiringSeconds = 15 * 60;
        public const int ExpiredSeconds = 24 * 60 * 60;

        /// <summary>Whole seconds until the expiry (negative once passed); null without an expiry.</summary>
        public static int? SecondsUntil(DateTime? expiresAtUtc, DateTime nowUtc)
        {
            if (!expiresAtUtc.HasValue) return null;
            double seconds = (expiresAtUtc.Value - nowUtc).TotalSeconds;
            if (seconds > int.MaxValue) return int.MaxValue;
            if (seconds < int.MinValue) return int.MinValue;
            return (int)Math.Floor(seconds);
        }

        public static bool ShouldWait(bool screenOpen, bool supportOpen, int msSincePayment,
            int? secondsUntilExpiry, bool serverAsks)
        {
            if (screenOpen || supportOpen || serverAsks) return true;
            // -1 means no payment since start.
            if (msSincePayment >= 0 && msSincePayment < AfterPaymentMs) return true;
            return secondsUntilExpiry.HasValue && secondsUntilExpiry.Value <= ExpiringSeconds
                && secondsUntilExpiry.Value > -ExpiredSeconds;
        }
    }
}
