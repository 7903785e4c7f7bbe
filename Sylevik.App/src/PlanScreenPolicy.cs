using System;
using System.Collections.Generic;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Решения экрана-кассы — без единого вызова платёжного контура.
    /// </summary>
    internal static class PlanScreenPolicy
    {
        /// <summary>Активная подписка показывает «Мой тариф»; пробный и истёкший — кассу.</summary>
        public static bool ShowsMyPlan(AccountState account)
        {
            // A trial account never gets "My plan", even with status "active". The status match is
            // exact and case-sensitive.
            return account != null && !account.IsTrial && string.Equals(account.Status, "active", StringComparison.Ordinal);
        }

        /// <summary>
        /// Семейство текущей подписки: по коду тарифа, а без кода — по точному
        /// совпадению названия с карточкой, не являющейся пакетом доп. трафика.
        /// </summary>
        public static string CurrentFamily(AccountState account, IList<BillingPlan> plans)
        {
            if (account == null) return null;
            if (!string.IsNullOrEmpty(account.PlanCode))
            {
                // If a card's family equals the code, the code itself is the family. Otherwise
                // FamilyOf derives it from the code.
                BillingPlan byCode = SampleOf(account.PlanCode, plans);
                return byCode != null ? account.PlanCode : PaymentForm.FamilyOf(account.PlanCode);
            }
            if (string.IsNullOrEmpty(account.PlanTitle) || plans == null) return null;
            for (int i = 0; i < plans.Count; i++)
            {
                // The title match is exact. The first non-top-up card wins, so duplicate titles
                // resolve by list order.
                if (!string.Equals(plans[i].Title, account.PlanTitle, StringComparison.Ordinal)) continue;
                if (PaymentForm.IsTopupCode(plans[i].Code)) continue;
                return PaymentForm.FamilyOf(plans[i]);
            }
            return null;
        }

        /// <summary>
        /// Месячная цена семейства по всем его карточкам: цена месячной карточки,
        /// иначе цена первой найденной, делённая на число месяцев.
        /// </summary>
        public static int FamilyRank(string family, IList<BillingPlan> plans)
        {
            if (plans == null || string.IsNullOrEmpty(family)) return 0;
            BillingPlan anyMonthly = null;
            for (int i = 0; i < plans.Count; i++)
            {
                BillingPlan p = plans[i];
                if (PaymentForm.IsTopupCode(p.Code) || !string.Equals(PaymentForm.FamilyOf(p), family, StringComparison.Ordinal)) continue;
                // The first monthly card returns immediately, so a later monthly card of the same
                // family is ignored.
                if (p.Months == 1) return p.PriceRub;
                if (anyMonthly == null) anyMonthly = p;
            }
            // Integer division truncates, e.g. 2990 for 3 months gives 996. The result is 0 if the
            // family has no cards or Months is not positive.
            return anyMonthly != null && anyMonthly.Months > 0 ? anyMonthly.PriceRub / anyMonthly.Months : 0;
        }

        /// <summary>
        /// Семейство для улучшения: больше устройств, а при равном числе —
        /// больше трафика, чем у текущего и уже найденных.
        /// </summary>
        public static string UpgradeFamily(string currentFamily, IList<BillingPlan> plans)
        {
            if (plans == null || plans.Count == 0) return null;
            BillingPlan current = SampleOf(currentFamily, plans);
            // With an unknown current family the bar starts at 0 devices and 0 GB, so any card
            // with devices or traffic qualifies.
            int currentDevices = current == null ? 0 : current.DeviceLimit;
            int currentTraffic = current == null || !current.TrafficGb.HasValue ? 0 : current.TrafficGb.Value;

            string best = null;
            // The search starts from the current plan, so only a strictly better family is
            // returned. If none exists, the result is null.
            int bestDevices = currentDevices;
            int bestTraffic = currentTraffic;
            for (int i = 0; i < plans.Count; i++)
            {
                BillingPlan p = plans[i];
                string family = PaymentForm.FamilyOf(p);
                if (string.IsNullOrEmpty(family) || string.Equals(family, currentFamily, StringComparison.Ordinal) || PaymentForm.IsTopupCode(p.Code)) continue;
                // Unlimited or unknown traffic (null) counts as 0 GB.
                int traffic = p.TrafficGb.HasValue ? p.TrafficGb.Value : 0;
                // More devices always wins. Traffic breaks only exact device ties, and on full
                // ties the earlier card is kept.
                if (p.DeviceLimit > bestDevices
                    || (p.DeviceLimit == bestDevices && traffic > bestTraffic))
                {
                    best = family;
                    bestDevices = p.DeviceLimit;
                    bestTraffic = traffic;
                }
            }
            return best;
        }

        /// <summary>
        /// Первая карточка семейства как образец.
        /// </summary>
        public static BillingPlan SampleOf(string family, IList<BillingPlan> plans)
        {
            if (plans == null || string.IsNullOrEmpty(family)) return null;
            for (int i = 0; i < plans.Count; i++)
            {
                // Top-up cards are not skipped here, so the first card in list order is returned
                // even if it is a top-up.
                if (string.Equals(PaymentForm.FamilyOf(plans[i]), family, StringComparison.Ordinal)) return plans[i];
            }
            return null;
        }

        /// <summary>
        /// Наименьшая цена в месяц по семейству с учётом акции; 0 — цен нет.
        /// </summary>
        public static int MinPerMonthRub(string family, IList<BillingPlan> plans) { return MinPerMonthRub(family, plans, null, false); }

        public static int MinPerMonthRub(string family, IList<BillingPlan> plans, OfferInfo offer, bool showcaseEnabled)
        {
            int min = 0;
            if (plans == null) return 0;
            for (int i = 0; i < plans.Count; i++)
            {
                BillingPlan p = plans[i];
                // Non-positive months or price are skipped, which also prevents division by zero
                // below.
                if (p.Months <= 0 || p.PriceRub <= 0) continue;
                if (!string.Equals(PaymentForm.FamilyOf(p), family, StringComparison.Ordinal)) continue;
                // The offer price is rounded half away from zero, e.g. 2995 over 2 months = 1497.5
                // gives 1498.
                int perMonth = (int)Math.Round((double)OfferPricePolicy.PriceFor(offer, showcaseEnabled, p.Code, PaymentForm.PeriodOf(p), p.PriceRub) / p.Months, MidpointRounding.AwayFromZero);
                // 0 means "nothing yet", so the first priced card seeds the minimum.
                if (min == 0 || perMonth < min) min = perMonth;
            }
            return min;
        }
    }
}
