/*
 * Builds the Russian strings and small view models for the "Мой тариф" screen and the traffic line
 * on the main screen, all from an AccountState. Two helpers, TrafficLeftGb and
 * TrafficLeftFraction, measure traffic in decimal gigabytes. TrafficLine, MainTrafficLine, Hero
 * and Status all build on them. Hero fills a MyPlanHeroModel, whose derived properties decide
 * which parts render, and Status picks a single pill by a fixed priority. Expiry strings are
 * parsed by BillingApi.ParseIsoUtc and shown in local time. Numbers, plurals and dates come from
 * PaymentForm. The class keeps no state, so calls can happen in any order.
 */
using System;
using System.Globalization;
using Sylevik.App.Ui;
using static Sylevik.App.Ui.LineIcons;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Витрина и факты экрана «Мой тариф». <see cref="ActionsFor"/>
    /// всегда отдаёт «Продлить»; «Докупить» — по доступности докупки.
    /// </summary>
    internal static class MyPlanTexts
    {
        /// <summary>
        /// Decimal gigabytes (10^9 bytes), not 2^30. For example, 1,500,000,000 used bytes count as
        /// 1.5 GB.
        /// </summary>
        internal const double BytesPerGb = 1000000000.0;

        public const string UntilCaption = "Действует до";
        public const string Caption = "Мой тариф";
        public const string AddTraffic = "Добавить гигабайты";
        public const string DevicesCaption = "Устройства";
        public const string Includes = "Что входит в тариф";
        public const string Active = "Активна";
        public const string LastDay = "Последний день";
        public const string TrafficOutTitle = "Трафик закончился";
        public const string TrafficLowTitle = "Трафик на исходе";
        public const string DevicesOverTitle = "Устройств больше, чем мест";
        public const string UnbindExtra = "Отвязать лишние";
        public const string Manage = "Управлять";
        public const string Topup = "Докупить";
        public const string TopupTraffic = "Докупить трафик";
        public const string Open = "Открыть";
        public const string OtherTerm = "Другой срок";
        public const string RenewPick = "Выбрать срок и продлить";
        public const string PaidTermAdds = "Оплаченный срок добавится к оставшимся дням.";

        /// <summary>Десятичные гигабайты трафика — как в кабинете.</summary>
        public static double? TrafficLeftGb(AccountState account)
        {
            // A missing, zero or negative limit gives null, and every caller then leaves its
            // traffic text empty.
            if (account == null || !account.TrafficLimitGb.HasValue || account.TrafficLimitGb.Value <= 0) return null;
            int limit = account.TrafficLimitGb.Value;
            // Until the account reports usage, the whole limit counts as remaining.
            if (!account.TrafficUsedBytes.HasValue) return limit;
            double usedGb = account.TrafficUsedBytes.Value / BytesPerGb;
            double leftGb = limit - usedGb;
            if (leftGb <= 0.0) return 0.0;
            // The value is floored to tenths rather than rounded, so it never shows more than is
            // left. For example, limit 50 with 19,123,000,000 bytes used gives 30.877, shown as
            // 30.8. Overuse gives 0.
            return Math.Floor(leftGb * 10.0) / 10.0;
        }

        /// <summary>Доля остатка трафика [0..1]; сверх лимита — 0.</summary>
        public static double? TrafficLeftFraction(AccountState account)
        {
            // Unlike TrafficLeftGb, this also needs reported usage. Without it there is no
            // fraction, so no progress bar is drawn.
            if (account == null || !account.TrafficLimitGb.HasValue || account.TrafficLimitGb.Value <= 0 || !account.TrafficUsedBytes.HasValue) return null;
            double usedGb = account.TrafficUsedBytes.Value / BytesPerGb;
            // The result is clamped to [0, 1]. For example, 60 GB used of 50 gives 1 - 1.2 = -0.2,
            // which becomes 0, and 10 GB used of 50 gives 0.8.
            return Math.Max(0.0, Math.Min(1.0, 1.0 - usedGb / account.TrafficLimitGb.Value));
        }

        /// <summary>«Трафик: осталось <остаток> из <лимит>», пока кабинет отдаёт использованный объём; до этого — «Трафик: 50 ГБ в месяц».</summary>
        public static string TrafficLine(AccountState account)
        {
            double? left = TrafficLeftGb(account);
            // A non-null result means account is not null and TrafficLimitGb has a value, so the
            // reads below rely on that.
            if (!left.HasValue) return string.Empty;
            // With no usage reported, only the monthly allowance is shown, for example "Трафик: 50
            // ГБ в месяц".
            if (!account.TrafficUsedBytes.HasValue)
                return "Трафик: " + PaymentForm.FormatGb(account.TrafficLimitGb.Value) + " в месяц";
            return "Трафик: " + LeftOfLimit(left.Value, account.TrafficLimitGb.Value, false);
        }

        /// <summary>Доля остатка трафика для главного экрана — только у активной подписки и триала.</summary>
        public static double? MainTrafficFraction(AccountState account)
        {
            // && binds tighter than ||, so this reads as: null account, or a status that is
            // neither "active" nor "trial". The comparison is exact and case-sensitive.
            if (account == null || account.Status != "active" && account.Status != "trial") return null;
            return TrafficLeftFraction(account);
        }

        /// <summary>«Осталось <остаток> из <лимит>» для главного экрана; «» без доли остатка.</summary>
        public static string MainTrafficLine(AccountState account)
        {
            // A fraction here implies that TrafficLeftGb also has a value, because its conditions
            // are a subset of these, so the .Value reads on the next line have values.
            if (!MainTrafficFraction(account).HasValue) return string.Empty;
            return LeftOfLimit(TrafficLeftGb(account).Value, account.TrafficLimitGb.Value, true);
        }

        /// <summary>
        /// sentenceStart only switches the first letter, giving "Осталось" for a standalone line or
        /// "осталось" after "Трафик: ".
        /// </summary>
        private static string LeftOfLimit(double leftGb, int limitGb, bool sentenceStart)
        {
            return (sentenceStart ? "Осталось " : "осталось ") + FormatGbNumber(leftGb) + " из " + PaymentForm.FormatGb(limitGb);
        }

        /// <summary>Целые — без дробной части, дробные — с одной; десятичные гигабайты, как в кабинете.</summary>
        public static string FormatGbNumber(double gb)
        {
            double floor = Math.Floor(gb);
            // A value within 0.05 above a whole number prints as that integer, for example 30.03
            // prints as "30" and 30.9 as "30,9". This absorbs floating-point leftovers from the
            // tenths flooring in TrafficLeftGb.
            if (Math.Abs(gb - floor) < 0.05)
                return PaymentForm.FormatGb((int)floor).Replace(" ГБ", string.Empty);
            // The invariant culture gives a dot, which is replaced by the Russian decimal comma.
            return gb.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>«Устройства: <привязано> из <лимит>» с почтой; «Устройства: <лимит>», пока кабинет её ещё не прислал.</summary>
        public static string DevicesLine(AccountState account, bool hasEmail)
        {
            if (account == null || account.DeviceLimit <= 0) return string.Empty;
            string limit = account.DeviceLimit.ToString(CultureInfo.InvariantCulture);
            // The used count appears only when an email is known and the count is non-negative. A
            // negative count is handled as unknown and shows the bare limit.
            if (hasEmail && account.DevicesUsed.HasValue && account.DevicesUsed.Value >= 0)
                return "Устройства: " + account.DevicesUsed.Value.ToString(CultureInfo.InvariantCulture) + " из " + limit;
            return "Устройства: " + limit;
        }

        public static string ValidUntilLine(AccountState account)
        {
            // A null account or an ExpireAt that does not parse gives an empty line.
            DateTime? until = account != null ? BillingApi.ParseIsoUtc(account.ExpireAt) : null;
            if (!until.HasValue) return string.Empty;
            return "Действует до " + PaymentForm.FormatDate(until.Value.ToLocalTime());
        }

        /// <summary>
        /// Кнопки экрана: «Продлить» — всегда, «Докупить» — когда докупка
        /// трафика доступна.
        /// </summary>
        public static MyPlanActions ActionsFor(bool topupsAvailable)
        {
            // Renew is hard-wired to true, and only Topup depends on the caller.
            return new MyPlanActions(true, topupsAvailable);
        }

        /// <summary>
        /// Шапка «Мой тариф»: тариф, срок действия, оставшиеся дни и трафик.
        /// Две команды шапки взяты из <see cref="ActionsFor"/>.
        /// </summary>
        public static MyPlanHeroModel Hero(AccountState account, bool topupsAvailable)
        {
            var hero = new MyPlanHeroModel();
            // A null account or an empty title falls back to the generic "Подписка".
            hero.PlanName = account == null || string.IsNullOrEmpty(account.PlanTitle) ? "Подписка" : account.PlanTitle;

            DateTime? until = account != null ? BillingApi.ParseIsoUtc(account.ExpireAt) : null;
            hero.UntilDate = until.HasValue ? PaymentForm.FormatDate(until.Value.ToLocalTime()) : string.Empty;

            // For DaysLeft of zero or less, DaysNumber stays null, so HasDays is false and no day
            // counter renders.
            if (account != null && account.DaysLeft > 0)
            {
                hero.DaysNumber = account.DaysLeft.ToString(CultureInfo.InvariantCulture);
                hero.DaysUnit = PaymentForm.Plural(account.DaysLeft, "день", "дня", "дней");
            }

            double? fraction = TrafficLeftFraction(account);
            double? leftGb = TrafficLeftGb(account);
            // First branch: usage is known, so the hero shows the remaining amount out of the
            // limit and gets a bar fraction.
            if (fraction.HasValue && leftGb.HasValue)
            {
                hero.TrafficPrefix = "Осталось ";
                hero.TrafficNumber = FormatGbNumber(leftGb.Value);
                hero.TrafficSuffix = " из " + PaymentForm.FormatGb(account.TrafficLimitGb.Value);
                hero.TrafficFraction = fraction;
            }
            else if (account != null && account.TrafficLimitGb.HasValue && account.TrafficLimitGb.Value > 0)
            {
                hero.TrafficPrefix = string.Empty;
                // The number is stored without its unit because TrafficSuffix carries " ГБ в
                // месяц".
                hero.TrafficNumber = PaymentForm.FormatGb(account.TrafficLimitGb.Value).Replace(" ГБ", string.Empty);
                hero.TrafficSuffix = " ГБ в месяц";
            }

            // The command flags go through ActionsFor so the hero and the action row follow the
            // same rule.
            MyPlanActions actions = ActionsFor(topupsAvailable);
            hero.Renew = actions.Renew;
            hero.Topup = actions.Topup;
            return hero;
        }

        /// <summary>
        /// «Устройства» — что писал кабинет: привязано N из лимита.
        /// Без почты — просто «N устройств». Больше привязано, чем
        /// разрешено, — так и подписано, не как ошибка.
        /// </summary>
        public static string DevicesValue(AccountState account, bool hasEmail)
        {
            if (account == null || account.DeviceLimit <= 0) return string.Empty;
            int limit = account.DeviceLimit;
            // Without an email, or with an unknown or negative used count, only the limit is shown
            // with a plural noun.
            if (!hasEmail || !account.DevicesUsed.HasValue || account.DevicesUsed.Value < 0)
                return limit.ToString(CultureInfo.InvariantCulture) + " " + PaymentForm.Plural(limit, "устройство", "устройства", "устройств");

            int used = account.DevicesUsed.Value;
            // Over the limit, the text reads differently. For example, 3 used with a limit of 2
            // gives "Привязано 3 · в тарифе 2".
            if (used > limit)
                return "Привязано " + used.ToString(CultureInfo.InvariantCulture) + " · в тарифе " + limit.ToString(CultureInfo.InvariantCulture);
            return used.ToString(CultureInfo.InvariantCulture) + " из " + limit.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Больше привязано устройств, чем разрешает текущий тариф
        /// (см. также <see cref="UpgradeFits"/>).
        /// </summary>
        public static bool DevicesOver(AccountState account, bool hasEmail)
        {
            // The check needs an email, matching DevicesValue and DevicesLine, which show the used
            // count only when one is known.
            return hasEmail && account != null && account.DeviceLimit > 0
                && account.DevicesUsed.HasValue && account.DevicesUsed.Value > account.DeviceLimit;
        }

        /// <summary>«Тариф «Семейный»» — заголовок карточки тарифа.</summary>
        public static string UpgradeCardTitle(string plan)
        {
            return "Тариф «" + (plan ?? string.Empty) + "»";
        }

        /// <summary>«Перейти на «Семейную»» — подпись кнопки перехода на тариф.</summary>
        public static string UpgradeCtaLabel(string plan)
        {
            string name = plan ?? string.Empty;
            // A name ending in "ая" takes the accusative "ую", for example "Семейная" becomes
            // "Семейную". Length > 2 keeps a stem. Other names, such as "Семейный", fall back to
            // "Перейти на тариф «…»".
            if (name.Length > 2 && name.EndsWith("ая", StringComparison.Ordinal))
                return "Перейти на «" + name.Substring(0, name.Length - 2) + "ую»";
            return "Перейти на тариф «" + name + "»";
        }

        /// <summary>«Перейти на тариф «Семейный»» — заголовок раскрывающегося блока.</summary>
        public static string UpgradeFamilyTitle(string plan)
        {
            return "Перейти на тариф «" + (plan ?? string.Empty) + "»";
        }

        /// <summary>«Продлить тариф «Личный»» — раскрывающийся блок «Продлить» под карточкой тарифа.</summary>
        public static string RenewHeading(string plan)
        {
            // A null or empty plan gives the bare "Продлить".
            return string.IsNullOrEmpty(plan) ? "Продлить" : "Продлить тариф «" + plan + "»";
        }

        /// <summary>«от N ₽ в месяц»; 0 — строки нет.</summary>
        public static string FromPerMonth(int perMonthRub)
        {
            // A zero or negative price gives an empty string, so the line is hidden.
            return perMonthRub > 0 ? "от " + PaymentForm.FormatRub(perMonthRub) + " в месяц" : string.Empty;
        }

        /// <summary>
        /// «Продление подписки» — строка экрана продления; без сведений об
        /// автопродлении строки нет.
        /// </summary>
        public static string AutoRenewLine(bool? autoRenew, int? nextChargeRub)
        {
            // Only a missing value hides the line. The text is the same whether auto-renew is on
            // or off.
            if (!autoRenew.HasValue) return string.Empty;
            return "Продление подписки";
        }

        /// <summary>Экран успеха: тариф — «Подписка активна до …», докупка — «+N ГБ добавлено».</summary>
        public static string SuccessLine(bool topup, int topupGb, DateTime? paidUntilLocal)
        {
            if (topup)
                return topupGb > 0 ? "+" + PaymentForm.FormatGb(topupGb) + " добавлено" : "Пакет трафика добавлен.";
            // paidUntilLocal is expected to be in local time already and is formatted without
            // conversion.
            return paidUntilLocal.HasValue ? "Подписка активна до " + PaymentForm.FormatDate(paidUntilLocal.Value) : "Подписка продлена.";
        }

        /// <summary>Отличия тарифа от текущего: «5 устройств вместо 2 · 200 ГБ в месяц вместо 50».</summary>
        public static string FamilyDifference(BillingPlan sample, AccountState current)
        {
            // Passing null makes the overload fall back to the account's own traffic limit.
            return FamilyDifference(sample, current, null);
        }

        /// <summary>
        /// Заголовок карточки тарифа; без названия — «Мой тариф».
        /// </summary>
        public static string PlanCardTitle(string planName)
        {
            return string.IsNullOrEmpty(planName) ? MyPlanTexts.Caption : UpgradeCardTitle(planName);
        }

        /// <summary>
        /// currentPlanTrafficGb — трафик текущего тарифа без докупки; если не
        /// задан, берётся лимит аккаунта.
        /// </summary>
        public static string FamilyDifference(BillingPlan sample, AccountState current, int? currentPlanTrafficGb)
        {
            if (sample == null) return string.Empty;
            // The current traffic comes from the first available source: a positive explicit plan
            // value, then the account limit (which may include top-ups), then 0, which suppresses
            // the "вместо" comparison.
            int currentTraffic = currentPlanTrafficGb.HasValue && currentPlanTrafficGb.Value > 0
                ? currentPlanTrafficGb.Value
                : current != null && current.TrafficLimitGb.HasValue ? current.TrafficLimitGb.Value : 0;
            var parts = new System.Collections.Generic.List<string>(2);
            if (sample.DeviceLimit > 0)
            {
                string devices = sample.DeviceLimit.ToString(CultureInfo.InvariantCulture) + " " + PaymentForm.Plural(sample.DeviceLimit, "устройство", "устройства", "устройств");
                // "вместо" is added only when the sample offers more. For example, 5 devices
                // against a current 2 gives "5 устройств вместо 2". An equal or larger current
                // limit shows the sample figure alone.
                if (current != null && current.DeviceLimit > 0 && current.DeviceLimit < sample.DeviceLimit)
                    devices += " вместо " + current.DeviceLimit.ToString(CultureInfo.InvariantCulture);
                parts.Add(devices);
            }
            if (sample.TrafficGb.HasValue && sample.TrafficGb.Value > 0)
            {
                string traffic = PaymentForm.FormatGb(sample.TrafficGb.Value) + " в месяц";
                if (currentTraffic > 0 && currentTraffic < sample.TrafficGb.Value)
                    traffic += " вместо " + PaymentForm.FormatGb(currentTraffic).Replace(" ГБ", string.Empty);
                parts.Add(traffic);
            }
            // If the sample has neither devices nor traffic, its Subtitle is used instead, or an
            // empty string. Otherwise the parts are joined with " · ".
            return parts.Count == 0 ? (sample.Subtitle ?? string.Empty) : string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// Подпись кнопки «Продлить на n месяцев — N ₽» экрана продления;
        /// без срока или суммы — «Выбрать срок и продлить».
        /// </summary>
        public static string RenewLabel(int months, int rub)
        {
            // Both the months and the price must be positive. Otherwise the label falls back to
            // the generic RenewPick.
            return months > 0 && rub > 0
                ? "Продлить на " + PaymentForm.MonthsLabel(months) + " — " + PaymentForm.FormatRub(rub)
                : RenewPick;
        }

        /// <summary>«n устройств» — купленное число слотов.</summary>
        public static string DevicesTitle(int limit)
        {
            return limit.ToString(CultureInfo.InvariantCulture) + " " + PaymentForm.Plural(limit, "устройство", "устройства", "устройств");
        }

        /// <summary>«Занято мест: n из m».</summary>
        public static string SeatsLine(int used, int limit)
        {
            return "Занято мест: " + used.ToString(CultureInfo.InvariantCulture) + " из " + limit.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>«50 ГБ в месяц» — трафик карточки и строки тарифа.</summary>
        public static string TrafficTitle(int gb)
        {
            return PaymentForm.FormatGb(gb) + " в месяц";
        }

        /// <summary>«+150 ГБ докуплено» — подпись экрана «Мой тариф», «» без докупки.</summary>
        public static string ToppedUp(int planGb, int limitGb)
        {
            // The extra amount is the limit minus the plan traffic. For example, plan 50 and limit
            // 200 give "+150 ГБ докуплено". It is empty when there is no plan value or no excess.
            return planGb > 0 && limitGb > planGb ? "+" + PaymentForm.FormatGb(limitGb - planGb) + " докуплено" : string.Empty;
        }

        /// <summary>«Серверы в 7 странах».</summary>
        public static string ServersTitle(int count)
        {
            if (count <= 0) return string.Empty;
            // The singular form is used for counts ending in 1 except 11. For example, 1 and 21
            // give "стране", while 11 and 7 give "странах".
            bool oneStrana = count % 10 == 1 && count % 100 != 11;
            return "Серверы в " + count.ToString(CultureInfo.InvariantCulture) + (oneStrana ? " стране" : " странах");
        }

        /// <summary>«обновится 1 июня»; «» без даты сброса.</summary>
        public static string ResetsTail(string trafficResetAt)
        {
            DateTime? reset = BillingApi.ParseIsoUtc(trafficResetAt);
            // DayMonth converts to local time, so the day shown can differ from the UTC day.
            return reset.HasValue ? "обновится " + PlanStripTexts.DayMonth(reset.Value) : string.Empty;
        }

        /// <summary>«за месяц» / «за N месяцев».</summary>
        public static string UpgradePriceTail(int months)
        {
            // A count of 1 or less always reads "за месяц".
            return months > 1 ? " за " + PaymentForm.MonthsLabel(months) : " за месяц";
        }

        /// <summary>«Хватит на ваши N устройств».</summary>
        public static string FamilyFits(int used)
        {
            return "Хватит на ваши " + DevicesTitle(used);
        }

        /// <summary>
        /// «Хватит на ваши N устройств» — когда устройств больше, чем мест,
        /// а тариф с лимитом upgradeLimit их вмещает; иначе null.
        /// </summary>
        public static string UpgradeFits(AccountState account, bool hasEmail, int upgradeLimit)
        {
            // When DevicesOver is true, account is not null and DevicesUsed has a value, which the
            // .Value reads rely on. For example, 4 used with a limit of 2 and upgradeLimit 5 gives
            // a hint, while upgradeLimit 3 gives null.
            if (!DevicesOver(account, hasEmail) || upgradeLimit <= 0 || account.DevicesUsed.Value > upgradeLimit)
                return null;
            return FamilyFits(account.DevicesUsed.Value);
        }

        /// <summary>Сводный статус тарифа для карточки «Мой тариф».</summary>
        public static MyPlanStatus Status(AccountState account, bool hasEmail)
        {
            // The default pill is "Активна" with a success tone. It is returned for a null account
            // and when no check below matches.
            var ok = new MyPlanStatus { Text = Active, Tone = Sylevik.App.Ui.PillTone.Success, Glyph = Sylevik.App.Ui.LineIcons.Glyph.CircleCheck };
            if (account == null) return ok;
            int days = account.DaysLeft;
            // Expiry counts only with a known ExpireAt and auto-renew not explicitly on. A null
            // AutoRenew counts as off.
            bool lastCalendarDay = !string.IsNullOrEmpty(account.ExpireAt) && account.AutoRenew != true;
            double? left = TrafficLeftFraction(account);
            bool trafficOut = left.HasValue && left.Value <= 0;
            // The checks run in priority order: expiry within 3 days (danger), traffic out
            // (danger), expiry within 5 days (warn), too many devices (warn), traffic at or below
            // 10% (warn). For example, 4 days left with no traffic shows "Трафик закончился".
            if (lastCalendarDay && days <= 3)
                return new MyPlanStatus { Text = days <= 0 ? LastDay : PlanStripTexts.DaysLeftStatus(days), Tone = Sylevik.App.Ui.PillTone.Danger, Glyph = Sylevik.App.Ui.LineIcons.Glyph.Clock };
            if (trafficOut)
                return new MyPlanStatus { Text = TrafficOutTitle, Tone = Sylevik.App.Ui.PillTone.Danger, Glyph = Sylevik.App.Ui.LineIcons.Glyph.TriangleAlert };
            if (lastCalendarDay && days <= 5)
                return new MyPlanStatus { Text = PlanStripTexts.DaysLeftStatus(days), Tone = Sylevik.App.Ui.PillTone.Warn, Glyph = Sylevik.App.Ui.LineIcons.Glyph.Clock };
            if (DevicesOver(account, hasEmail))
                return new MyPlanStatus { Text = DevicesOverTitle, Tone = Sylevik.App.Ui.PillTone.Warn, Glyph = Sylevik.App.Ui.LineIcons.Glyph.TriangleAlert };
            // 0.1 means 10% of the limit. For example, 4 GB left of 50 gives 0.08, which triggers
            // the warning.
            if (left.HasValue && left.Value <= 0.1)
                return new MyPlanStatus { Text = TrafficLowTitle, Tone = Sylevik.App.Ui.PillTone.Warn, Glyph = Sylevik.App.Ui.LineIcons.Glyph.TriangleAlert };
            return ok;
        }
    }

    /// <summary>
    /// One resolved pill: the text, tone and glyph chosen by MyPlanTexts.Status.
    /// </summary>
    internal sealed class MyPlanStatus
    {
        public string Text;
        public Sylevik.App.Ui.PillTone Tone;
        public Sylevik.App.Ui.LineIcons.Glyph Glyph;
    }

    /// <summary>Какие команды показать на экране «Мой тариф».</summary>
    internal struct MyPlanActions
    {
        public readonly bool Renew;
        public readonly bool Topup;

        /// <summary>
        /// Immutable pair of visibility flags, built only by MyPlanTexts.ActionsFor in this code.
        /// </summary>
        public MyPlanActions(bool renew, bool topup)
        {
            Renew = renew;
            Topup = topup;
        }
    }

    /// <summary>Шапка «Мой тариф» — данные, собранные MyPlanTexts.Hero.</summary>
    internal sealed class MyPlanHeroModel
    {
        public string PlanName;
        public string DaysNumber;
        public string DaysUnit;
        public string UntilDate;
        public string TrafficPrefix;
        public string TrafficNumber;
        public string TrafficSuffix;
        public double? TrafficFraction;
        public bool Renew;
        public bool Topup;

        /// <summary>
        /// The prefix is added here, so UntilDate holds only the formatted date, and an empty date
        /// hides the whole line.
        /// </summary>
        public string UntilLine
        {
            get { return string.IsNullOrEmpty(UntilDate) ? string.Empty : "Действует до " + UntilDate; }
        }

        /// <summary>
        /// Hero leaves DaysNumber null when there are no days left, which turns this off.
        /// </summary>
        public bool HasDays
        {
            get { return !string.IsNullOrEmpty(DaysNumber); }
        }

        /// <summary>
        /// This is false when Hero found no positive traffic limit. TrafficFraction can still be
        /// null when this is true, in which case the text shows but there is no bar.
        /// </summary>
        public bool HasTraffic
        {
            get { return !string.IsNullOrEmpty(TrafficNumber); }
        }
    }
}
