/*
 * Checks the client side of billing: offer claim tickets, parsing of retention and showcase
 * offers, the choice of price under an offer, the pay funnel reporter, and the HTTP calls that
 * BillingApi and TrialApi make. Network tests start a local ListenerServer whose handler picks a
 * canned JSON reply from the request's method, path or body, and which records every request. Each
 * test then checks both the parsed result and the recorded path, body and headers, in the order
 * the requests were sent. Now is a fixed UTC time, so offer ends and ticket ages are offsets from
 * it. PayFunnel.Sender is static and shared, so the test that replaces it puts it back in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using Sylevik.App;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class BillingTests
    {
        /// <summary>
        /// A fixed clock; all offer ends and ticket ages below are counted from it.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void ClaimTicketIsClaimedUntilTheOfferEnds()
        {
            // A ticket for campaign oc_1 whose offer ends two days after Now, encoded at Now.
            string ticket = OfferClaimTicketPolicy.Encode("oc_1", "claim-abc", Now.AddDays(2), Now, null);
            string campaign, code;

            Assert.True(OfferClaimTicketPolicy.TryDecode(ticket, Now.AddDays(1), "acc1", out campaign, out code));
            Assert.Equal("oc_1", campaign);
            Assert.Equal("claim-abc", code);
            // At exactly the offer end the ticket is already dead, so the end is exclusive.
            Assert.False(OfferClaimTicketPolicy.IsAlive(ticket, Now.AddDays(2)));
            Assert.False(OfferClaimTicketPolicy.TryDecode(ticket, Now.AddDays(3), "acc1", out campaign, out code));
        }

        [Fact]
        public void ClaimTicketWithoutOfferEndDiesAfterMaxAge()
        {
            // With no offer end, the ticket's life is bounded by MaxAge counted from the time it
            // was encoded.
            string ticket = OfferClaimTicketPolicy.Encode("oc_1", "claim-abc", null, Now, null);

            Assert.True(OfferClaimTicketPolicy.IsAlive(ticket, Now + OfferClaimTicketPolicy.MaxAge - TimeSpan.FromMinutes(1)));
            // This bound is exclusive too: one minute before Now + MaxAge the ticket is alive, at
            // Now + MaxAge it is dead.
            Assert.False(OfferClaimTicketPolicy.IsAlive(ticket, Now + OfferClaimTicketPolicy.MaxAge));
        }

        /// <summary>
        /// The first case has no campaign and the second an offer that ended a day before Now;
        /// either way Encode returns null instead of a ticket.
        /// </summary>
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
            // MarkDenied returns a new ticket string that records acc1 refusing one hour after
            // Now.
            string denied = OfferClaimTicketPolicy.MarkDenied(ticket, "acc1", Now.AddHours(1));
            string campaign, code;

            // The account that refused decodes nothing, while any other account still gets the
            // campaign and code.
            Assert.False(OfferClaimTicketPolicy.TryDecode(denied, Now.AddHours(2), "acc1", out campaign, out code));
            Assert.True(OfferClaimTicketPolicy.TryDecode(denied, Now.AddHours(2), "acc2", out campaign, out code));
            // Marking keeps the ticket's own end.
            Assert.False(OfferClaimTicketPolicy.IsAlive(denied, Now.AddDays(2)));
            // Text that is not a ticket reads as not alive instead of throwing.
            Assert.False(OfferClaimTicketPolicy.IsAlive("not a ticket", Now));
        }

        /// <summary>
        /// A retention reply body with three targets: two periods of the personal plan and one
        /// family target, which is expected to be left out.
        /// </summary>
        private const string OfferBody =
            "{\"campaignId\":\"oc_ret\",\"offerToken\":\"tok-private\",\"title\":\"Останьтесь\",\"discountPercent\":70," +
            "\"target\":{\"planCode\":\"personal_1m\",\"planTitle\":\"Личная\"}," +
            "\"targets\":[{\"periodCode\":\"1m\",\"code\":\"personal_1m\",\"planTitle\":\"Личная\",\"regularPriceRub\":600,\"priceRub\":180}," +
            "{\"periodCode\":\"12m\",\"code\":\"personal_12m\",\"planTitle\":\"Личная\",\"regularPriceRub\":5400,\"priceRub\":1620}," +
            "{\"periodCode\":\"1m\",\"code\":\"family_1m\",\"planTitle\":\"Семейная\",\"regularPriceRub\":900,\"priceRub\":270}]}";

        [Fact]
        public void RetentionOfferIsReadAsTheUninstallRunnerUsesIt()
        {
            // The reply has no declineLabel, so the default label is expected.
            string body = "{\"available\":true,\"reason\":null,\"acceptLabel\":\"Забрать\",\"autoRenew\":true,\"offer\":" + OfferBody + "}";
            using (var server = new ListenerServer(seen => ListenerServer.Json(200, body)))
            {
                RetentionOffer offer = new BillingApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000)
                    .GetRetentionOffer("tok", "legacy", "1.4.132");

                Assert.True(offer.Available);
                Assert.Equal("oc_ret", offer.Offer.CampaignId);
                // The reply's offerToken is exposed as PayToken.
                Assert.Equal("tok-private", offer.Offer.PayToken);
                // Only the periods of the offer plan's family are offered.
                Assert.Equal(new[] { "personal_1m", "personal_12m" }, offer.Offer.Periods.ConvertAll(p => p.PayCode));
                // A period's offer price comes from the target's priceRub (180), not from
                // regularPriceRub (600).
                Assert.Equal(180, offer.Offer.Periods[0].OfferRub);
                Assert.Equal("Забрать", offer.AcceptLabel);
                Assert.Equal(RetentionOffer.DefaultDeclineLabel, offer.DeclineLabel);
                Assert.True(offer.AutoRenew);
                // The request goes to the retention path, with build and version sent as a JSON
                // body.
                Assert.Equal("/app/v1/offer/retention", server.Requests[0].PathAndQuery);
                Assert.Equal("{\"build\":\"legacy\",\"version\":\"1.4.132\"}", server.Requests[0].Body);
            }
        }

        /// <summary>
        /// An explicit server reason is kept; a null offer, or one with no token and no targets,
        /// gives no_offer; text that is not JSON gives bad_response; Parse returns a declined offer
        /// in every case.
        /// </summary>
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
            // An HTTP 403 reply becomes an unavailable offer with reason server_error instead of
            // an exception.
            using (var server = new ListenerServer(seen => ListenerServer.Json(403, "{\"code\":\"user_banned\"}")))
            {
                RetentionOffer offer = new BillingApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000)
                    .GetRetentionOffer("tok", "legacy", "1.4.132");

                Assert.False(offer.Available);
                Assert.Equal("server_error", offer.Reason);
            }
        }

        /// <summary>
        /// Plan list prices: personal 300 a month and 3000 a year, family 500 a month.
        /// </summary>
        private const string PlansBody =
            "{\"plans\":[{\"code\":\"personal_1m\",\"planCode\":\"personal\",\"periodCode\":\"1m\",\"months\":1,\"priceRub\":300}," +
            "{\"code\":\"personal_12m\",\"planCode\":\"personal\",\"periodCode\":\"12m\",\"months\":12,\"priceRub\":3000}," +
            "{\"code\":\"family_1m\",\"planCode\":\"family\",\"periodCode\":\"1m\",\"months\":1,\"priceRub\":500}]}";

        /// <summary>
        /// A showcase offer on the personal plan, valid until three and a half days after Now, with
        /// offer prices 210 and 2100 for the 1m and 12m periods.
        /// </summary>
        private const string ShowcaseOfferBody =
            "{\"offer\":{\"campaignId\":\"oc_1\",\"offerToken\":\"tok\",\"title\":\"-30%\",\"validUntil\":\"2026-03-05T00:00:00Z\"," +
            "\"target\":{\"planCode\":\"personal_1m\",\"periods\":[" +
            "{\"periodCode\":\"1m\",\"fullRub\":300,\"offerRub\":210},{\"periodCode\":\"12m\",\"fullRub\":3000,\"offerRub\":2100}]}}}";

        [Fact]
        public void PlansAndAnOfferGiveThePricesShown()
        {
            List<BillingPlan> plans = BillingApi.ParsePlans(PlansBody);
            OfferInfo offer = BillingApi.ParseOffer(ShowcaseOfferBody);
            // Liveness is judged once and passed to every price call, so all plans see the same
            // answer.
            bool live = OfferPricePolicy.IsLive(offer, Now);

            var shown = plans.ConvertAll(p => OfferPricePolicy.PriceFor(offer, live, p.Code, p.PeriodCode, p.PriceRub));

            // Both personal periods take the offer price (300 becomes 210, 3000 becomes 2100);
            // family_1m has no offer period and keeps its list price of 500.
            Assert.Equal(new[] { 210, 2100, 500 }, shown);
            Assert.Equal(ShowcasePayAction.WithOffer, OfferPricePolicy.PlanPayAction(offer, live, "personal_12m", "12m", 3000, out _));
            Assert.Equal(ShowcasePayAction.FullPrice, OfferPricePolicy.PlanPayAction(offer, live, "family_1m", "1m", 500, out _));

            // After the offer ended every plan shows its list price and paying with it is refused.
            bool ended = OfferPricePolicy.IsLive(offer, Now.AddDays(5));
            // Five days after Now is past validUntil, so the list price comes back.
            Assert.Equal(300, OfferPricePolicy.PriceFor(offer, ended, "personal_1m", "1m", 300));
            // When the offer has ended, a plan it covers is refused instead of being charged at
            // full price without notice.
            Assert.Equal(ShowcasePayAction.Refuse, OfferPricePolicy.PlanPayAction(offer, ended, "personal_1m", "1m", 300, out _));
        }

        [Fact]
        public void RejectionTakesTheServersFullPrice()
        {
            // The full price reported by the server wins; when it gives none, the caller's 300 is
            // used.
            Assert.Equal(350, OfferPricePolicy.FullPriceAfterRejection(new OfferPayRejection { FullRub = 350 }, 300));
            Assert.Equal(300, OfferPricePolicy.FullPriceAfterRejection(new OfferPayRejection(), 300));
        }

        [Fact]
        public void ShowcaseTakesOfferPricesOnlyWhenThePolicyAllows()
        {
            OfferInfo offer = BillingApi.ParseOffer(ShowcaseOfferBody);
            // The defaults leave ApplyPricesToShowcase off, so a live offer still gets a block
            // reason.
            var policy = OfferPolicy.Defaults();

            Assert.NotNull(OfferPricePolicy.ShowcaseBlockReason(offer, policy, true, Now));
            policy.ApplyPricesToShowcase = true;
            Assert.Null(OfferPricePolicy.ShowcaseBlockReason(offer, policy, true, Now));
            // Once the offer has expired it is blocked again, even though the policy now allows
            // offer prices.
            Assert.NotNull(OfferPricePolicy.ShowcaseBlockReason(offer, policy, true, Now.AddDays(5)));
            offer.UsesLeft = 0;
            // An offer with no uses left is blocked as well.
            Assert.NotNull(OfferPricePolicy.ShowcaseBlockReason(offer, policy, true, Now));
        }

        [Fact]
        public void PayFunnelReportsStepsAndSurvivesAFailingSender()
        {
            var events = new List<string>();
            try
            {
                // The stub records type, level, message and payment_id, or "-" when the data has
                // no payment_id key.
                PayFunnel.Sender = (type, level, message, data) =>
                    events.Add(type + "|" + level + "|" + message + "|" + (data.ContainsKey("payment_id") ? data["payment_id"] : "-"));
                PayFunnel.Step("create", "p1");
                // A null payment id leaves payment_id out of the data entirely.
                PayFunnel.Fail("page_open/no_url", null, "warning");
                PayFunnel.Result("succeeded", "p1", "info");
                // Step, Fail and Result report the types pay_step, pay_fail and pay_result; Step
                // reports at info level.
                Assert.Equal(new[]
                {
                    "pay_step|info|create|p1",
                    "pay_fail|warning|page_open/no_url|-",
                    "pay_result|info|succeeded|p1",
                }, events);

                // A sender that throws must not escape Step; the test fails if the exception gets
                // out.
                PayFunnel.Sender = delegate { throw new InvalidOperationException(); };
                PayFunnel.Step("create", "p2");
            }
            finally
            {
                // Sender is static, so it is reset to keep this stub out of other tests.
                PayFunnel.Sender = null;
            }
        }

        [Fact]
        public void OnlyAnOfferRefusalOfPayIsAnOfferProblem()
        {
            // The handler tells the two calls apart by body: a pay request carrying offerToken
            // gets 409 offer_expired, a plain one gets 401 invalid_token.
            using (var server = new ListenerServer(seen => seen.Body.Contains("offerToken")
                ? ListenerServer.Json(409, "{\"code\":\"offer_expired\",\"detail\":\"gone\"}")
                : ListenerServer.Json(401, "{\"code\":\"invalid_token\",\"detail\":\"no\"}")))
            {
                var billing = new BillingApi(server.BaseUrl, "hwid-1", "legacy/1.4.132", 5000);
                // Both HTTP errors surface from Pay as ApiException.
                var expired = Assert.Throws<ApiException>(() => billing.Pay("tok", "personal_1m", true, "offer-tok", false));
                var session = Assert.Throws<ApiException>(() => billing.Pay("tok", "personal_1m", true));

                // A 409 offer_expired refusal counts as an offer problem.
                Assert.True(BillingApi.ClassifyPayFailure(expired).IsOfferProblem);
                // A lost session is shown as a pay failure, not swallowed as a gone offer.
                Assert.False(BillingApi.ClassifyPayFailure(session).IsOfferProblem);
            }
        }

        // The saved card is read from /billing, auto-renew is switched and the card detached.
        [Fact]
        public void SavedCardIsShownAndAutoRenewAndDetachGoToTheServer()
        {
            // GET returns the billing info; the later POST and DELETE get an empty object. In the
            // methods list, the entry with id 0 is dropped, the entry without a kind is read as a
            // card, its last4 is trimmed and the expMonth of 13 is read as null.
            using (var server = new ListenerServer(seen => seen.Method == "GET"
                ? ListenerServer.Json(200, "{\"recurrentsAvailable\":true,\"autoRenew\":true,\"nextChargeRub\":300,\"methods\":["
                    + "{\"id\":0,\"kind\":\"card\"},{\"id\":7,\"kind\":\"sbp\"},"
                    + "{\"id\":9,\"brand\":\"visa\",\"last4\":\" 4242 \",\"expMonth\":13,\"expYear\":2030}]}")
                : ListenerServer.Json(200, "{}")))
            {
                var billing = new BillingApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000);
                BillingInfo info = billing.GetBilling("tok");
                Assert.True(info.HasSavedMethod);
                Assert.Equal("4242", info.SavedCardLast4);
                // Ids 7 and 9 remain, in the order the server sent them.
                Assert.Equal(new long[] { 7, 9 }, info.Methods.ConvertAll(m => m.Id));
                Assert.Equal("card", info.Methods[1].Kind);
                Assert.Null(info.Methods[1].ExpMonth);
                Assert.Equal(true, info.AutoRenew);

                // These calls become requests 1 and 2, after the GET at index 0.
                billing.SetAutoRenew("tok", false);
                billing.DetachCard("tok", info.Methods[1].Id);

                Assert.Equal("/app/v1/autorenew", server.Requests[1].PathAndQuery);
                Assert.Equal("{\"enabled\":false}", server.Requests[1].Body);
                Assert.Equal("DELETE", server.Requests[2].Method);
                Assert.Equal("/app/v1/cards/9", server.Requests[2].PathAndQuery);
                // The auth header is "Bearer " followed by the token.
                Assert.Equal("Bearer tok", server.Requests[2].Headers["Authorization"]);
            }
        }

        // The history comes in pages; the next page is asked for with the escaped cursor.
        [Fact]
        public void PaymentHistoryIsPagedByItsCursor()
        {
            // The handler matches the exact path: the first page is asked for with no query, and
            // any other request gets the last page. The cursor holds = and &, so it must be
            // escaped in the query.
            using (var server = new ListenerServer(seen => seen.PathAndQuery == "/app/v1/payments"
                ? ListenerServer.Json(200, "{\"hasMore\":true,\"nextCursor\":\"c=2&x\",\"payments\":[{\"id\":101,\"status\":\"succeeded\","
                    + "\"planTitle\":\"Личная\",\"amountRub\":300,\"createdAt\":\"2026-03-01T10:00:00Z\"}]}")
                : ListenerServer.Json(200, "{\"hasMore\":false,\"payments\":[{\"id\":\"p-100\",\"status\":\"canceled\"}]}")))
            {
                // Payment history is fetched through TrialApi, not BillingApi.
                var api = new TrialApi(server.BaseUrl, "hw1", "t", null, 5000);
                PaymentsHistoryPage first = api.GetPayments("tok", null);
                Assert.True(first.HasMore);
                // A numeric id is read as the string "101", and the second page's string id is
                // kept as it is.
                Assert.Equal("101", first.Payments[0].Id);
                Assert.Equal(300, first.Payments[0].AmountRub);
                // createdAt is read as UTC.
                Assert.Equal(new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc), first.Payments[0].CreatedAtUtc);

                PaymentsHistoryPage second = api.GetPayments("tok", first.NextCursor);
                // Here = becomes %3D and & becomes %26.
                Assert.Equal("/app/v1/payments?cursor=c%3D2%26x", server.Requests[1].PathAndQuery);
                Assert.False(second.HasMore);
                Assert.Equal("p-100", second.Payments[0].Id);
            }
        }

        // Paying for a plan creates a payment whose page is opened, and its status is polled.
        [Fact]
        public void PayingCreatesAPaymentWhosePageOpensAndWhoseStatusIsPolled()
        {
            // POST creates the payment; GET polls its status.
            using (var server = new ListenerServer(seen => seen.Method == "POST"
                ? ListenerServer.Json(200, "{\"paymentId\":\"p1\",\"confirmationUrl\":\"https://pay.example/pay/preview?id=p1\",\"status\":\"pending\"}")
                : ListenerServer.Json(200, "{\"status\":\"succeeded\",\"expireAt\":\"2026-04-01T12:00:00Z\",\"amountRub\":300}")))
            {
                var billing = new BillingApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000);
                PayResponse pay = billing.Pay("tok", "personal_1m", true);
                Assert.Equal("p1", pay.PaymentId);
                // The returned https confirmation URL passes IsSafeUrl.
                Assert.True(PaymentPageOpen.IsSafeUrl(pay.ConfirmationUrl));
                Assert.Equal("/app/v1/pay", server.Requests[0].PathAndQuery);
                // With no offer token given, the body holds only the plan code and the auto-renew
                // flag.
                Assert.Equal("{\"planCode\":\"personal_1m\",\"autoRenew\":true}", server.Requests[0].Body);

                // The status is polled at the pay path followed by the payment id.
                PaymentStatus status = billing.GetPaymentStatus("tok", pay.PaymentId);
                Assert.Equal("succeeded", status.Status);
                Assert.Equal(new DateTime(2026, 4, 1, 12, 0, 0, DateTimeKind.Utc), status.ExpireAtUtc);
                Assert.Equal("/app/v1/pay/p1", server.Requests[1].PathAndQuery);
                Assert.Equal("Bearer tok", server.Requests[1].Headers["Authorization"]);
            }
        }

        // The top-up screen lists the server's traffic packages and buys the chosen one.
        [Fact]
        public void TopupPackagesComeFromTheServerAndTheChosenOneIsBought()
        {
            // The handler matches on path; traffic_0 offers 0 GB, and any other path, such as the
            // WarmUp call, gets an empty object.
            using (var server = new ListenerServer(seen =>
                seen.PathAndQuery == "/app/v1/topups"
                    ? ListenerServer.Json(200, "{\"topups\":[{\"code\":\"traffic_10\",\"title\":\"10 ГБ\",\"gb\":10,\"priceRub\":150}," +
                        "{\"code\":\"traffic_0\",\"gb\":0,\"priceRub\":50}]}")
                    : seen.PathAndQuery == "/app/v1/topup"
                        ? ListenerServer.Json(200, "{\"paymentId\":\"p7\",\"confirmationUrl\":\"https://pay.example/pay/preview?id=p7\",\"status\":\"pending\"}")
                        : ListenerServer.Json(200, "{}")))
            {
                var billing = new BillingApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000);
                List<TopupPackage> topups = billing.GetTopups();
                // A package without traffic is not offered.
                Assert.Single(topups);
                // PaymentForm recognizes the code that is left as a top-up code.
                Assert.True(PaymentForm.IsTopupCode(topups[0].Code));

                billing.WarmUp();
                PayResponse pay = billing.Topup("tok", topups[0].Code);
                Assert.Equal("p7", pay.PaymentId);
                // The buy request is found by path, not by index, because WarmUp sends its own
                // requests first.
                ListenerServer.Seen buy = server.Requests.Find(r => r.PathAndQuery == "/app/v1/topup");
                Assert.Equal("POST", buy.Method);
                Assert.Equal("{\"code\":\"traffic_10\"}", buy.Body);
                Assert.Equal("Bearer tok", buy.Headers["Authorization"]);
            }
        }

        // The plan door asks the server what a change costs; its downgrade overrides the local
        // guess and fills the confirm text.
        [Fact]
        public void PlanChangeDoorTakesTheServersDowngradeForTheConfirmText()
        {
            // The server calls the change from family to personal a downgrade, with the device
            // limit going from 5 to 3.
            string body = "{\"kind\":\"downgrade\",\"fromPlan\":\"family\",\"toPlan\":\"personal\",\"fromDeviceLimit\":5," +
                "\"toDeviceLimit\":3,\"remainingDays\":10,\"convertedDays\":15,\"currentExpireAt\":\"2026-04-01T00:00:00Z\"}";
            using (var server = new ListenerServer(seen => ListenerServer.Json(200, body)))
            using (var answered = new System.Threading.ManualResetEventSlim())
            {
                // Account on family_1m; without ranks the door cannot tell by itself which way the
                // change goes.
                var account = new AccountState { Status = "active", PlanCode = "family_1m", PlanTitle = "Семейная" };
                var door = new PlanChangeDoor(account);
                // The UI callback runs its work inline, and the last callback signals when the
                // answer has been applied.
                door.Ask(new BillingApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000), "tok", new[] { "personal" },
                    ui => ui(), family => answered.Set());

                // Ask finishes later, so the test waits up to 20 seconds before reading the door.
                Assert.True(answered.Wait(20000));
                // The target plans are sent in the query string.
                Assert.Equal("/app/v1/plan-change?plan=personal", server.Requests[0].PathAndQuery);
                Assert.Equal("Bearer tok", server.Requests[0].Headers["Authorization"]);
                // Without ranks the local guess is only "other"; the server's answer decides.
                Assert.Equal(PlanChangeKind.Downgrade, door.Kind("personal"));
                string text = door.DowngradeTextFor("personal");
                Assert.Contains("Сейчас тариф «Семейная»", text);
                // The confirm text uses the server's device limits, not local ones.
                Assert.Contains("устройств станет 3 вместо 5", text);
            }
        }
    }
}
