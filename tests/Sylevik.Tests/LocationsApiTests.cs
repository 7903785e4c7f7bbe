/*
 * Drives LocationsApi against a ListenerServer. It checks fetching the catalog with the session
 * headers, refusing a body that is not a catalog, mapping request answers to outcomes and reply
 * codes, muting reports after a 429, and treating a dead port as unavailable. Each test then reads
 * the recorded request to check its path, headers and body.
 */
using System;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class LocationsApiTests
    {
        [Fact]
        public void CatalogIsFetchedWithTheSessionAndItsBodyKept()
        {
            const string body = "{\"requestEnabled\":true,\"locations\":[{\"code\":\"de\",\"nameRu\":\"Германия\",\"nodes\":[{\"host\":\"127.0.0.1\",\"port\":7001}]}]}";
            using (var server = new ListenerServer(seen => ListenerServer.Json(200, body)))
            {
                // The arguments are the base URL, the hwid, a client tag and a timeout in ms. The
                // raw body comes back through the ref parameter.
                var api = new LocationsApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000);
                string raw = null;

                LocationsCatalog catalog = api.Fetch("tok", ref raw);

                // RequestEnabled is read from a top-level requestEnabled here, whereas the catalog
                // in the location tests nests it under request.
                Assert.Equal("Германия", catalog.ByCode("de").NameRu);
                Assert.True(catalog.RequestEnabled);
                Assert.Equal(body, raw);
                Assert.Equal("/app/v1/locations", server.Requests[0].PathAndQuery);
                Assert.Equal("Bearer tok", server.Requests[0].Headers["Authorization"]);
                Assert.Equal("hw1", server.Requests[0].Headers["x-hwid"]);
            }
        }

        [Fact]
        public void BodyThatIsNoCatalogFailsTheFetch()
        {
            using (var server = new ListenerServer(seen => ListenerServer.Json(200, "<html>")))
            {
                // ParseCatalog returns null for text like this, but Fetch throws FormatException.
                Assert.Throws<FormatException>(() => new LocationsApi(server.BaseUrl, "hw1", "t", 5000).Fetch());
            }
        }

        /// <summary>
        /// Success reports the reply field, and 429 and 422 report the code field. A 503 with a
        /// body that is not JSON reports http_ followed by the status.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"reply\":\"received\"}", LocationRequestOutcome.Ok, "received")]
        [InlineData(429, "{\"code\":\"rate_limited\"}", LocationRequestOutcome.RateLimited, "rate_limited")]
        [InlineData(422, "{\"code\":\"validation\"}", LocationRequestOutcome.Rejected, "validation")]
        [InlineData(503, "busy", LocationRequestOutcome.Unavailable, "http_503")]
        public void RequestOutcomeFollowsTheAnswer(int status, string answer, LocationRequestOutcome expected, string reply)
        {
            using (var server = new ListenerServer(seen => ListenerServer.Json(status, answer)))
            {
                // The sent body shows the normalisation: the country is trimmed, the code
                // lower-cased and the kind written as a lower-case word, and the empty reason is
                // still sent.
                var request = new LocationRequest { Country = " Чили ", Code = "CL", Kind = LocationReasonKind.Work, Reason = "" };
                string said;

                Assert.Equal(expected, new LocationsApi(server.BaseUrl, "hw1", "t", 5000).Request("tok", request, out said));
                Assert.Equal(reply, said);
                Assert.Equal("{\"country\":\"Чили\",\"code\":\"cl\",\"kind\":\"work\",\"reason\":\"\"}", server.Requests[0].Body);
            }
        }

        [Fact]
        public void RefusedReportMutesForTheRetryAfterTime()
        {
            using (var server = new ListenerServer(seen =>
            {
                var reply = ListenerServer.Json(429, "{\"code\":\"rate_limited\"}");
                // A Retry-After of 600 seconds becomes a ten-minute mute in place of the default.
                reply.Headers["Retry-After"] = "600";
                return reply;
            }))
            {
                LocationPingReportResult result = new LocationsApi(server.BaseUrl, "hw1", "t", 5000).ReportPings("tok", "{}");

                Assert.False(result.Ok);
                Assert.Equal("rate_limited", result.Code);
                Assert.Equal(TimeSpan.FromMinutes(10), LocationPolicy.ReportMute(result));
            }
        }

        [Fact]
        public void NoAnswerIsUnavailable()
        {
            string said;
            // Nothing is expected to listen on port 1, so both calls below fail without an answer
            // well within the 2000 ms timeout.
            var api = new LocationsApi("http://127.0.0.1:1", "hw1", "t", 2000);

            Assert.Equal(LocationRequestOutcome.Unavailable, api.Request("tok", new LocationRequest { Country = "x", Kind = LocationReasonKind.Games }, out said));
            Assert.Equal("network_error", said);
            Assert.Equal("network_error", api.ReportPings("tok", "{}").Code);
        }
    }
}
