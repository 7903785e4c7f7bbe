using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// The broadcasts of this launch: the received set (Store), what was shown of them (Ledger),
    /// and the choice of the home banner and of the broadcast window. An offer broadcast is judged
    /// against the live offer: it stays only while its campaign's discount is running and unpaid,
    /// and its window waits until the start-up offer is known.
    /// </summary>
    public sealed class BroadcastDesk
    {
        private readonly DateTime _launchStartedUtc;

        public BroadcastDesk(DateTime launchStarted)
        {
            _launchStartedUtc = launchStarted.Kind == DateTimeKind.Local ? launchStarted.ToUniversalTime() : launchStarted;
            Ledger = new BroadcastLedger();
            Store = new BroadcastStore();
            OfferShownThisLaunch = new HashSet<string>(StringComparer.Ordinal);
            OfferScreenThisLaunch = new HashSet<string>(StringComparer.Ordinal);
        }

        public BroadcastLedger Ledger { get; private set; }
        public BroadcastStore Store { get; private set; }

        /// <summary>Whether an offer campaign was already paid from this machine.</summary>
        public Func<string, bool> CampaignPaid { get; set; }

        /// <summary>The offer the server answered last, and when it was asked for.</summary>
        public OfferInfo LiveOffer { get; set; }
        public DateTime? LiveOfferAsOfUtc { get; set; }

        /// <summary>A broadcast window waits for the offer answer; set by DecideModal.</summary>
        public bool ModalAwaitsOffer { get; set; }

        /// <summary>Campaigns whose broadcast window was shown in this launch.</summary>
        public HashSet<string> OfferShownThisLaunch { get; private set; }

        /// <summary>Campaigns whose offer screen was shown in this launch.</summary>
        public HashSet<string> OfferScreenThisLaunch { get; private set; }

        public static bool DiscountActive(OfferInfo offer, DateTime nowUtc)
        {
            return offer != null && !string.IsNullOrEmpty(offer.CampaignId) && offer.DiscountPercent > 0
                && !offer.IsUsedUp && (!offer.ValidUntilUtc.HasValue || offer.ValidUntilUtc.Value > nowUtc);
        }

        public BroadcastApplyResult Apply(IList<BroadcastNotice> notices, bool authoritative, DateTime nowUtc, string owner)
        {
            bool ownerChanged;
            bool changed = Store.Merge(notices, authoritative, nowUtc, owner, out ownerChanged);
            BroadcastApplyResult result = new BroadcastApplyResult { Changed = changed, Persist = changed || ownerChanged };
            foreach (BroadcastNotice n in Current(nowUtc)) result.Current.Add(n.ToString());
            return result;
        }

        /// <summary>The broadcasts to show as cards, newest first; none while the store is sealed.</summary>
        public List<BroadcastNotice> Current(DateTime nowUtc)
        {
            List<BroadcastNotice> list = new List<BroadcastNotice>();
            if (Store.Sealed) return list;
            foreach (StoredBroadcast s in Store.Items)
            {
                if (nowUtc - s.LastHeardUtc > BroadcastStore.MaxAge) continue;
                if (Paid(s.Notice.OfferCampaignId)) continue;
                list.Add(s.Notice);
            }
            return list;
        }

        /// <summary>An account boundary: nothing shows until the next account's broadcasts come.</summary>
        public bool Seal()
        {
            return Store.Seal();
        }

        /// <summary>The banner for the home line: the newest banner broadcast not hidden.</summary>
        public BroadcastNotice HomeBanner(DateTime nowUtc, bool promoOn)
        {
            foreach (BroadcastNotice n in Current(nowUtc))
            {
                if (n.Display != BroadcastDisplay.Banner || (n.Marketing && !promoOn)) continue;
                if (Ledger.IsBannerHidden(n.Id)) continue;
                return n;
            }
            return null;
        }

        /// <summary>True for the first view of this banner in this launch, which is then reported.</summary>
        public bool NoteBannerShown(BroadcastNotice notice)
        {
            return notice != null && Ledger.NoteBannerSeen(notice.Id, DateTime.UtcNow, _launchStartedUtc);
        }

        /// <summary>
        /// The broadcast window to show now, by repeat rule and age (oldest due first). An offer
        /// window yields to an offer screen of the same campaign already shown this launch, and waits
        /// while the offer answer is not in.
        /// </summary>
        public BroadcastModalDecision DecideModal(DateTime nowUtc, bool promoOn, bool startupOfferSettled)
        {
            List<BroadcastNotice> due = DueModals(nowUtc, promoOn);
            for (int i = due.Count - 1; i >= 0; i--)
            {
                BroadcastNotice n = due[i];
                string campaign = n.OfferCampaignId;
                if (campaign == null) return new BroadcastModalDecision(BroadcastModalVerdict.Show, n);
                if (OfferScreenThisLaunch.Contains(campaign))
                    return new BroadcastModalDecision(BroadcastModalVerdict.AfterOfferScreen, n);
                if (!startupOfferSettled || !LiveOfferAsOfUtc.HasValue)
                {
                    ModalAwaitsOffer = true;
                    return new BroadcastModalDecision(BroadcastModalVerdict.AwaitsOffer, n);
                }
                if (LiveOffer != null && string.Equals(LiveOffer.CampaignId, campaign, StringComparison.Ordinal)
                    && DiscountActive(LiveOffer, nowUtc))
                    return new BroadcastModalDecision(BroadcastModalVerdict.Show, n);
                // A campaign the live offer does not carry is left to JudgeOffers.
            }
            return BroadcastModalDecision.Nothing;
        }

        public void NoteModalShown(BroadcastNotice notice, DateTime nowUtc)
        {
            if (notice == null) return;
            Ledger.NoteShown(notice.Id, nowUtc);
            if (notice.OfferCampaignId != null) OfferShownThisLaunch.Add(notice.OfferCampaignId);
        }

        /// <summary>
        /// Records how the window was closed. neverAgainTaken tells whether "never again" took
        /// effect; the result tells whether stored state changed.
        /// </summary>
        public bool NoteModalClosed(BroadcastNotice notice, bool neverAgain, out bool neverAgainTaken)
        {
            neverAgainTaken = false;
            if (notice == null || !neverAgain) return false;
            neverAgainTaken = Ledger.MarkNeverAgain(notice.Id);
            return neverAgainTaken;
        }

        /// <summary>
        /// Offer campaigns a broadcast window claims in this launch (shown, or due and waiting), so
        /// the offer balloon, the start-up offer and the trial paywall give way to it.
        /// </summary>
        public HashSet<string> OfferCampaignsHeld(DateTime nowUtc, bool promoOn)
        {
            HashSet<string> held = new HashSet<string>(OfferShownThisLaunch, StringComparer.Ordinal);
            foreach (BroadcastNotice n in DueModals(nowUtc, promoOn))
                if (n.OfferCampaignId != null) held.Add(n.OfferCampaignId);
            return held;
        }

        /// <summary>
        /// Removes offer broadcasts whose campaign was paid, or that the live offer (asked for after
        /// they were heard) no longer carries with a running discount. Returns the removed ones.
        /// </summary>
        public List<StoredBroadcast> JudgeOffers(DateTime nowUtc)
        {
            List<StoredBroadcast> removed = new List<StoredBroadcast>();
            foreach (StoredBroadcast s in new List<StoredBroadcast>(Store.Items))
            {
                string campaign = s.Notice.OfferCampaignId;
                if (campaign == null) continue;
                bool gone = Paid(campaign);
                if (!gone && LiveOfferAsOfUtc.HasValue && LiveOfferAsOfUtc.Value >= s.ReceivedAtUtc)
                {
                    gone = LiveOffer == null || !string.Equals(LiveOffer.CampaignId, campaign, StringComparison.Ordinal)
                        || !DiscountActive(LiveOffer, nowUtc);
                }
                if (gone && Store.Remove(s.Notice.Id)) removed.Add(s);
            }
            return removed;
        }

        // Due windows, newest first (Current's order).
        private List<BroadcastNotice> DueModals(DateTime nowUtc, bool promoOn)
        {
            List<BroadcastNotice> due = new List<BroadcastNotice>();
            foreach (BroadcastNotice n in Current(nowUtc))
            {
                if (n.Display != BroadcastDisplay.Modal || (n.Marketing && !promoOn)) continue;
                if (Ledger.ModalDue(n, nowUtc, _launchStartedUtc)) due.Add(n);
            }
            return due;
        }

        private bool Paid(string campaign)
        {
            if (campaign == null) return false;
            Func<string, bool> paid = CampaignPaid;
            try { return paid != null && paid(campaign); }
            catch (Exception) { return false; }
        }
    }
}
