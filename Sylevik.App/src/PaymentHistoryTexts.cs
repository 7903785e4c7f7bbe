/*
 * Turns a payment history entry into the strings the history list shows: a title, a "what" line
 * with an optional month count, detail and note lines, a date, an amount, and a status with a pill
 * tone. A null entry gives an empty string from most builders, null from MethodLabel and a Success
 * tone from Status. Most builders collect only the non-empty pieces and join them with a middle
 * dot, so missing fields drop out. Kind codes, period codes and card brands are normalised here,
 * while number, date and plural formatting are handed to PaymentForm helpers.
 */
using Sylevik.Core;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sylevik.App {
    internal static class PaymentHistoryTexts {
        /// <summary>
        /// Fixed captions for the history form's title, empty state, load failures, paging button,
        /// loading text and retry link.
        /// </summary>
        internal const string Title = "История платежей";
        internal const string Empty = "Платежей пока нет";
        internal const string EmptyBody = "Здесь появятся оплаты подписки и пакетов трафика";
        internal const string EmptyAction = "Выбрать тариф";
        internal const string LoadFailed = "Не удалось загрузить историю платежей";
        internal const string MoreFailed = "Не удалось загрузить продолжение";
        internal const string ShowMore = "Показать ещё";
        internal const string Loading = "Загружаем…";
        internal const string Retry = "Повторить";

        /// <summary>
        /// Prefers the plan title sent with the entry and falls back to the generic label for the
        /// kind code, so a row always gets some heading.
        /// </summary>
        public static string TitleFor(PaymentHistoryEntry entry) {
            if (entry == null) return string.Empty;
            if (!string.IsNullOrEmpty(entry.PlanTitle)) return entry.PlanTitle;
            return KindLabel(entry.Kind);
        }

        public static string KindLabel(string kind) {
            switch (kind) {
                case "subscription": return "Подписка";
                case "auto_renewal":
                case "manual_renewal": return "Продление";
                case "traffic_topup": return "Пакет трафика";
                default: return "Платёж";
            }
        }

        /// <summary>
        /// Same mapping as KindLabel except for "subscription", which gets its own word here. What
        /// and Details use this variant.
        /// </summary>
        public static string KindWord(string kind) {
            switch (kind) {
                case "subscription": return "Покупка";
                case "auto_renewal":
                case "manual_renewal": return "Продление";
                case "traffic_topup": return "Пакет трафика";
                default: return "Платёж";
            }
        }

        /// <summary>
        /// Example: PlanTitle "Личная" with PeriodCode "6m" gives the title, a middle dot and
        /// MonthsLabel(6). A top-up with no plan title and no period gives only the kind word.
        /// </summary>
        public static string What(PaymentHistoryEntry entry) {
            if (entry == null) return string.Empty;
            string head = !string.IsNullOrEmpty(entry.PlanTitle)
                ? entry.PlanTitle
                : KindWord(entry.Kind);
            int? months = PeriodMonths(entry.PeriodCode);
            if (!months.HasValue) return head;
            return head + " · " + MonthsLabel(months.Value);
        }

        /// <summary>
        /// Accepts only a whole code made of digits followed by a lowercase m. "6m" gives 6, while
        /// null, "0m", "6M", "1y" or a digit run too large for int all give null, so What omits the
        /// month part for them.
        /// </summary>
        internal static int? PeriodMonths(string periodCode) {
            Match match = Regex.Match(periodCode ?? string.Empty, @"^(\d+)m$");
            int value;
            if (!match.Success
                || !int.TryParse(
                    match.Groups[1].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out value)
                || value <= 0) return null;
            return value;
        }

        /// <summary>
        /// The count is written with invariant digits, and the three noun forms go to
        /// PaymentForm.Plural, which picks one for the count.
        /// </summary>
        internal static string MonthsLabel(int months) {
            return months.ToString(CultureInfo.InvariantCulture) + " "
                + PaymentForm.Plural(months, "месяц", "месяца", "месяцев");
        }

        /// <summary>
        /// SBP methods get their fixed label whatever their brand or digits. Cards show the
        /// normalised brand, or the generic card word, and add the last four digits after two dots
        /// with non-breaking spaces on both sides so the label cannot wrap inside. Example: brand
        /// "visa" with Last4 "0007" gives Visa, a no-break space, two dots, a no-break space, then
        /// 0007.
        /// </summary>
        public static string MethodLabel(PaymentMethodInfo method) {
            if (method == null) return null;
            if (string.Equals(method.Kind, "sbp", StringComparison.OrdinalIgnoreCase)) return "СБП";
            string brand = BrandName(method.Brand);
            if (string.IsNullOrEmpty(method.Last4)) return brand ?? "Карта";
            return (brand ?? "Карта") + "\u00A0••\u00A0" + method.Last4;
        }

        /// <summary>
        /// Matching ignores case, spaces, underscores and hyphens, so "Master-Card", "master card"
        /// and "mc" all give the same canonical name. Unknown brands come back trimmed but
        /// otherwise as sent. Blank input gives null, so MethodLabel can substitute its card word.
        /// </summary>
        internal static string BrandName(string raw) {
            string trimmed = (raw ?? string.Empty).Trim();
            if (trimmed.Length == 0) return null;
            string key = Regex.Replace(trimmed.ToUpperInvariant(), @"[\s_-]", string.Empty);
            switch (key) {
                case "MIR": case "МИР": return "МИР";
                case "VISA": return "Visa";
                case "MASTERCARD": case "MC": return "Mastercard";
                case "UNIONPAY": return "UnionPay";
                default: return trimmed;
            }
        }

        /// <summary>
        /// Uses the paid time when known and otherwise the creation time, so unpaid or canceled
        /// entries still carry a date. The UTC value is turned into local time before formatting.
        /// </summary>
        public static string DateText(PaymentHistoryEntry entry) {
            DateTime? date = entry != null
                ? (entry.PaidAtUtc ?? entry.CreatedAtUtc)
                : null;
            if (!date.HasValue) return string.Empty;
            return PaymentForm.FormatDate(date.Value.ToLocalTime());
        }

        /// <summary>
        /// Builds up to five parts in a fixed order: date (only when withDate), kind word, method,
        /// discount, refunded amount. The kind word is added only when a plan title exists, because
        /// without one What already starts with it, and never for traffic top-ups. Example: the
        /// preview's discounted subscription gives date, purchase word, Visa and last four, then
        /// the discount.
        /// </summary>
        public static string Details(PaymentHistoryEntry entry, bool withDate) {
            if (entry == null) return string.Empty;
            var parts = new System.Collections.Generic.List<string>(5);
            if (withDate) {
                string date = DateText(entry);
                if (date.Length > 0) parts.Add(date);
            }
            if (!string.IsNullOrEmpty(entry.PlanTitle)
                && !string.Equals(entry.Kind, "traffic_topup", StringComparison.Ordinal))
                parts.Add(KindWord(entry.Kind));
            string method = MethodLabel(entry.Method);
            if (!string.IsNullOrEmpty(method)) parts.Add(method);
            if (entry.DiscountRub.HasValue && entry.DiscountRub.Value > 0)
                parts.Add("скидка " + PaymentForm.FormatRub(entry.DiscountRub.Value));
            if (entry.RefundedAmountRub.HasValue && entry.RefundedAmountRub.Value > 0)
                parts.Add("вернули " + PaymentForm.FormatRub(entry.RefundedAmountRub.Value));
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// Checks run in priority order: a refund flagged as pending with nothing refunded yet,
        /// then any refunded amount, then pending, then canceled. Anything else, including unknown
        /// statuses and a null entry, counts as paid with a Success tone. So a canceled entry that
        /// has a refund shows the refund pill, not the canceled one.
        /// </summary>
        public static string Status(PaymentHistoryEntry entry, out Ui.PillTone tone) {
            if (entry != null && entry.RefundPending &&
                (!entry.RefundedAmountRub.HasValue || entry.RefundedAmountRub.Value <= 0)) {
                tone = Ui.PillTone.Warn;
                return "Возврат оформлен";
            }
            if (entry != null && entry.RefundedAmountRub.HasValue && entry.RefundedAmountRub.Value > 0) {
                tone = Ui.PillTone.Neutral;
                return "Возврат";
            }
            if (entry != null && string.Equals(entry.Status, "pending", StringComparison.Ordinal)) {
                tone = Ui.PillTone.Warn;
                return "Ждёт оплаты";
            }
            if (entry != null && string.Equals(entry.Status, "canceled", StringComparison.Ordinal)) {
                tone = Ui.PillTone.Neutral;
                return "Не оплачен";
            }
            tone = Ui.PillTone.Success;
            return "Оплачен";
        }

        /// <summary>
        /// Missing, zero or negative amounts give an empty string, so the row shows no price
        /// instead of a zero.
        /// </summary>
        public static string AmountText(PaymentHistoryEntry entry) {
            if (entry == null || !entry.AmountRub.HasValue || entry.AmountRub.Value <= 0)
                return string.Empty;
            return PaymentForm.FormatRub(entry.AmountRub.Value);
        }

        /// <summary>
        /// Pairs the same paid-or-created date used by DateText with NoteLine's text. Kind and
        /// method are left out here.
        /// </summary>
        public static string DetailsLine(PaymentHistoryEntry entry) {
            if (entry == null) return string.Empty;
            var parts = new System.Collections.Generic.List<string>(3);
            DateTime? date = entry.PaidAtUtc ?? entry.CreatedAtUtc;
            if (date.HasValue) parts.Add(PaymentForm.FormatDate(date.Value.ToLocalTime()));
            string note = NoteLine(entry);
            if (note.Length > 0) parts.Add(note);
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// The status note and the refund note each pick one case, and a recorded refunded amount
        /// wins over the pending flag. Unlike Status, a refund does not hide the pending or
        /// canceled note, so both can appear together.
        /// </summary>
        public static string NoteLine(PaymentHistoryEntry entry) {
            if (entry == null) return string.Empty;
            var parts = new System.Collections.Generic.List<string>(3);
            if (string.Equals(entry.Status, "pending", StringComparison.Ordinal))
                parts.Add("В обработке");
            else if (string.Equals(entry.Status, "canceled", StringComparison.Ordinal))
                parts.Add("Отменён");
            if (entry.RefundedAmountRub.HasValue && entry.RefundedAmountRub.Value > 0)
                parts.Add("Возврат: " + PaymentForm.FormatRub(entry.RefundedAmountRub.Value));
            else if (entry.RefundPending)
                parts.Add("Оформляется возврат");
            if (entry.DiscountRub.HasValue && entry.DiscountRub.Value > 0)
                parts.Add("Скидка: " + PaymentForm.FormatRub(entry.DiscountRub.Value));
            return string.Join(" · ", parts.ToArray());
        }
    }
}
