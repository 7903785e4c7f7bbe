using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The one-time trial notices: the last-day balloon, the trial-ended balloon and the paywall
    /// that opens once the ended trial blocks a connect. A trial is known by its key (the trial's
    /// end as Unix seconds); each notice is shown at most once per key, as the marks record.
    /// </summary>
    public static class TrialNoticePolicy
    {
        public const int MaxAttempts = 3;
        public const int CheckIntervalMs = 60000;
        public const int BalloonGapMs = 30000;
        // Beyond this the local clock cannot tell "last day" from another day.
        public const int MaxClockSkewS = 600;
        public static readonly TimeSpan LastDay = TimeSpan.FromHours(24);
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>A trial (with its end) sets the key; a paid status clears it; anything else keeps it.</summary>
        public static long? NextKey(long? current, string status, DateTime? expireAtUtc)
        {
            if (string.Equals(status, "trial", StringComparison.Ordinal) && expireAtUtc.HasValue) return ToKey(expireAtUtc.Value);
            if (string.Equals(status, "active", StringComparison.Ordinal)) return null;
            return current;
        }

        /// <summary>The account had a trial that is over now.</summary>
        public static bool WasTrial(long? key, string status, DateTime? expireAtUtc)
        {
            if (!key.HasValue || string.Equals(status, "active", StringComparison.Ordinal)) return false;
            if (string.Equals(status, "trial", StringComparison.Ordinal))
                return expireAtUtc.HasValue && expireAtUtc.Value <= DateTime.UtcNow;
            return true;
        }

        /// <summary>The server said the trial ended: an unknown trial gets a key from its end (or from now).</summary>
        public static long? AdoptKeyForServerTrialEnded(long? current, DateTime? expireAtUtc)
        {
            if (current.HasValue) return current;
            return ToKey(expireAtUtc ?? DateTime.UtcNow);
        }

        public static string KeyText(long key)
        {
            return Epoch.AddSeconds(key).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        public static bool CheckDue(int msSinceLastCheck)
        {
            return msSinceLastCheck < 0 || msSinceLastCheck >= CheckIntervalMs;
        }

        public static bool BalloonGapPassed(int msSinceLastBalloon)
        {
            return msSinceLastBalloon < 0 || msSinceLastBalloon >= BalloonGapMs;
        }

        public static TrialNoticeMarks MarkFor(TrialNoticeKind kind)
        {
            return kind == TrialNoticeKind.LastDay ? TrialNoticeMarks.LastDay : TrialNoticeMarks.Ended;
        }

        public static string KindText(TrialNoticeKind kind)
        {
            return kind == TrialNoticeKind.LastDay ? "last_day" : "ended";
        }

        public static string TargetText(TrialPaywallTarget target)
        {
            return target == TrialPaywallTarget.Offer ? "broadcast" : "tariffs";
        }

        /// <summary>Null when the trial-ended balloon is due; otherwise the reason it is not.</summary>
        public static string EndedReason(TrialNoticeInput input)
        {
            string common = CommonReason(input, TrialNoticeMarks.Ended);
            if (common != null) return common;
            if (!WasTrial(input.Key, input.Status, input.ExpireAtUtc)) return "not_ended";
            // Until the server calls it expired, only a blocked connect proves the trial is over.
            if (!string.Equals(input.Status, "expired", StringComparison.Ordinal) && !input.BlockSeen) return "not_ended";
            return Timing(input);
        }

        /// <summary>Null when the last-day balloon is due; otherwise the reason it is not.</summary>
        public static string LastDayReason(TrialNoticeInput input)
        {
            string common = CommonReason(input, TrialNoticeMarks.LastDay);
            if (common != null) return common;
            if (!string.Equals(input.Status, "trial", StringComparison.Ordinal) || !input.ExpireAtUtc.HasValue) return "not_trial";
            if (input.ClockSkewS.HasValue && Math.Abs(input.ClockSkewS.Value) > MaxClockSkewS) return "clock";
            TimeSpan left = input.ExpireAtUtc.Value - input.NowUtc;
            if (left <= TimeSpan.Zero) return "not_trial";
            if (left > LastDay) return "not_last_day";
            return Timing(input);
        }

        /// <summary>The paywall after an ended trial: opens once per key, when nothing else is in the way.</summary>
        public static TrialPaywallDecision Paywall(TrialPaywallInput input)
        {
            TrialPaywallTarget target = input.OfferLive ? TrialPaywallTarget.Offer : TrialPaywallTarget.Plans;
            if (input.Preview || input.ManualKey || !input.Key.HasValue || (input.Marks & TrialNoticeMarks.Paywall) != 0
                || !input.BlockSeen || !WasTrial(input.Key, input.Status, input.ExpireAtUtc))
                return new TrialPaywallDecision(TrialPaywallVerdict.None, target, null);
            // The start-up offer already showed the user the prices: that counts as the paywall.
            if (input.StartupOfferShown) return new TrialPaywallDecision(TrialPaywallVerdict.Counted, target, "startup_offer");
            // So does a payment the user is already in.
            if (input.PaymentOpen || input.OutstandingPayment) return new TrialPaywallDecision(TrialPaywallVerdict.Counted, target, "payment");
            if (!input.StartupOfferSettled || input.OfferFormOpen || input.DialogOpen || input.UpdateInFlight
                || !input.WindowVisible || input.Connecting)
                return new TrialPaywallDecision(TrialPaywallVerdict.Deferred, target, null);
            return new TrialPaywallDecision(TrialPaywallVerdict.Open, target, null);
        }

        private static string CommonReason(TrialNoticeInput input, TrialNoticeMarks mark)
        {
            if (input == null) return "no_input";
            if (input.Preview) return "preview";
            if (input.ManualKey) return "manual_key";
            if (!input.Key.HasValue) return "no_key";
            if ((input.Marks & mark) != 0) return "shown";
            return null;
        }

        private static string Timing(TrialNoticeInput input)
        {
            if (input.Attempts >= MaxAttempts) return "attempts";
            if (input.Connecting) return "connecting";
            if (!BalloonGapPassed(input.MsSinceLastBalloon)) return "balloon_gap";
            return null;
        }

        private static long ToKey(DateTime utc)
        {
            return (long)Math.Floor((utc.ToUniversalTime() - Epoch).TotalSeconds);
        }
    }
}
