using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    public sealed class PlanChangePreview
    {
        public PlanChangeKind Kind;
        public string FromPlan;
        public string ToPlan;

        // null when kind is none.
        public DateTime? CurrentExpireAtUtc;
        public int RemainingDays;
        public int ConvertedDays;

        public int? FromDeviceLimit;
        public int? ToDeviceLimit;

        public bool HasNumbers
        {
            get
            {
                bool needsNumbers = Kind == PlanChangeKind.Same
                    || Kind == PlanChangeKind.Upgrade
                    || Kind == PlanChangeKind.Downgrade;
                // Only kinds that carry a settlement need numbers. RemainingDays must be positive,
                // while ConvertedDays may be 0.
                return needsNumbers && CurrentExpireAtUtc != null && RemainingDays > 0 && ConvertedDays >= 0;
            }
        }
    }

    public static class PlanChangePolicy
    {
        public const string Path = "/app/v1/plan-change";
        public const string CancelLabel = "Отмена";
        public const string SameNoNumbersText =
            "Оплаченный срок добавится к оставшимся дням.";

        public static string PathFor(string plan)
        {
            // A null plan is sent as an empty parameter rather than omitted.
            return Path + "?plan=" + Uri.EscapeDataString(plan ?? string.Empty);
        }

        public static PlanChangePreview Parse(Dictionary<string, object> obj)
        {
            if (obj == null) return null;
            var kind = KindOf(Json.GetString(obj, "kind"));
            // An unknown word gives null, so a server kind this client cannot name yields no
            // preview at all.
            if (kind == null || kind.Value == PlanChangeKind.Other) return null;

            var preview = new PlanChangePreview
            {
                Kind = kind.Value,
                FromPlan = Json.GetString(obj, "fromPlan"),
                ToPlan = Json.GetString(obj, "toPlan"),
                ToDeviceLimit = ToIntOrNull(Json.GetNullableInt(obj, "toDeviceLimit")),
            };

            // A "none" preview is returned without days or expiry. Every other kind must bring all
            // three, or the whole preview is dropped.
            if (kind.Value == PlanChangeKind.None)
                return preview;

            var n = Json.GetNullableInt(obj, "remainingDays");
            var m = Json.GetNullableInt(obj, "convertedDays");
            var until = BillingApi.ParseIsoUtc(Json.GetString(obj, "currentExpireAt"));
            // Missing or negative day counts, or an expiry that fails to parse, reject the preview
            // rather than show partial numbers.
            if (n == null || n.Value < 0 || m == null || m.Value < 0 || until == null)
                return null;

            preview.RemainingDays = n.Value;
            preview.ConvertedDays = m.Value;
            preview.CurrentExpireAtUtc = until.Value;
            preview.FromDeviceLimit = ToIntOrNull(Json.GetNullableInt(obj, "fromDeviceLimit"));
            return preview;
        }

        public static PlanChangeKind? KindOf(string word)
        {
            switch (word)
            {
                case "none": return PlanChangeKind.None;
                case "same": return PlanChangeKind.Same;
                case "upgrade": return PlanChangeKind.Upgrade;
                case "downgrade": return PlanChangeKind.Downgrade;
                default: return null;
            }
        }

        public static string Word(PlanChangeKind kind)
        {
            switch (kind)
            {
                case PlanChangeKind.Same: return "same";
                case PlanChangeKind.Upgrade: return "upgrade";
                case PlanChangeKind.Downgrade: return "downgrade";
                case PlanChangeKind.Other: return "other";
                default: return "none";
            }
        }

        public static PlanChangeKind LocalKind(
            bool livePaid, string currentFamily, string targetFamily, int currentRank, int targetRank)
        {
            // Without a live paid plan, or with either family unknown, there is nothing to change
            // from.
            if (!livePaid || string.IsNullOrEmpty(currentFamily) || string.IsNullOrEmpty(targetFamily))
                return PlanChangeKind.None;
            if (string.Equals(currentFamily, targetFamily, StringComparison.Ordinal))
                return PlanChangeKind.Same;
            // Ranks are compared only when both are positive and they differ. A lower target rank
            // is a downgrade, e.g. current 3 and target 2. Different families with equal or
            // unknown ranks fall through to Other.
            if (currentRank > 0 && targetRank > 0 && currentRank != targetRank)
                return targetRank <= currentRank ? PlanChangeKind.Downgrade : PlanChangeKind.Upgrade;
            return PlanChangeKind.Other;
        }

        public static PlanChangeKind Effective(PlanChangePreview server, PlanChangeKind local)
        {
            // A server preview always wins over the local guess, including a server "none".
            return server != null ? server.Kind : local;
        }

        public static bool NeedsConfirm(PlanChangePreview server, PlanChangeKind local)
        {
            return Effective(server, local) == PlanChangeKind.Downgrade;
        }

        /// <summary>
        /// Where a pay tap lands: on the settlement line (the caller owns
        /// <paramref name="lineBefore"/>/<paramref name="lineNow"/> formatting)
        /// or straight through to the plan.
        /// Downgrade never lands on the bare line — it confirms instead.
        /// </summary>
        public static PlanChangeStep StepAtPay(PlanChangeKind kind, string lineNow, string lineBefore)
        {
            if (kind == PlanChangeKind.Downgrade)
                return PlanChangeStep.Confirm;

            if (kind == PlanChangeKind.Upgrade || kind == PlanChangeKind.Other)
            {
                // The line is shown only when it is non-empty and differs from the line shown
                // before. A second tap on an unchanged line therefore goes on to pay.
                if (!string.IsNullOrEmpty(lineNow) && !string.Equals(lineNow, lineBefore, StringComparison.Ordinal))
                    return PlanChangeStep.ShowLine;
            }

            // Same and None always go straight to payment.
            return PlanChangeStep.Pay;
        }

        /// <summary>
        /// Overload for a switch that also charges a saved card by itself:
        /// then <see cref="PlanChangeKind.Other"/> confirms too.
        /// </summary>
        public static PlanChangeStep StepAtPay(
            PlanChangeKind kind, string lineNow, string lineBefore, bool chargesSavedCard)
        {
            // This is checked before delegating, so Other with a saved-card charge confirms
            // instead of only showing the line.
            if (kind == PlanChangeKind.Other && chargesSavedCard)
                return PlanChangeStep.Confirm;

            return StepAtPay(kind, lineNow, lineBefore);
        }

        public static string ConfirmLogLine(PlanChangeKind kind, bool pay)
        {
            return kind == PlanChangeKind.Downgrade
                ? DowngradeLogLine(pay)
                : "plan_change_confirm kind=" + Word(kind) + " choice=" + (pay ? "pay" : "cancel");
        }

        public static string LineFirstLogLine(PlanChangeKind kind)
        {
            return "plan_change_line_first kind=" + Word(kind);
        }

        public static bool PayRightAfterLogin(PlanChangeKind kindForNewAccount)
        {
            // Only a first purchase or a renewal of the same family pays straight after login.
            // Other kinds go through the line or the confirmation first.
            return kindForNewAccount == PlanChangeKind.None || kindForNewAccount == PlanChangeKind.Same;
        }

        public static string LineText(
            PlanChangePreview server, PlanChangeKind local, string fromTitle, string toTitle, string untilText)
        {
            var kind = Effective(server, local);
            if (kind == PlanChangeKind.None)
                return null;

            // Numbers need a server preview that passes HasNumbers and an already formatted
            // expiry. Otherwise the wording falls back to text without numbers.
            bool withNumbers = server != null && server.HasNumbers && !string.IsNullOrEmpty(untilText);

            if (kind == PlanChangeKind.Same)
            {
                // The target title is preferred, and the current one stands in when the target
                // title is empty.
                var title = string.IsNullOrEmpty(toTitle) ? fromTitle : toTitle;
                if (withNumbers && !string.IsNullOrEmpty(title))
                {
                    return "Сейчас тариф «" + title + "» до " + untilText + ". "
                        + "Оплаченный срок добавится к " + LeftDative(server.RemainingDays) + ".";
                }
                return SameNoNumbersText;
            }

            // A conversion sentence names both plans, so a missing title gives no line.
            if (string.IsNullOrEmpty(fromTitle) || string.IsNullOrEmpty(toTitle))
                return null;

            return withNumbers
                ? ConvertText(server, fromTitle, toTitle, untilText)
                : ConvertNoNumbersText(fromTitle, toTitle);
        }

        public static string DowngradeText(
            PlanChangePreview server, string fromTitle, string toTitle, string untilText)
        {
            var from = fromTitle ?? string.Empty;
            var to = toTitle ?? string.Empty;
            bool withNumbers = server != null && server.HasNumbers && !string.IsNullOrEmpty(untilText);
            if (!withNumbers)
            {
                // Without a current title the sentence leaves that plan out rather than quoting an
                // empty name.
                return from.Length == 0
                    ? "Оставшиеся дни пересчитаем по цене в дни тарифа «" + to + "» и добавим к сроку."
                    : ConvertNoNumbersText(from, to);
            }

            var text = (from.Length == 0 ? string.Empty : "Сейчас тариф «" + from + "» до " + untilText + ". ")
                + "Если оплатить тариф «" + to + "», "
                + LeftAccusative(server.RemainingDays)
                + " пересчитаем по цене в " + DaysText(server.ConvertedDays)
                + " тарифа «" + to + "»";
            // The device clause appears only when both limits are known and differ.
            if (DeviceLimitsDiffer(server))
            {
                text += ", а устройств станет " + server.ToDeviceLimit.Value.ToString(CultureInfo.InvariantCulture)
                    + " вместо " + server.FromDeviceLimit.Value.ToString(CultureInfo.InvariantCulture);
            }
            return text + ".";
        }

        public static string WaitingText(
            PlanChangePreview fromPay, string fromTitle, string toTitle, string untilText)
        {
            // Only Upgrade and Downgrade have a waiting text; Same, None and Other give null.
            bool convert = fromPay != null
                && (fromPay.Kind == PlanChangeKind.Upgrade || fromPay.Kind == PlanChangeKind.Downgrade);
            if (!convert || !fromPay.HasNumbers || string.IsNullOrEmpty(untilText)
                || string.IsNullOrEmpty(fromTitle) || string.IsNullOrEmpty(toTitle))
            {
                return null;
            }
            return ConvertText(fromPay, fromTitle, toTitle, untilText);
        }

        public static string PayLabel(string toTitle)
        {
            return "Оплатить тариф «" + (toTitle ?? string.Empty) + "»";
        }

        public static string ConvertNoNumbersText(string fromTitle, string toTitle)
        {
            return "Оставшиеся дни тарифа «" + fromTitle
                + "» пересчитаем по цене в дни тарифа «" + toTitle + "» и добавим к сроку.";
        }

        public static string LogLine(PlanChangeKind kind, PlanChangePreview server)
        {
            // n and m are printed for any server kind but none, even when HasNumbers is false, so
            // zeros can appear here.
            bool hasNumbers = server != null && server.Kind != PlanChangeKind.None;
            return "plan_change_preview kind=" + Word(kind)
                + " n=" + (hasNumbers ? server.RemainingDays.ToString(CultureInfo.InvariantCulture) : "-")
                + " m=" + (hasNumbers ? server.ConvertedDays.ToString(CultureInfo.InvariantCulture) : "-")
                + " src=" + (server != null ? "server" : "none");
        }

        public static string DowngradeLogLine(bool pay)
        {
            return "plan_change_downgrade choice=" + (pay ? "pay" : "cancel");
        }

        /// <summary>
        /// After pay, a downgrade is confirmed only when it was not confirmed
        /// before and a payment page is there to open.
        /// </summary>
        public static bool ConfirmAfterPay(
            PlanChangePreview fromPay, bool confirmedBefore, bool hasPaymentPage)
        {
            return fromPay != null && fromPay.Kind == PlanChangeKind.Downgrade
                && !confirmedBefore && hasPaymentPage;
        }

        public static string DowngradeAfterPayLogLine(bool pay)
        {
            return "plan_change_downgrade stage=after choice=" + (pay ? "pay" : "cancel");
        }

        public static string PayLogLine(PlanChangePreview fromPay)
        {
            if (fromPay == null)
                return null;
            return "pay_plan_change kind=" + Word(fromPay.Kind)
                + " n=" + fromPay.RemainingDays.ToString(CultureInfo.InvariantCulture)
                + " m=" + fromPay.ConvertedDays.ToString(CultureInfo.InvariantCulture);
        }

        public static bool DeviceLimitsDiffer(PlanChangePreview preview)
        {
            return preview != null && preview.FromDeviceLimit != null && preview.ToDeviceLimit != null
                && preview.FromDeviceLimit.Value != preview.ToDeviceLimit.Value;
        }

        static string ConvertText(PlanChangePreview preview, string fromTitle, string toTitle, string untilText)
        {
            return "Сейчас тариф «" + fromTitle + "» до " + untilText + ". "
                + Capital(LeftAccusative(preview.RemainingDays))
                + " пересчитаем по цене в " + DaysText(preview.ConvertedDays)
                + " тарифа «" + toTitle + "» и добавим к сроку.";
        }

        // Russian inflection for the settlement line.

        public static string DaysText(int days)
        {
            return days.ToString(CultureInfo.InvariantCulture) + " "
                + SessionDeviceWords.Plural(days, "день", "дня", "дней");
        }

        public static string LeftAccusative(int days)
        {
            return (EndsWithOne(days) ? "оставшийся " : "оставшиеся ") + DaysText(days);
        }

        public static string LeftDative(int days)
        {
            bool one = EndsWithOne(days);
            // The dative noun ending differs from DaysText, so it is built here. For example, 21
            // gives "оставшемуся 21 дню" and 5 gives "оставшимся 5 дням".
            return (one ? "оставшемуся " : "оставшимся ") + days.ToString(CultureInfo.InvariantCulture) + (one ? " дню" : " дням");
        }

        /// <summary>
        /// Returns true for 1, 21 and 101, and false for 11 and 111. So 21 gives "оставшийся 21
        /// день" and 11 gives "оставшиеся 11 дней".
        /// </summary>
        static bool EndsWithOne(int n)
        {
            int a = Math.Abs(n);
            return a % 10 == 1 && a % 100 != 11;
        }

        static string Capital(string text)
        {
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Absent, zero, or negative: null.
        /// </summary>
        static int? ToIntOrNull(int? value)
        {
            return value != null && value.Value > 0 ? value : null;
        }
    }
}
