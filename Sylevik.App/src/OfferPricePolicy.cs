using System;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Which price an offer gives a plan. The offer's prices come from the server's offer rows
    /// (OfferInfo.AllPeriods / Periods); the client only picks the row that belongs to a plan and
    /// never invents a price. Whether a payment went through is only ever the server's word.
    /// </summary>
    internal static class OfferPricePolicy
    {
        /// <summary>Shown and not expired: not null, before ValidUntilUtc, and not used up.</summary>
        public static bool IsLive(OfferInfo offer, DateTime nowUtc)
        {
            return offer != null
                && (!offer.ValidUntilUtc.HasValue || nowUtc < offer.ValidUntilUtc.Value)
                && !offer.IsUsedUp;
        }

        /// <summary>The offer's period with this period code, or null.</summary>
        public static OfferPeriod FindPeriod(OfferInfo offer, string periodCode)
        {
            if (offer == null || string.IsNullOrEmpty(periodCode))
            {
                return null;
            }
            foreach (OfferPeriod period in offer.Periods)
            {
                if (string.Equals(period.PeriodCode, periodCode, StringComparison.Ordinal))
                {
                    return period;
                }
            }
            return null;
        }

        /// <summary>
        /// The full price to show after the server refused the offer price: the server's
        /// fullRub when it named one, otherwise the price already known.
        /// </summary>
        public static int FullPriceAfterRejection(OfferPayRejection rejection, int knownFullRub)
        {
            return rejection != null && rejection.FullRub.HasValue && rejection.FullRub.Value > 0
                ? rejection.FullRub.Value
                : knownFullRub;
        }

        /// <summary>
        /// The offer price of a plan: true with the row's offer price when the offer is live and
        /// has a row for this plan that is below the list price; otherwise false with the list
        /// price.
        /// </summary>
        public static bool TryDiscount(OfferInfo offer, bool live, string planCode, string periodCode, int listRub, out int offerRub)
        {
            offerRub = listRub;
            if (!live || offer == null)
            {
                return false;
            }
            OfferPeriod row = RowFor(offer, planCode, periodCode);
            if (row == null || row.OfferRub <= 0 || row.OfferRub >= listRub)
            {
                return false;
            }
            offerRub = row.OfferRub;
            return true;
        }

        public static int PriceFor(OfferInfo offer, bool live, string planCode, string periodCode, int listRub)
        {
            int rub;
            TryDiscount(offer, live, planCode, periodCode, listRub, out rub);
            return rub;
        }

        /// <summary>
        /// How the showcase pays a plan with the offer the server serves now: Refuse when the
        /// offer is gone, NeedsClaim when it still can't be paid, FullPrice when it no longer
        /// covers the plan (stale names why), WithOffer otherwise.
        /// </summary>
        public static ShowcasePayAction PlanPayAction(OfferInfo offer, bool live, string planCode, string periodCode, int listRub, out string stale)
        {
            stale = null;
            if (offer == null || !live)
            {
                stale = offer == null ? "no_offer" : "expired";
                return ShowcasePayAction.Refuse;
            }
            if (!offer.CanPay)
            {
                return ShowcasePayAction.NeedsClaim;
            }
            int rub;
            if (!TryDiscount(offer, true, planCode, periodCode, listRub, out rub))
            {
                stale = "no_row";
                return ShowcasePayAction.FullPrice;
            }
            return ShowcasePayAction.WithOffer;
        }

        /// <summary>
        /// Why the showcase may not take the offer's prices (for the log), or null when it may.
        /// With payableOnly an offer that can be neither paid nor claimed is blocked too.
        /// </summary>
        public static string ShowcaseBlockReason(OfferInfo offer, OfferPolicy policy, bool payableOnly, DateTime nowUtc)
        {
            if (offer == null)
            {
                return "акции нет";
            }
            if (policy == null || !policy.ApplyPricesToShowcase)
            {
                return "правила акции не разрешают цены на витрине";
            }
            if (offer.IsUsedUp)
            {
                return "акция исчерпана";
            }
            if (!IsLive(offer, nowUtc))
            {
                return "акция истекла";
            }
            if (offer.AllPeriods.Count == 0)
            {
                return "у акции нет строк сетки";
            }
            if (payableOnly && !offer.CanPay && !OfferPayPolicy.RequiresClaim(offer))
            {
                return "акцию нельзя оплатить";
            }
            return null;
        }

        /// <summary>
        /// The row of a plan: the row with this pay code, or, for rows without one, the row of
        /// this period whose plan code (the offer plan with the period swapped in) is this plan.
        /// </summary>
        private static OfferPeriod RowFor(OfferInfo offer, string planCode, string periodCode)
        {
            if (string.IsNullOrEmpty(planCode))
            {
                return null;
            }
            foreach (OfferPeriod row in offer.AllPeriods)
            {
                string code = string.IsNullOrEmpty(row.PayCode)
                    ? OfferPayPolicy.PayCode(offer.PlanCode, row.PeriodCode)
                    : row.PayCode;
                if (string.Equals(code, planCode, StringComparison.Ordinal)
                    && (string.IsNullOrEmpty(periodCode) || string.Equals(row.PeriodCode, periodCode, StringComparison.Ordinal)))
                {
                    return row;
                }
            }
            return null;
        }
    }
}
