/*
 * Chooses which term row of a plan family is preselected and which row is cheapest per month, and
 * picks the badge text for a row. Both selection methods first filter the family's rows through
 * TermsOf. They then either take the shortest term or pass the pool to BestPerMonthIn. Prices come
 * from the caller's priceOf, and a row counts as discounted only by comparison with its own list
 * price.
 */
using System;
using System.Collections.Generic;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Решения экрана-витрины — без единого вызова платёжного контура, только
    /// сравнение уже известных сумм.
    /// </summary>
    internal static class ShowcaseRowPolicy
    {
        public const PreselectRule Preselect = PreselectRule.Shortest;

        public const string BestBadge = "Выгоднее всего";

        public const string OfferBadge = "По акции";

        public static bool BestBadgeShown
        {
            get { return false; }
        }

        /// <summary>
        /// Предвыбранная строка семейства. При Shortest строки со скидкой, если они
        /// есть, сужают выбор, и решает лучшая цена в месяц; без скидок — самый
        /// короткий срок.
        /// </summary>
        public static string PreselectCode(IList<BillingPlan> plans, string family, Func<BillingPlan, int> priceOf, PreselectRule rule = PreselectRule.Shortest)
        {
            // Without a price function no row can be compared, so nothing is preselected.
            if (priceOf == null) return null;
            List<BillingPlan> all = TermsOf(plans, family);
            if (all.Count == 0) return null;
            PreselectRule r = rule;
            if (rule == PreselectRule.Shortest)
            {
                // A row counts as discounted when priceOf returns less than its list price. If any
                // such rows exist, only they remain and the rule switches to best value, so an
                // offer overrides the shortest-term default.
                List<BillingPlan> discounted = all.FindAll(delegate(BillingPlan p) { return priceOf(p) < p.PriceRub; });
                if (discounted.Count > 0) { all = discounted; r = PreselectRule.BestValue; }
            }
            if (r == PreselectRule.BestValue) return BestPerMonthIn(all, priceOf).Code;
            BillingPlan shortest = all[0];
            for (int i = 1; i < all.Count; i++)
            {
                // The strict comparison keeps the first row among rows with equal terms.
                if (all[i].Months < shortest.Months) shortest = all[i];
            }
            return shortest.Code;
        }

        public static string BestPerMonthCode(IList<BillingPlan> plans, string family, Func<BillingPlan, int> priceOf)
        {
            if (priceOf == null) return null;
            List<BillingPlan> all = TermsOf(plans, family);
            // A single row has nothing to be best against, so zero or one row gives null.
            if (all.Count <= 1) return null;
            return BestPerMonthIn(all, priceOf).Code;
        }

        static List<BillingPlan> TermsOf(IList<BillingPlan> plans, string family)
        {
            List<BillingPlan> all = new List<BillingPlan>();
            if (plans == null) return all;
            for (int i = 0; i < plans.Count; i++)
            {
                BillingPlan p = plans[i];
                // Rows with no term or no positive price are dropped, which also keeps the
                // per-month division in BestPerMonthIn from dividing by zero months.
                if (p == null || p.Months <= 0 || p.PriceRub <= 0) continue;
                if (!string.Equals(PaymentForm.FamilyOf(p), family, StringComparison.Ordinal)) continue;
                all.Add(p);
            }
            return all;
        }

        static BillingPlan BestPerMonthIn(List<BillingPlan> pool, Func<BillingPlan, int> priceOf)
        {
            BillingPlan best = null;
            double bestPerMonth = 0;
            for (int i = 0; i < pool.Count; i++)
            {
                BillingPlan p = pool[i];
                double perMonth = (double)priceOf(p) / p.Months;
                // Per-month prices within half a ruble of each other count as equal, and then the
                // shorter term wins. Example: 12 months at 3594 (299.5 per month) followed by 1
                // month at 300; 300 is not below 299.0 but differs by only 0.5, so the 1-month row
                // is taken. The comparison base then moves to each newly picked row.
                if (best == null || perMonth < bestPerMonth - 0.5 ||
                    (Math.Abs(perMonth - bestPerMonth) <= 0.5 && p.Months < best.Months))
                {
                    best = p;
                    bestPerMonth = perMonth;
                }
            }
            return best;
        }

        /// <summary>
        /// Текст отметки строки: «Выгоднее всего», «По акции» или «−N%» экономии.
        /// </summary>
        public static string BadgeTextFor(bool best, bool discounted, int savingsPercent)
        {
            // A best badge takes priority over a discount, and a discount over a percentage; zero
            // or negative savings give an empty badge.
            if (best) return BestBadge;
            if (discounted) return OfferBadge;
            if (savingsPercent <= 0) return string.Empty;
            return "−" + savingsPercent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        // Акцентом рисуются только отметки выгоды и акции.
        public static bool BadgeIsAccent(string badge)
        {
            // The comparison is ordinal against the two constants, so a percentage badge is never
            // drawn as an accent.
            return string.Equals(badge, BestBadge, StringComparison.Ordinal) || string.Equals(badge, OfferBadge, StringComparison.Ordinal);
        }

        /// <summary>
        /// Экономия за срок ниже этого порога не показывается.
        /// </summary>
        public const int TermSavingFloor = 5;

        public static int TermSaving(int percent)
        {
            // For example, 4 percent becomes 0 and is hidden, while 5 percent stays 5.
            return percent < TermSavingFloor ? 0 : percent;
        }
    }
}
