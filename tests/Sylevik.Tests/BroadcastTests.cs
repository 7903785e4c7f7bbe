/*
 * Checks broadcast notices from end to end: parsing a feed element through a link filter, the
 * ledger that decides by repeat rule when a modal is due again, and the store that merges pulses,
 * seals at an account boundary and drops stale entries on restore. It also checks the desk that
 * brings these together to choose one modal per call, hold an offer window until a matching live
 * offer is known, and show each banner once. Notices are built from JSON strings, so each case
 * changes only the fields under test.
 */
using System;
using System.Collections.Generic;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class BroadcastTests
    {
        /// <summary>
        /// Builds a service broadcast with two spans and a modal display. The link filter accepts
        /// only URLs under one prefix, so any other open_url button is dropped.
        /// </summary>
        private static BroadcastNotice Notice(string id, string repeat, string button)
        {
            return BroadcastNotice.ParseElement(Json.Parse(
                "{\"id\":\"" + id + "\",\"kind\":\"broadcast\",\"category\":\"service\",\"createdAt\":\"2026-09-29T09:00:00Z\","
                + "\"data\":{\"title\":\"Работы\",\"spans\":[{\"text\":\"С 23:00 \"},{\"text\":\"обрывы\",\"tone\":\"warn\",\"bold\":true}],"
                + "\"tone\":\"warn\",\"display\":\"modal\",\"repeat\":\"" + repeat + "\"" + (button == null ? "" : ",\"button\":" + button) + "}}"),
                url => url.StartsWith("https://sylevik.example/", StringComparison.Ordinal));
        }

        [Fact]
        public void ElementParsesIntoNoticeWithSpansAndButton()
        {
            BroadcastNotice n = Notice("n1", "daily", "{\"label\":\"Открыть\",\"action\":\"open_url\",\"url\":\"https://sylevik.example/x\"}");
            // PlainText is the span texts joined with no separator.
            Assert.Equal("С 23:00 обрывы", n.PlainText);
            Assert.Equal(BroadcastSpanTone.Warn, n.Spans[1].Tone);
            Assert.True(n.Spans[1].Bold);
            Assert.Equal(BroadcastDisplay.Modal, n.Display);
            Assert.Equal(BroadcastRepeat.Daily, n.Repeat);
            Assert.Equal(BroadcastAction.OpenUrl, n.Button.Action);
            Assert.Equal(new DateTime(2026, 9, 29, 9, 0, 0, DateTimeKind.Utc), n.CreatedAtUtc);

            // The wire form reads back to the same notice.
            BroadcastNotice again = BroadcastNotice.ParseElement(n.ToWire(), null);
            // Read back with no link filter, the wire form gives the same JSON.
            Assert.Equal(Json.Serialize(n.ToWire()), Json.Serialize(again.ToWire()));
        }

        [Fact]
        public void RefusedLinkOrIncompleteButtonIsDroppedAndBadElementRefused()
        {
            // A link outside the allowed prefix drops the button but keeps the notice.
            Assert.Null(Notice("n1", "once", "{\"label\":\"Открыть\",\"action\":\"open_url\",\"url\":\"https://evil.example/\"}").Button);
            // An offer button without a campaignId is incomplete and is dropped.
            Assert.Null(Notice("n2", "once", "{\"label\":\"Скидка\",\"action\":\"offer\"}").Button);
            // An empty title refuses the whole element, and so does a kind other than broadcast.
            Assert.Null(BroadcastNotice.ParseElement(Json.Parse("{\"id\":\"x\",\"kind\":\"broadcast\",\"data\":{\"title\":\"\"}}"), null));
            Assert.Null(BroadcastNotice.ParseElement(Json.Parse("{\"id\":\"x\",\"kind\":\"promo\",\"data\":{\"title\":\"t\"}}"), null));
        }

        [Fact]
        public void WindowIsDueByItsRepeatRule()
        {
            // ModalDue takes both now and the launch time, so every_launch can tell a new launch
            // from the current one.
            DateTime launch = new DateTime(2026, 10, 1, 8, 0, 0, DateTimeKind.Utc);
            DateTime now = launch.AddMinutes(5);
            BroadcastLedger ledger = new BroadcastLedger();
            BroadcastNotice once = Notice("once", "once", null);
            BroadcastNotice daily = Notice("daily", "daily", null);
            BroadcastNotice every = Notice("every", "every_launch", null);
            foreach (BroadcastNotice n in new[] { once, daily, every })
            {
                Assert.True(ledger.ModalDue(n, now, launch));
                ledger.NoteShown(n.Id, now);
                // Once noted as shown, none of the three is due again a minute later within the
                // same launch.
                Assert.False(ledger.ModalDue(n, now.AddMinutes(1), launch));
            }

            // A later launch on the same day: only the every-launch window comes back.
            DateTime nextLaunch = now.AddHours(2);
            Assert.False(ledger.ModalDue(once, nextLaunch, nextLaunch));
            Assert.False(ledger.ModalDue(daily, nextLaunch, nextLaunch));
            Assert.True(ledger.ModalDue(every, nextLaunch, nextLaunch));
            // A day later the daily one is due again, unless the user said never again.
            DateTime tomorrow = now.AddHours(25);
            // Launch at 08:00 and show at 08:05, so tomorrow is 09:05 on the next day and daily is
            // due again.
            Assert.True(ledger.ModalDue(daily, tomorrow, tomorrow));
            // MarkNeverAgain returns true when it changes the ledger.
            Assert.True(ledger.MarkNeverAgain(daily.Id));
            Assert.False(ledger.ModalDue(daily, tomorrow, tomorrow));

            BroadcastLedger restored = new BroadcastLedger();
            restored.Restore(ledger.ToJson());
            // Shown times and never-again marks survive ToJson and Restore.
            Assert.False(restored.ModalDue(daily, tomorrow, tomorrow));
            Assert.False(restored.ModalDue(once, tomorrow, tomorrow));
        }

        [Fact]
        public void StoreReplacesOnPulseSealsAtAccountBoundaryAndAdopts()
        {
            DateTime now = new DateTime(2026, 10, 1, 8, 0, 0, DateTimeKind.Utc);
            BroadcastStore store = new BroadcastStore();
            bool ownerChanged;
            // A merge with the replace flag set returns true when the store changed; without the
            // flag the missing "b" is kept and nothing changes.
            Assert.True(store.Merge(new List<BroadcastNotice> { Notice("a", "once", null), Notice("b", "once", null) }, true, now, "acc1", out ownerChanged));
            Assert.False(store.Merge(new List<BroadcastNotice> { Notice("a", "once", null) }, false, now, "acc1", out ownerChanged));
            Assert.Equal(2, store.Count);
            // The replacing pulse drops "b", leaving only "a".
            Assert.True(store.Merge(new List<BroadcastNotice> { Notice("a", "once", null) }, true, now, "acc1", out ownerChanged));
            Assert.Equal(1, store.Count);

            // Seal returns true when it changes the state, and the sealed flag is passed to
            // Restore separately.
            Assert.True(store.Seal());
            BroadcastStore restored = new BroadcastStore();
            // Restored one day later, well within the retention period.
            restored.Restore(store.ToJson(), null, now.AddDays(1), store.Sealed);
            Assert.True(restored.Sealed);
            Assert.Equal(1, restored.Count);
            // Another account does not see what the first one received.
            Assert.True(restored.Adopt("acc2"));
            Assert.True(restored.IsEmpty);

            // Broadcasts not heard again for a month are not restored.
            BroadcastStore old = new BroadcastStore();
            old.Restore(store.ToJson(), null, now.AddDays(31), false);
            Assert.True(old.IsEmpty);
        }

        private static BroadcastNotice Element(string id, string created, string display, string repeat, string button)
        {
            // Like Notice, but with no link filter and with the creation time, display, repeat and
            // button left to the caller.
            return BroadcastNotice.ParseElement(Json.Parse("{\"id\":\"" + id + "\",\"kind\":\"broadcast\",\"category\":\"service\",\"createdAt\":\"" + created + "\","
                + "\"data\":{\"title\":\"t\",\"display\":\"" + display + "\",\"repeat\":\"" + repeat + "\"" + (button == null ? "" : ",\"button\":" + button) + "}}"), null);
        }

        [Fact]
        public void DeskShowsEachWindowOnceAndWaitsForTheOfferOfAnOfferWindow()
        {
            DateTime launch = new DateTime(2026, 10, 1, 8, 0, 0, DateTimeKind.Utc);
            DateTime now = launch.AddMinutes(1);
            // m1 is the older modal, o1 a daily modal tied to offer campaign c1, and b1 a banner.
            List<BroadcastNotice> notices = new List<BroadcastNotice>
            {
                Element("m1", "2026-09-29T09:00:00Z", "modal", "once", null),
                Element("o1", "2026-09-30T09:00:00Z", "modal", "daily", "{\"label\":\"Скидка\",\"action\":\"offer\",\"campaignId\":\"c1\"}"),
                Element("b1", "2026-09-30T10:00:00Z", "banner", "once", null),
            };
            BroadcastDesk desk = new BroadcastDesk(launch);
            BroadcastApplyResult applied = desk.Apply(notices, true, now, "owner1");
            Assert.True(applied.Changed);
            Assert.Equal(3, applied.Current.Count);

            BroadcastModalDecision first = desk.DecideModal(now, true, true);
            Assert.Equal(BroadcastModalVerdict.Show, first.Verdict);
            // m1, first both in list order and by creation time, is shown first.
            Assert.Equal("m1", first.Notice.Id);
            desk.NoteModalShown(first.Notice, now);

            BroadcastModalDecision second = desk.DecideModal(now, true, true);
            // o1 needs a live offer for c1; with none known it is held instead of shown.
            Assert.Equal(BroadcastModalVerdict.AwaitsOffer, second.Verdict);
            Assert.True(desk.ModalAwaitsOffer);
            Assert.Contains("c1", desk.OfferCampaignsHeld(now, true));

            // A live offer for c1, valid for two days and current as of now, lets o1 show.
            desk.LiveOffer = new OfferInfo { CampaignId = "c1", DiscountPercent = 50, ValidUntilUtc = now.AddDays(2) };
            desk.LiveOfferAsOfUtc = now;
            BroadcastModalDecision third = desk.DecideModal(now, true, true);
            Assert.Equal(BroadcastModalVerdict.Show, third.Verdict);
            desk.NoteModalShown(third.Notice, now);
            Assert.Contains("c1", desk.OfferShownThisLaunch);
            // Both modals have been shown in this launch, so nothing is left to show.
            Assert.Equal(BroadcastModalVerdict.None, desk.DecideModal(now, true, true).Verdict);

            Assert.Equal("b1", desk.HomeBanner(now, true).Id);
            Assert.True(desk.NoteBannerShown(desk.HomeBanner(now, true)));
            // NoteBannerShown returns true only the first time.
            Assert.False(desk.NoteBannerShown(desk.HomeBanner(now, true)));

            // The next launch: the once window stays shut; the offer ended, so its broadcast goes.
            DateTime nextLaunch = now.AddDays(2);
            // A new desk takes the old desk's ledger and store, as a relaunch would.
            BroadcastDesk next = new BroadcastDesk(nextLaunch);
            next.Ledger.Restore(desk.Ledger.ToJson());
            next.Store.Restore(desk.Store.ToJson(), null, nextLaunch, false);
            // The live offer is now c2, so o1's campaign c1 no longer has an offer.
            next.LiveOffer = new OfferInfo { CampaignId = "c2", DiscountPercent = 30 };
            next.LiveOfferAsOfUtc = nextLaunch;
            List<StoredBroadcast> removed = next.JudgeOffers(nextLaunch);
            // JudgeOffers returns the broadcasts it removed.
            Assert.Equal("o1", removed[0].Notice.Id);
            // m1 was shown once already and o1 was removed, so no modal is left.
            Assert.Equal(BroadcastModalVerdict.None, next.DecideModal(nextLaunch, true, true).Verdict);

            // An account boundary hides everything until the same owner is back.
            Assert.True(next.Seal());
            Assert.Empty(next.Current(nextLaunch));
            // Adopting the same owner returns true and brings the hidden notices back, whereas a
            // different owner empties the store.
            Assert.True(next.Store.Adopt("owner1"));
            Assert.NotEmpty(next.Current(nextLaunch));
        }
    }
}
