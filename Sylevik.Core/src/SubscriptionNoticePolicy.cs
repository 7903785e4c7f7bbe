/*
 * Builds the Russian wording of a subscription notice from its kind, its trial and autorenew
 * flags, and the hours or days left until access ends. It also shapes the telemetry event for
 * showing a notice. When the notice applies, the trial flag is checked before autorenew, and a
 * plain expiring notice comes last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The words of a subscription notice: the home strip line, the balloon title and body, how
    /// long is left, and its telemetry.
    /// </summary>
    public static class SubscriptionNoticePolicy
    {
        /// <summary>
        /// Rounds up, so 1.2 days left gives 2. A null or past end gives 0.
        /// </summary>
        public static int DaysLeft(DateTime? accessUntilUtc, DateTime nowUtc)
        {
            if (!accessUntilUtc.HasValue) return 0;
            double days = (accessUntilUtc.Value - nowUtc).TotalDays;
            return days <= 0 ? 0 : (int)Math.Ceiling(days);
        }

        /// <summary>
        /// Rounds up, so 90 minutes left gives 2 and 10 minutes gives 1. A null or past end gives
        /// 0.
        /// </summary>
        public static int HoursLeft(DateTime? accessUntilUtc, DateTime nowUtc)
        {
            if (!accessUntilUtc.HasValue) return 0;
            double hours = (accessUntilUtc.Value - nowUtc).TotalHours;
            return hours <= 0 ? 0 : (int)Math.Ceiling(hours);
        }

        // "через 3 часа", "завтра", "через 5 дней"; "сегодня" under an hour.
        public static string When(int hoursLeft)
        {
            // Because HoursLeft rounds up, 1 covers any time up to a full hour left, and 0 covers
            // a passed or missing end.
            if (hoursLeft <= 1) return "сегодня";
            if (hoursLeft < 24) return "через " + hoursLeft.ToString(CultureInfo.InvariantCulture) + " " + SessionDeviceWords.Plural(hoursLeft, "час", "часа", "часов");
            // Whole days, rounded up: 24 hours gives (24+23)/24 = 1, which is "tomorrow"; 25 hours
            // gives 48/24 = 2.
            int days = (hoursLeft + 23) / 24;
            if (days == 1) return "завтра";
            return "через " + days.ToString(CultureInfo.InvariantCulture) + " " + SessionDeviceWords.Plural(days, "день", "дня", "дней");
        }

        /// <summary>The home strip line; null once the access end has passed.</summary>
        public static string StripLine(ServiceNotice notice, DateTime nowUtc)
        {
            if (notice == null) return null;
            // An ended notice always gets its line, whatever its date. Other kinds need an end
            // date that is still ahead.
            if (notice.Kind == ServiceNoticeKind.SubscriptionEnded) return "Подписка закончилась";
            if (!notice.AccessUntilUtc.HasValue || notice.AccessUntilUtc.Value <= nowUtc) return null;
            return Title(notice, nowUtc);
        }

        /// <summary>
        /// The notice must not be null. A notice without an end date gets 0 hours, which gives the
        /// "today" wording.
        /// </summary>
        public static string Title(ServiceNotice notice, DateTime nowUtc)
        {
            if (notice.Kind == ServiceNoticeKind.SubscriptionEnded) return "Подписка закончилась";
            string when = When(HoursLeft(notice.AccessUntilUtc, nowUtc));
            if (notice.Trial) return "Пробный период заканчивается " + when;
            if (notice.Autorenew) return "Подписка продлится " + when;
            return "Подписка заканчивается " + when;
        }

        /// <summary>
        /// Picks the body in the same order as Title: ended, then trial, then autorenew, then
        /// plain.
        /// </summary>
        public static string Body(ServiceNotice notice)
        {
            if (notice.Kind == ServiceNoticeKind.SubscriptionEnded)
                return "Продлите подписку, чтобы снова подключаться через Sylevik.";
            if (notice.Trial) return "Выберите тариф, чтобы Sylevik работал без перерыва.";
            if (notice.Autorenew) return "Оплата спишется автоматически — ничего делать не нужно.";
            return "Продлите подписку, чтобы не потерять доступ к серверам.";
        }

        /// <summary>
        /// The order matches Title: an ended notice reports "renew" even when its trial flag is
        /// set.
        /// </summary>
        public static string TelemetryKind(ServiceNotice notice, DateTime nowUtc)
        {
            if (notice.Kind == ServiceNoticeKind.SubscriptionEnded) return "renew";
            if (notice.Trial) return "trial_ending";
            return notice.Autorenew ? "autorenew" : "access_ending";
        }

        /// <summary>
        /// A null kind is sent as an empty string, and "reason" is added only when it is non-empty.
        /// </summary>
        public static Dictionary<string, string> TelemetryData(string kind, bool shown, string reason, int daysLeft)
        {
            Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "kind", kind ?? string.Empty },
                { "shown", shown ? "1" : "0" },
                { "days_left", daysLeft.ToString(CultureInfo.InvariantCulture) },
            };
            if (!string.IsNullOrEmpty(reason)) data["reason"] = reason;
            return data;
        }
    }
}
