/*
 * Checks the notice policies: the trial's last-day balloon and paywall, the trial key across
 * status changes, and the support tray balloon. It also checks update version comparison and
 * merging, remembered service notices and the content link filter. Every case feeds plain inputs
 * built from a fixed clock and compares the verdict or reason the policy returns, so no UI or
 * network is involved.
 */
using System;
using System.Collections.Generic;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class NoticePolicyTests
    {
        /// <summary>
        /// A fixed UTC now keeps day boundaries and remaining hours independent of the machine's
        /// clock.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 10, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Builds a trial input expiring at the given time, with its key derived by NextKey from no
        /// earlier key, the given marks, and -1 for MsSinceLastBalloon.
        /// </summary>
        private static TrialNoticeInput Trial(DateTime expire, TrialNoticeMarks marks)
        {
            return new TrialNoticeInput
            {
                Status = "trial", ExpireAtUtc = expire, NowUtc = Now, Key = TrialNoticePolicy.NextKey(null, "trial", expire),
                Marks = marks, MsSinceLastBalloon = -1,
            };
        }

        [Fact]
        public void LastDayBalloonComesOncePerTrialAndOnlyOnItsLastDay()
        {
            // A null reason means the balloon may show. Five hours left is the last day and three
            // days is not. A LastDay mark means it already showed, an hour of clock skew blocks
            // it, and reaching MaxAttempts stops further tries.
            Assert.Null(TrialNoticePolicy.LastDayReason(Trial(Now.AddHours(5), TrialNoticeMarks.None)));
            Assert.Equal("not_last_day", TrialNoticePolicy.LastDayReason(Trial(Now.AddDays(3), TrialNoticeMarks.None)));
            Assert.Equal("shown", TrialNoticePolicy.LastDayReason(Trial(Now.AddHours(5), TrialNoticeMarks.LastDay)));
            TrialNoticeInput skewed = Trial(Now.AddHours(5), TrialNoticeMarks.None);
            skewed.ClockSkewS = 3600;
            Assert.Equal("clock", TrialNoticePolicy.LastDayReason(skewed));
            TrialNoticeInput tried = Trial(Now.AddHours(5), TrialNoticeMarks.None);
            tried.Attempts = TrialNoticePolicy.MaxAttempts;
            Assert.Equal("attempts", TrialNoticePolicy.LastDayReason(tried));
        }

        [Fact]
        public void PaidStatusClearsTheTrialKeyAndEndsTheNotices()
        {
            // A trial key survives the move to expired, so that user still counts as a former
            // trial; an active status clears the key to null and WasTrial turns false.
            long? key = TrialNoticePolicy.NextKey(null, "trial", Now.AddDays(1));
            Assert.Equal(key, TrialNoticePolicy.NextKey(key, "expired", Now.AddDays(1)));
            Assert.True(TrialNoticePolicy.WasTrial(key, "expired", Now.AddDays(-1)));
            Assert.Null(TrialNoticePolicy.NextKey(key, "active", Now.AddDays(30)));
            Assert.False(TrialNoticePolicy.WasTrial(key, "active", Now.AddDays(30)));
        }

        [Fact]
        public void PaywallOpensOnceAfterABlockAndWaitsForTheStartupOffer()
        {
            // The same input is changed step by step, so each verdict below also carries the
            // earlier changes.
            TrialPaywallInput input = new TrialPaywallInput
            {
                Status = "expired", ExpireAtUtc = Now.AddDays(-1), Key = 1, BlockSeen = true,
                StartupOfferSettled = true, WindowVisible = true,
            };
            // With every condition met, the paywall opens on the plans screen.
            Assert.Equal(TrialPaywallVerdict.Open, TrialNoticePolicy.Paywall(input).Verdict);
            Assert.Equal(TrialPaywallTarget.Plans, TrialNoticePolicy.Paywall(input).Target);
            // Until the startup offer has settled, the paywall is deferred. Once that offer was
            // shown, the paywall is counted instead of opened, and a recorded Paywall mark ends
            // it.
            input.StartupOfferSettled = false;
            Assert.Equal(TrialPaywallVerdict.Deferred, TrialNoticePolicy.Paywall(input).Verdict);
            input.StartupOfferShown = true;
            Assert.Equal(TrialPaywallVerdict.Counted, TrialNoticePolicy.Paywall(input).Verdict);
            input.Marks = TrialNoticeMarks.Paywall;
            Assert.Equal(TrialPaywallVerdict.None, TrialNoticePolicy.Paywall(input).Verdict);
        }

        [Fact]
        public void SupportBalloonGoesByMessageIdOnce()
        {
            // Message 13 shows when the last notified id is 12; once SupportNotifiedIdAfter
            // records it, 13 no longer shows, nor does 14 with a zero second argument.
            Assert.True(TrayNoticePolicy.ShouldShowSupportById(13, 1, 12));
            int notified = TrayNoticePolicy.SupportNotifiedIdAfter(13, 12);
            Assert.False(TrayNoticePolicy.ShouldShowSupportById(13, 1, notified));
            Assert.False(TrayNoticePolicy.ShouldShowSupportById(14, 0, notified));
            // Read messages lower the baseline; only a new rise shows again.
            Assert.Equal(0, TrayNoticePolicy.SupportBaselineWithoutShow(0, 2));
            Assert.True(TrayNoticePolicy.ShouldShowSupport(1, 0));
            // A support balloon opens the plans screen when the flag is true and the support
            // screen otherwise.
            Assert.Equal(TrayNoticeTarget.Plans, TrayNoticePolicy.ClickTarget(TrayNoticeKind.Support, true));
            Assert.Equal(TrayNoticeTarget.Support, TrayNoticePolicy.ClickTarget(TrayNoticeKind.Support, false));
        }

        [Theory]
        [InlineData("1.4.132", "1.4.140", true)]
        [InlineData("1.4.132", "1.4.132", false)]
        [InlineData("1.4.132", "1.10", true)]
        [InlineData("1.4.132", "beta", false)]
        public void NewerVersionsComparePartByPart(string current, string candidate, bool newer)
        {
            // Parts compare as numbers, so 1.10 is newer than 1.4.132; equal versions and text
            // that is not a version are not newer.
            Assert.Equal(newer, UpdateNoticePolicy.IsNewerSafe(current, candidate));
        }

        [Fact]
        public void UpdateNoticeKeepsTheNewestVersionAndClassifiesManifests()
        {
            // Merge keeps the newest of the two candidates when it beats the current version, and
            // gives null when neither is newer.
            Assert.Equal("1.4.150", UpdateNoticePolicy.Merge("1.4.132", "1.4.150", "1.4.140"));
            Assert.Equal("1.4.140", UpdateNoticePolicy.Merge("1.4.132", "1.4.120", "1.4.140"));
            Assert.Null(UpdateNoticePolicy.Merge("1.4.132", null, "1.4.132"));
            // A missing manifest and a manifest at the current version are classified apart.
            Assert.Equal(UpdateCheckOutcome.NoManifest, UpdateNoticePolicy.Classify("1.4.132", null));
            Assert.Equal(UpdateCheckOutcome.UpToDate, UpdateNoticePolicy.Classify("1.4.132", "1.4.132"));
            // With the other two flags true, a mandatory update installs on the startup check but
            // not on the timer check.
            Assert.False(UpdateNoticePolicy.ShouldInstallMandatory(true, "timer", true));
            Assert.True(UpdateNoticePolicy.ShouldInstallMandatory(true, "startup", true));
        }

        [Fact]
        public void ServiceNoticeMemoryRoundTripsAndForgetsEndedAccess()
        {
            // A notice whose access ends in three hours is stored, formatted and parsed back. The
            // parsed record keeps its id and kind, and it stays relevant until the access end but
            // not an hour after it.
            ServiceNotice notice = new ServiceNotice { Id = "sn_1", Kind = ServiceNoticeKind.Trial, Trial = true, AccessUntilUtc = Now.AddHours(3) };
            List<ServiceNoticeMemory.Record> seen = ServiceNoticeMemory.Add(new List<ServiceNoticeMemory.Record>(), ServiceNoticeMemory.FromNotice(notice));
            List<ServiceNoticeMemory.Record> back = ServiceNoticeMemory.Parse(ServiceNoticeMemory.Format(seen));
            Assert.True(ServiceNoticeMemory.Contains(back, "sn_1"));
            Assert.Equal(ServiceNoticeKind.Trial, back[0].ToNotice().Kind);
            Assert.True(ServiceNoticeMemory.StillRelevant(back[0], Now));
            Assert.False(ServiceNoticeMemory.StillRelevant(back[0], Now.AddHours(4)));
            Assert.Equal("Пробный период заканчивается через 3 часа", SubscriptionNoticePolicy.Title(notice, Now));
        }

        [Theory]
        [InlineData("https://sylevik.example/?from=app", true)]
        [InlineData("http://sylevik.example/", false)]
        [InlineData("https://sylevik.example.evil.example/", false)]
        [InlineData("https://user@sylevik.example/", false)]
        public void ContentLinksOpenOnlyOnOurSites(string url, bool allowed)
        {
            // Only https links to the site's exact host pass; plain http, a host that merely
            // begins with the site's name, and a link with user info are refused.
            Assert.Equal(allowed, ContentUrl.IsAllowed(url));
        }
    }
}
