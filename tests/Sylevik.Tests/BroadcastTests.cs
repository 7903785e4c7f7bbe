using System;
using System.Collections.Generic;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class BroadcastTests
    {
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
            Assert.Equal("С 23:00 обрывы", n.PlainText);
            Assert.Equal(BroadcastSpanTone.Warn, n.Spans[1].Tone);
            Assert.True(n.Spans[1].Bold);
            Assert.Equal(BroadcastDisplay.Modal, n.Display);
            Assert.Equal(BroadcastRepeat.Daily, n.Repeat);
            Assert.Equal(BroadcastAction.OpenUrl, n.Button.Action);
            Assert.Equal(new DateTime(2026, 9, 29, 9, 0, 0, DateTimeKind.Utc), n.CreatedAtUtc);

            // The wire form reads back to the same notice.
            BroadcastNotice again = BroadcastNotice.ParseElement(n.ToWire(), null);
            Assert.Equal(Json.Serialize(n.ToWire()), Json.Serialize(again.ToWire()));
        }

        [Fact]
        public void RefusedLinkOrIncompleteButtonIsDroppedAndBadElementRefused()
        {
            Assert.Null(Notice("n1", "once", "{\"label\":\"Открыть\",\"action\":\"open_url\",\"url\":\"https://evil.example/\"}").Button);
            Assert.Null(Notice("n2", "once", "{\"label\":\"Скидка\",\"action\":\"offer\"}").Button);
            Assert.Null(BroadcastNotice.ParseElement(Json.Parse("{\"id\":\"x\",\"kind\":\"broadcast\",\"data\":{\"title\":\"\"}}"), null));
            Assert.Null(BroadcastNotice.ParseElement(Json.Parse("{\"id\":\"x\",\"kind\":\"promo\",\"data\":{\"title\":\"t\"}}"), null));
        }

        [Fact]
        public void WindowIsDueByItsRepeatRule()
        {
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
                Assert.False(ledger.ModalDue(n, now.AddMinutes(1), launch));
            }

            // A later launch on the same day: only the every-launch window comes back.
            DateTime nextLaunch = now.AddHours(2);
            Assert.False(ledger.ModalDue(once, nextLaunch, nextLaunch));
            Assert.False(ledger.ModalDue(daily, nextLaunch, nextLaunch));
            Assert.True(ledger.ModalDue(every, nextLaunch, nextLaunch));
            // A day later the daily one is due again, unless the user said never again.
            DateTime tomorrow = now.AddHours(25);
            Assert.True(ledger.ModalDue(daily, tomorrow, tomorrow));
            Assert.True(ledger.MarkNeverAgain(daily.Id));
            Assert.False(ledger.ModalDue(daily, tomorrow, tomorrow));

            BroadcastLedger restored = new BroadcastLedger();
            restored.Restore(ledger.ToJson());
            Assert.False(restored.ModalDue(daily, tomorrow, tomorrow));
            Assert.False(restored.ModalDue(once, tomorrow, tomorrow));
        }

        [Fact]
        public void StoreReplacesOnPulseSealsAtAccountBoundaryAndAdopts()
        {
            DateTime now = new DateTime(2026, 10, 1, 8, 0, 0, DateTimeKind.Utc);
            BroadcastStore store = new BroadcastStore();
            bool ownerChanged;
            Assert.True(store.Merge(new List<BroadcastNotice> { Notice("a", "once", null), Notice("b", "once", null) }, true, now, "acc1", out ownerChanged));
            Assert.False(store.Merge(new List<BroadcastNotice> { Notice("a", "once", null) }, false, now, "acc1", out ownerChanged));
            Assert.Equal(2, store.Count);
            Assert.True(store.Merge(new List<BroadcastNotice> { Notice("a", "once", null) }, true, now, "acc1", out ownerChanged));
            Assert.Equal(1, store.Count);

            Assert.True(store.Seal());
            BroadcastStore restored = new BroadcastStore();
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
    }
}
