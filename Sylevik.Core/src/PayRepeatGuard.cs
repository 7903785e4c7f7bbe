using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// What the last confirmed subscription payment left behind: when it was
    /// paid, the plan title and the expiry it moved the subscription to.
    /// </summary>
    public sealed class PaidRecord
    {
        public DateTime PaidUtc;
        public string PlanTitle;
        public DateTime? ExpireUtc;

        // The paying account. Null/empty on either side of the comparison:
        // the record cannot be attributed, so the guard does not filter by it.
        public string AccountId;
    }

    public static class PayRepeatGuard
    {
        // How recent a previous charge must be for a repeat payment to be asked about.
        public static readonly TimeSpan Window = TimeSpan.FromMinutes(30);

        public const string AgainLabel = "Оплатить ещё раз";
        public const string CancelLabel = "Не нужно";

        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        const string Version = "1";

        // Largest accepted stored epoch second (the last second of year 9999);
        // anything higher is treated as corruption and decays to null.
        const long MaxSeconds = 253402300799;

        /// <param name="accountId">
        /// Whose record this launch is comparing. <paramref name="last"/> may
        /// only answer for the same account.
        /// </param>
        public static bool ShouldAsk(PaidRecord last, DateTime nowUtc, bool topup, string accountId)
        {
            // Only a subscription payment is asked about, and only after a previous one.
            if (topup || last == null)
                return false;

            // A record of another account never asks.
            if (!string.IsNullOrEmpty(last.AccountId) && !string.IsNullOrEmpty(accountId)
                && !string.Equals(last.AccountId, accountId, StringComparison.Ordinal))
            {
                return false;
            }

            var age = nowUtc - last.PaidUtc;
            // A previous charge stamped in the future never asks. The window is half-open, so a
            // charge exactly 30 minutes old no longer asks.
            return age >= TimeSpan.Zero && age < Window;
        }

        /// <summary>
        /// Whole minutes since the charge — at least 1.
        /// </summary>
        public static int MinutesAgo(PaidRecord last, DateTime nowUtc)
        {
            if (last == null)
                return 1;

            // Floored, then raised to 1. So 90 s ago gives 1, 150 s gives 2, and a future PaidUtc
            // gives 1.
            var minutes = (int)Math.Floor((nowUtc - last.PaidUtc).TotalMinutes);
            return Math.Max(1, minutes);
        }

        /// <summary>
        /// <paramref name="minutes"/> are shown as-is, and
        /// <paramref name="untilText"/> is already localized.
        /// </summary>
        public static string QuestionText(string planTitle, int minutes, string untilText)
        {
            var what = string.IsNullOrEmpty(planTitle)
                ? "подписку" : "тариф «" + planTitle + "»";
            var text = "Вы уже оплатили " + what + " "
                       + minutes.ToString(CultureInfo.InvariantCulture) + " "
                       + SessionDeviceWords.Plural(minutes, "минуту", "минуты", "минут") + " назад";
            if (!string.IsNullOrEmpty(untilText))
                text += " — подписка до " + untilText;
            return text + ". Оплатить ещё раз?";
        }

        public static string LogLine(bool again)
        {
            return "pay_repeat_guard shown=1 choice=" + (again ? "again" : "cancel");
        }

        /// <summary>
        /// Serializes the record into one stored line: version, whole epoch
        /// seconds of both instants, the account id with `|` replaced by `_`,
        /// and the plan title last.
        /// </summary>
        public static string Store(PaidRecord record)
        {
            if (record == null)
                return null;

            // The account id has '|' replaced and the plan title goes last, so a title containing
            // '|' still restores intact. For example, "1|60||a_b|Plus | Year".
            return Version + "|"
                   + UnixSeconds(record.PaidUtc).ToString(CultureInfo.InvariantCulture) + "|"
                   + (record.ExpireUtc.HasValue
                       ? UnixSeconds(record.ExpireUtc.Value).ToString(CultureInfo.InvariantCulture)
                       : string.Empty) + "|"
                   + (record.AccountId ?? string.Empty).Replace("|", "_") + "|"
                   + (record.PlanTitle ?? string.Empty);
        }

        /// <summary>
        /// Any malformed stored line gives null.
        /// </summary>
        public static PaidRecord Restore(string stored)
        {
            if (string.IsNullOrEmpty(stored))
                return null;

            // The limit of five keeps any '|' inside the plan title in the last part.
            var parts = stored.Split(new[] { '|' }, 5);
            // An unknown version is treated like any other malformed line.
            if (parts.Length != 5 || !string.Equals(parts[0], Version, StringComparison.Ordinal))
                return null;

            long paidSeconds;
            if (!TryReadSeconds(parts[1], out paidSeconds))
                return null;

            DateTime? expireUtc = null;
            // An empty expiry field means no expiry. A present but invalid one rejects the whole
            // record.
            if (parts[2].Length > 0)
            {
                long expireSeconds;
                if (!TryReadSeconds(parts[2], out expireSeconds))
                    return null;
                expireUtc = FromUnixSeconds(expireSeconds);
            }

            return new PaidRecord
            {
                PaidUtc = FromUnixSeconds(paidSeconds),
                ExpireUtc = expireUtc,
                AccountId = parts[3].Length == 0 ? null : parts[3],
                PlanTitle = parts[4].Length == 0 ? null : parts[4],
            };
        }

        /// <summary>
        /// A state transition that carries a paid subscription: after it the
        /// account is a paid active one, and before it was not, or the plan
        /// changed, or the expiry moved later.
        /// </summary>
        public static bool IsSubscriptionSettle(AccountState before, AccountState after)
        {
            if (after == null || after.IsTrial
                || !string.Equals(after.Status, "active", StringComparison.Ordinal))
            {
                return false;
            }

            // Coming from a trial, inactive or missing state, any paid active state counts as a
            // settle.
            if (before == null || before.IsTrial
                || !string.Equals(before.Status, "active", StringComparison.Ordinal))
            {
                return true;
            }

            // A plan change counts only when both plan codes are known.
            if (!string.IsNullOrEmpty(before.PlanCode) && !string.IsNullOrEmpty(after.PlanCode)
                && !string.Equals(before.PlanCode, after.PlanCode, StringComparison.Ordinal))
            {
                return true;
            }

            var beforeExpire = BillingApi.ParseIsoUtc(before.ExpireAt);
            var afterExpire = BillingApi.ParseIsoUtc(after.ExpireAt);
            // The expiry must move strictly later and both sides must parse. An equal or
            // unparsable expiry is no settle.
            return beforeExpire != null && afterExpire != null && afterExpire.Value > beforeExpire.Value;
        }

        /// <summary>
        /// On a transition, judges the transition itself; otherwise, with an
        /// outstanding subscription payment, judges the state at pay start
        /// against the current one.
        /// </summary>
        public static bool ShouldNoteSettle(
            bool transition, AccountState before, AccountState after,
            bool outstandingSubscription, AccountState atPayStart)
        {
            // Without a transition and without an outstanding subscription payment, nothing is
            // noted.
            return transition
                ? IsSubscriptionSettle(before, after)
                : outstandingSubscription && atPayStart != null && IsSubscriptionSettle(atPayStart, after);
        }

        static long UnixSeconds(DateTime utc)
        {
            // Local times are converted first, and Unspecified is taken as UTC. Seconds are
            // floored, so sub-second parts are lost on store.
            return (long)Math.Floor(((utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc) - Epoch).TotalSeconds);
        }

        static System.DateTime FromUnixSeconds(long seconds)
        {
            return Epoch.AddSeconds(seconds);
        }

        static bool TryReadSeconds(string text, out long seconds)
        {
            // NumberStyles.None rejects signs, spaces and separators. Zero is rejected too, so
            // only values from 1 up to MaxSeconds round-trip.
            return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
                   && seconds > 0L && seconds <= MaxSeconds;
        }
    }
}
