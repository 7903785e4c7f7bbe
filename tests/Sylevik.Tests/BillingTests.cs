using System;
using System.Collections.Generic;
using Sylevik.App;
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

        private const string OfferBody =
            "{\"campaignId\":\"oc_ret\",\"offerToken\":\"tok-private\",\"title\":\"Останьтесь\",\"discountPercent\":70," +
            "\"target\":{\"planCode\":\"personal_1m\",\"planTitle\":\"Личная\"}," +
            "\"targets\":[{\"periodCode\":\"1m\",\"code\":\"personal_1m\",\"planTitle\":\"Личная\",\"regularPriceRub\":600,\"priceRub\":180}," +
            "{\"periodCode\":\"12m\",\"code\":\"personal_12m\",\"planTitle\":\"Личная\",\"regularPriceRub\":5400,\"priceRub\":1620}," +
            "{\"periodCode\":\"1m\",\"code\":\"family_1m\",\"planTitle\":\"Семейная\",\"regularPriceRub\":900,\"priceRub\":270}]}";

        [Fact]
        public void RetentionOfferIsReadAsTheUninstallRunnerUsesIt()
        {
            string body = "{\"available\":true,\"reason\":null,\"acceptLabel\":\"Забрать\",\"autoRenew\":true,\"offer\":" + OfferBody + "}";
            using (var server = new ListenerServer(seen => ListenerServer.Json(200, body)))
            {
                RetentionOffer offer = new BillingApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000)
                    .GetRetentionOffer("tok", "legacy", "1.4.132");

                Assert.True(offer.Available);
                Assert.Equal("oc_ret", offer.Offer.CampaignId);
                Assert.Equal("tok-private", offer.Offer.PayToken);
                // Only the periods of the offer plan's family are offered.
                Assert.Equal(new[] { "personal_1m", "personal_12m" }, offer.Offer.Periods.ConvertAll(p => p.PayCode));
                Assert.Equal(180, offer.Offer.Periods[0].OfferRub);
                Assert.Equal("Забрать", offer.AcceptLabel);
                Assert.Equal(RetentionOffer.DefaultDeclineLabel, offer.DeclineLabel);
                Assert.True(offer.AutoRenew);
                Assert.Equal("/app/v1/offer/retention", server.Requests[0].PathAndQuery);
                Assert.Equal("{\"build\":\"legacy\",\"version\":\"1.4.132\"}", server.Requests[0].Body);
            }
        }

        [Theory]
        [InlineData("{\"available\":false,\"reason\":\"already_used\"}", "already_used")]
        [InlineData("{\"available\":true,\"offer\":null}", "no_offer")]
        [InlineData("{\"available\":true,\"offer\":{\"campaignId\":\"oc\",\"title\":\"t\",\"target\":{\"planCode\":\"personal_1m\"}}}", "no_offer")]
        [InlineData("not json", "bad_response")]
        public void RetentionOfferWithoutAPayableOfferIsDeclined(string body, string reason)
        {
            RetentionOffer offer = RetentionOffer.Parse(body);

            Assert.False(offer.Available);
            Assert.Equal(reason, offer.Reason);
        }

        [Fact]
        public void RetentionOfferServerFailureIsDeclined()
        {
            using (var server = new ListenerServer(seen => ListenerServer.Json(403, "{\"code\":\"user_banned\"}")))
            {
                RetentionOffer offer = new BillingApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000)
                    .GetRetentionOffer("tok", "legacy", "1.4.132");

                Assert.False(offer.Available);
                Assert.Equal("server_error", offer.Reason);
            }
        }

        private const string PlansBody =
            "{\"plans\":[{\"code\":\"personal_1m\",\"planCode\":\"personal\",\"periodCode\":\"1m\",\"months\":1,\"priceRub\":300}," +
            "{\"code\":\"personal_12m\",\"planCode\":\"personal\",\"periodCode\":\"12m\",\"months\":12,\"priceRub\":3000}," +
            "{\"code\":\"family_1m\",\"planCode\":\"family\",\"periodCode\":\"1m\",\"months\":1,\"priceRub\":500}]}";

        private const string ShowcaseOfferBody =
            "{\"offer\":{\"campaignId\":\"oc_1\",\"offerToken\":\"tok\",\"title\":\"-30%\",\"validUntil\":\"2026-03-05T00:00:00Z\"," +
            "\"target\":{\"planCode\":\"personal_1m\",\"periods\":[" +
            "{\"periodCode\":\"1m\",\"fullRub\":300,\"offerRub\":210},{\"periodCode\":\"12m\",\"fullRub\":3000,\"offerRub\":2100}]}}}";

        [Fact]
        public void PlansAndAnOfferGiveThePricesShown()
        {
            List<BillingPlan> plans = BillingApi.ParsePlans(PlansBody);
            OfferInfo offer = BillingApi.ParseOffer(ShowcaseOfferBody);
            bool live = OfferPricePolicy.IsLive(offer, Now);

            var shown = plans.ConvertAll(p => OfferPricePolicy.PriceFor(offer, live, p.Code, p.PeriodCode, p.PriceRub));

            Assert.Equal(new[] { 210, 2100, 500 }, shown);
            Assert.Equal(ShowcasePayAction.WithOffer, OfferPricePolicy.PlanPayAction(offer, live, "personal_12m", "12m", 3000, out _));
            Assert.Equal(ShowcasePayAction.FullPrice, OfferPricePolicy.PlanPayAction(offer, live, "family_1m", "1m", 500, out _));

            // After the offer ended every plan shows its list price and paying with it is refused.
            bool ended = OfferPricePolicy.IsLive(offer, Now.AddDays(5));
            Assert.Equal(300, OfferPricePolicy.PriceFor(offer, ended, "personal_1m", "1m", 300));
            Assert.Equal(ShowcasePayAction.Refuse, OfferPricePolicy.PlanPayAction(offer, ended, "personal_1m", "1m", 300, out _));
        }

        [Fact]
        public void RejectionTakesTheServersFullPrice()
        {
            Assert.Equal(350, OfferPricePolicy.FullPriceAfterRejection(new OfferPayRejection { FullRub = 350 }, 300));
            Assert.Equal(300, OfferPricePolicy.FullPriceAfterRejection(new OfferPayRejection(), 300));
        }

        [Fact]
        public void ShowcaseTakesOfferPricesOnlyWhenThePolicyAllows()
        {
            OfferInfo offer = BillingApi.ParseOffer(ShowcaseOfferBody);
            var policy = OfferPolicy.Defaults();

            Assert.NotNull(OfferPricePolicy.ShowcaseBlockReason(offer, policy, true, Now));
            policy.ApplyPricesToShowcase = true;
            Assert.Null(OfferPricePolicy.ShowcaseBlockReason(offer, policy, true, Now));
            Assert.NotNull(OfferPricePolicy.ShowcaseBlockReason(offer, policy, true, Now.AddDays(5)));
            offer.UsesLeft = 0;
            Assert.NotNull(OfferPricePolicy.ShowcaseBlockReason(offer, policy, true, Now));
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

        [Fact]
        public void OnlyAnOfferRefusalOfPayIsAnOfferProblem()
        {
            using (var server = new ListenerServer(seen => seen.Body.Contains("offerToken")
                ? ListenerServer.Json(409, "{\"code\":\"offer_expired\",\"detail\":\"gone\"}")
                : ListenerServer.Json(401, "{\"code\":\"invalid_token\",\"detail\":\"no\"}")))
            {
                var billing = new BillingApi(server.BaseUrl, "hwid-1", "legacy/1.4.132", 5000);
                var expired = Assert.Throws<ApiException>(() => billing.Pay("tok", "personal_1m", true, "offer-tok", false));
                var session = Assert.Throws<ApiException>(() => billing.Pay("tok", "personal_1m", true));

                Assert.True(BillingApi.ClassifyPayFailure(expired).IsOfferProblem);
                // A lost session is shown as a pay failure, not swallowed as a gone offer.
                Assert.False(BillingApi.ClassifyPayFailure(session).IsOfferProblem);
            }
        }
    }
}
