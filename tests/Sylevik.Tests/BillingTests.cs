using System;
using System.Collections.Generic;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class BillingTests
    {
        private static readonly DateTime Now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void ClaimTicketIsClaimedUntilTheOfferEnds()
        {
            string ticket = OfferClaimTicketPolicy.Encode("oc_1", "claim-abc", Now.AddDays(2), Now, null);
            string campaign, code;

            Assert.True(OfferClaimTicketPolicy.TryDecode(ticket, Now.AddDays(1), "acc1", out campaign, out code));
            Assert.Equal("oc_1", campaign);
            Assert.Equal("claim-abc", code);
            Assert.False(OfferClaimTicketPolicy.IsAlive(ticket, Now.AddDays(2)));
            Assert.False(OfferClaimTicketPolicy.TryDecode(ticket, Now.AddDays(3), "acc1", out campaign, out code));
        }

        [Fact]
        public void ClaimTicketWithoutOfferEndDiesAfterMaxAge()
        {
            string ticket = OfferClaimTicketPolicy.Encode("oc_1", "claim-abc", null, Now, null);

            Assert.True(OfferClaimTicketPolicy.IsAlive(ticket, Now + OfferClaimTicketPolicy.MaxAge - TimeSpan.FromMinutes(1)));
            Assert.False(OfferClaimTicketPolicy.IsAlive(ticket, Now + OfferClaimTicketPolicy.MaxAge));
        }

        [Theory]
        [InlineData(null, "claim", 1)]
        [InlineData("oc_1", "", 1)]
        [InlineData("oc_1", "claim", -1)]
        public void NothingToClaimGivesNoTicket(string campaign, string code, int endsInDays)
        {
            Assert.Null(OfferClaimTicketPolicy.Encode(campaign, code, Now.AddDays(endsInDays), Now, null));
        }

        [Fact]
        public void RefusedAccountIsNotAskedAgainButOthersAre()
        {
            string ticket = OfferClaimTicketPolicy.Encode("oc_1", "claim-abc", Now.AddDays(2), Now, null);
            string denied = OfferClaimTicketPolicy.MarkDenied(ticket, "acc1", Now.AddHours(1));
            string campaign, code;

            Assert.False(OfferClaimTicketPolicy.TryDecode(denied, Now.AddHours(2), "acc1", out campaign, out code));
            Assert.True(OfferClaimTicketPolicy.TryDecode(denied, Now.AddHours(2), "acc2", out campaign, out code));
            // Marking keeps the ticket's own end.
            Assert.False(OfferClaimTicketPolicy.IsAlive(denied, Now.AddDays(2)));
            Assert.False(OfferClaimTicketPolicy.IsAlive("not a ticket", Now));
        }

        [Fact]
        public void PayFunnelReportsStepsAndSurvivesAFailingSender()
        {
            var events = new List<string>();
            try
            {
                PayFunnel.Sender = (type, level, message, data) =>
                    events.Add(type + "|" + level + "|" + message + "|" + (data.ContainsKey("payment_id") ? data["payment_id"] : "-"));
                PayFunnel.Step("create", "p1");
                PayFunnel.Fail("page_open/no_url", null, "warning");
                PayFunnel.Result("succeeded", "p1", "info");
                Assert.Equal(new[]
                {
                    "pay_step|info|create|p1",
                    "pay_fail|warning|page_open/no_url|-",
                    "pay_result|info|succeeded|p1",
                }, events);

                PayFunnel.Sender = delegate { throw new InvalidOperationException(); };
                PayFunnel.Step("create", "p2");
            }
            finally
            {
                PayFunnel.Sender = null;
            }
        }
    }
}
