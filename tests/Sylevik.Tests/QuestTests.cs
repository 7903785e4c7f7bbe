/*
 * Covers the quest and referral client code: the quest markup parser, report checks, invite code
 * input, colour contrast, click counting, snapshot parsing, and the HTTP calls of QuestApi and
 * ReferralApi. Each API test runs a ListenerServer whose handler picks a status and body from the
 * request body. The test then checks both the parsed result and what the client sent: the path,
 * the headers and the JSON values. Errors are checked by their type, status and field messages,
 * which keeps service refusals apart from general API failures.
 */
using System;
using System.Collections.Generic;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class QuestTests
    {
        [Fact]
        public void MarkupReadsIntoBoldAndAccentRuns()
        {
            // The bold and accent markers split the text into five runs: plain, bold, plain,
            // accent, plain; Strip drops the markers and keeps the words.
            QuestRich spans = QuestRich.Parse("Не меньше **трёх лайков** и ==год бесплатно==.");
            Assert.Equal(5, spans.Count);
            Assert.True(spans[1].Bold);
            Assert.Equal("трёх лайков", spans[1].Text);
            Assert.True(spans[3].Accent);
            Assert.False(spans[4].Bold || spans[4].Accent);
            Assert.Equal("Не меньше трёх лайков и год бесплатно.", QuestRich.Strip("Не меньше **трёх лайков** и ==год бесплатно==."));
            // A marker without a partner, or around nothing, is plain text.
            Assert.Equal("2 ** 3 = 8 ****", QuestRich.Strip("2 ** 3 = 8 ****"));
            // An accent marker with no closing partner stays as text, leaving a single plain run.
            Assert.Single(QuestRich.Parse("a ==b"));
        }

        [Fact]
        public void ReportIsCheckedBeforeItIsSent()
        {
            // In these checks the fifth argument acts as the length cap and the last one marks the
            // field required.
            var fields = new List<QuestField>
            {
                new QuestField("url", QuestFieldKind.Url, "Ссылка", null, 30, true),
                new QuestField("comment", QuestFieldKind.Multiline, "Комментарий", null, 5, false),
            };
            // A missing required field is reported, while an empty optional one is not.
            var errors = QuestReport.Check(fields, new Dictionary<string, string> { { "comment", "" } });
            Assert.Equal(QuestReport.Required, errors["url"]);
            Assert.False(errors.ContainsKey("comment"));

            // A link without a scheme is a bad URL, and the seven-letter comment exceeds its cap
            // of five.
            errors = QuestReport.Check(fields, new Dictionary<string, string> { { "url", "dzen.ru/a/1" }, { "comment", "слишком" } });
            Assert.Equal(QuestReport.BadUrl, errors["url"]);
            Assert.Equal(QuestReport.TooLong, errors["comment"]);
            // A valid link alone passes, since the comment is optional.
            Assert.Empty(QuestReport.Check(fields, new Dictionary<string, string> { { "url", "https://dzen.ru/a/1" } }));

            // The service's own sentence is shown as it is; a bare code gets a generic line.
            Assert.Equal("Нужна ссылка https://", QuestReport.ErrorText("Нужна ссылка https://"));
            Assert.Equal("Проверьте это поле", QuestReport.ErrorText("weird_code"));
        }

        [Fact]
        public void InviteCodeIsReadFromACodeOrALink()
        {
            // The input is trimmed and upper-cased, and from a link the last path part is taken as
            // the code even with a trailing slash.
            Assert.Equal("K7MPQ2", InviteCodeInput.Parse(" k7mpq2 ").Code);
            Assert.Equal("K7MPQ2", InviteCodeInput.Parse("https://sylevik.example/r/K7MPQ2/").Code);
            // Blank input counts as empty rather than invalid, so it is told apart from a bad code
            // such as one with a hyphen or one that is too short.
            Assert.True(InviteCodeInput.Parse("   ").IsEmpty);
            InviteCodeInput bad = InviteCodeInput.Parse("K7-MP");
            Assert.False(bad.IsEmpty);
            Assert.False(bad.IsValid);
            Assert.False(InviteCodeInput.Parse("K7").IsValid);
        }

        [Fact]
        public void ColoursAreUsedOnlyWhenTheyRead()
        {
            // White on this red passes the contrast check, while yellow on white does not.
            Assert.True(QuestContrast.Readable(0xFFFFFF, 0xE11D48));
            Assert.False(QuestContrast.Readable(0xFFFF00, 0xFFFFFF));
            // -1 is "no colour given" and never reads.
            Assert.False(QuestContrast.Readable(-1, 0xFFFFFF));
        }

        [Fact]
        public void ClicksAreCountedPerButton()
        {
            // The counts live in one string passed by ref as comma-separated key:count pairs,
            // starting from null; each Bump returns the new count for its key.
            string clicks = null;
            Assert.Equal(1, QuestClickCounter.Bump(ref clicks, "quest_link"));
            Assert.Equal(1, QuestClickCounter.Bump(ref clicks, "referral_bind"));
            Assert.Equal(2, QuestClickCounter.Bump(ref clicks, "quest_link"));
            Assert.Equal("quest_link:2,referral_bind:1", clicks);
        }
    
        /// <summary>
        /// A full snapshot holds the campaign with styles, call-to-action, texts, two links and a
        /// two-field form, plus a participation on its second attempt. The second link uses a
        /// script scheme and is expected to be dropped.
        /// </summary>
        private const string SnapshotBody =
            "{\"quest\":{\"id\":\"q_year_free\",\"rev\":3,\"status\":\"active\",\"tab\":true,\"tabTitle\":\"VPN на год\",\"tabBadge\":\"new\","
            + "\"endsAt\":\"2099-01-01T00:00:00Z\",\"slotsLeft\":37,"
            + "\"style\":{\"title\":{\"color\":\"#1D4ED8\",\"size\":\"xl\",\"weight\":\"bold\"},\"reward\":{\"color\":\"#7A4A00\",\"bg\":\"#FFF3D6\"}},"
            + "\"cta\":{\"start\":{\"text\":\"Участвовать\",\"bg\":\"#E11D48\",\"fg\":\"#FFFFFF\",\"size\":\"lg\",\"anim\":\"pulse\",\"animRepeat\":8}},"
            + "\"title\":\"VPN на год за 0 ₽\",\"reward\":\"Год подписки\",\"intro\":\"Напишите статью.\",\"introRich\":\"Напишите **статью**.\","
            + "\"task\":\"1. Опубликуйте.\\n2. Пришлите ссылку.\",\"reviewNote\":\"До трёх дней.\",\"texts\":{\"paused\":\"Перерыв\"},"
            + "\"links\":[{\"label\":\"Пример\",\"url\":\"https://sylevik.example/quest/example\"},{\"label\":\"Плохая\",\"url\":\"javascript:alert(1)\"}],"
            + "\"form\":{\"fields\":[{\"key\":\"url\",\"kind\":\"url\",\"label\":\"Ссылка\",\"required\":true,\"placeholder\":\"https://\",\"maxLen\":500},"
            + "{\"key\":\"comment\",\"kind\":\"multiline\",\"label\":\"Комментарий\",\"required\":false,\"maxLen\":1000}]}},"
            + "\"participation\":{\"state\":\"started\",\"attempt\":2,\"report\":{\"url\":\"https://dzen.ru/a/1\"}}}";

        [Fact]
        public void SnapshotBodyGivesTheCampaign()
        {
            QuestSnapshot snapshot = QuestApi.Parse(SnapshotBody);
            QuestCampaign campaign = snapshot.Campaign;
            Assert.True(snapshot.TabVisible);
            Assert.Equal("q_year_free", campaign.Id);
            // The tabBadge value new reads as the Fresh badge.
            Assert.Equal(QuestBadgeKind.Fresh, campaign.Badge);
            Assert.True(campaign.AcceptsNow);
            Assert.Equal(37, campaign.SlotsLeft);
            // When introRich is given, IntroForDisplay returns it with its markup intact.
            Assert.Equal("Напишите **статью**.", campaign.IntroForDisplay);
            Assert.Equal("Перерыв", campaign.TextFor("paused"));
            // Only the https link survives; the script link is dropped.
            Assert.Single(campaign.Links);
            Assert.Equal(2, campaign.Fields.Count);
            Assert.Equal(QuestFieldKind.Multiline, campaign.Fields[1].Kind);
            // The hex colour string becomes an integer RGB value.
            Assert.Equal(0x1D4ED8, campaign.Style.Title.Color);
            Assert.Equal(QuestTextSize.Xl, campaign.Style.Title.Size);
            // The body gives no style for the intro, so its style is empty.
            Assert.True(campaign.Style.Intro.IsEmpty);
            Assert.Equal(QuestAnim.Pulse, campaign.Cta.Start.Anim);
            Assert.Equal(8, campaign.Cta.Start.Repeat);
            Assert.Equal(QuestState.Started, snapshot.Participation.State);
            Assert.Equal(2, snapshot.Participation.Attempt);

            // A null quest gives no campaign and hides the tab.
            QuestSnapshot none = QuestApi.Parse("{\"quest\":null}");
            Assert.Null(none.Campaign);
            Assert.False(none.TabVisible);
        }

        [Fact]
        public void ReportGoesToTheServiceAndItsFieldErrorsComeBack()
        {
            // The handler refuses with 422 and a field message when the submitted body contains
            // the quoted word bad. Otherwise it returns the snapshot with the participation state
            // changed to submitted.
            using (var server = new ListenerServer(seen => seen.Body.Contains("\"bad\"")
                ? ListenerServer.Json(422, "{\"code\":\"validation\",\"detail\":\"bad report\",\"context\":{\"fields\":{\"url\":\"Нужна ссылка https://\"}}}")
                : ListenerServer.Json(200, SnapshotBody.Replace("\"started\"", "\"submitted\""))))
            {
                var api = new QuestApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000);
                // Submit returns the snapshot from the response, so the state read back is the one
                // the server sent.
                QuestSnapshot after = api.Submit("tok", "q_year_free", 2, new Dictionary<string, string> { { "url", "https://dzen.ru/a/1" } });
                Assert.Equal(QuestState.Submitted, after.Participation.State);
                // The first recorded request shows what Submit sent: the campaign id in the path,
                // the token as a bearer header, and a body with the attempt number and the values.
                var seen = server.Requests[0];
                Assert.Equal("/app/v1/quest/q_year_free/submit", seen.PathAndQuery);
                Assert.Equal("Bearer tok", seen.Headers["Authorization"]);
                var body = Json.ParseObject(seen.Body);
                // JSON numbers parse back as double, hence 2.0.
                Assert.Equal(2.0, body["attempt"]);
                Assert.Equal("https://dzen.ru/a/1", ((Dictionary<string, object>)body["values"])["url"]);

                // A 422 becomes a QuestApiException carrying the status and the per-field
                // messages; FailureText then gives the general prompt about the marked fields.
                var refused = Assert.Throws<QuestApiException>(() =>
                    api.Submit("tok", "q_year_free", 2, new Dictionary<string, string> { { "url", "bad" } }));
                Assert.Equal(422, refused.Status);
                Assert.Equal("Нужна ссылка https://", refused.Fields["url"]);
                Assert.Equal("Проверьте выделенные поля.", QuestApi.FailureText(refused));
            }
        }

        [Fact]
        public void SignedOutFetchIsAnApiErrorNotAQuestRefusal()
        {
            // A 401 on fetch surfaces as the general ApiException with its status, not as a quest
            // refusal; with a null token no Authorization header is sent.
            using (var server = new ListenerServer(seen => ListenerServer.Json(401, "{\"code\":\"unauthorized\",\"detail\":\"no session\"}")))
            {
                var api = new QuestApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000);
                var error = Assert.Throws<ApiException>(() => api.Fetch(null));
                Assert.Equal(401, error.StatusCode);
                Assert.Null(server.Requests[0].Headers["Authorization"]);
            }
        }

        [Fact]
        public void InviteCodeIsClaimedOrRefusedWithItsReason()
        {
            // The handler accepts one code, refuses another with 409 and a reason code, and
            // answers anything else with 503.
            using (var server = new ListenerServer(seen =>
                seen.Body.Contains("K7MPQ2") ? ListenerServer.Json(200, "{\"ok\":true}")
                : seen.Body.Contains("OWN123") ? ListenerServer.Json(409, "{\"code\":\"self_invite\",\"detail\":\"own code\"}")
                : ListenerServer.Json(503, "down")))
            {
                var api = new ReferralApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000);
                ReferralClaimResult ok = api.Claim("tok", "K7MPQ2");
                Assert.True(ok.IsOk);
                Assert.Equal("/app/v1/referral/claim", server.Requests[0].PathAndQuery);

                // A refusal keeps the service's code and status, and uses the code as its metric
                // word.
                ReferralClaimResult own = api.Claim("tok", "OWN123");
                Assert.False(own.IsOk);
                Assert.Equal(ReferralClaimKind.Rejected, own.Kind);
                Assert.Equal("self_invite", own.Code);
                Assert.Equal(409, own.Status);
                Assert.Equal("self_invite", own.MetricWord);

                // A server error is no refusal: the code may be tried again.
                Assert.Equal(ReferralClaimKind.Unavailable, api.Claim("tok", "ZZZZ99").Kind);
            }
        }

        [Fact]
        public void InvitationCountsOutOfBoundsAreLeftUnknown()
        {
            // The body gives -1 qualified and 400 inviter days; the parser leaves both unknown as
            // null while keeping the other values.
            using (var server = new ListenerServer(seen => ListenerServer.Json(200,
                "{\"code\":\"K7MPQ2\",\"url\":\"https://sylevik.example/r/K7MPQ2\",\"invited\":3,\"qualified\":-1,\"daysEarned\":14,\"inviterDays\":400,\"canBind\":true}")))
            {
                ReferralState state = new ReferralApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000).Fetch("tok");
                Assert.Equal("K7MPQ2", state.Code);
                Assert.Equal(3, state.Invited);
                Assert.Null(state.Qualified);
                Assert.Null(state.InviterDays);
                Assert.True(state.CanBind);
            }
        }
}
}
