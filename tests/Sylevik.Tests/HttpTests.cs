/*
 * Covers the HTTP layer. This includes ApiRetry's schedule and predicates, and BackendEndpoints
 * moving to a fallback host and back. It also covers BillingApi parsing and error mapping against
 * a ListenerServer, and the process-wide TLS failure note. BackendEndpoints.Instance is one shared
 * object, so the test that moves it restores the primary host in finally.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class HttpTests
    {
        /// <summary>
        /// Status 0 with an inner WebException stands for a request that got no HTTP answer;
        /// WebStatusOf reads that inner status back.
        /// </summary>
        private static ApiException NoAnswer(WebExceptionStatus status)
        {
            return new ApiException(0, "network_error", "x", new WebException("x", status));
        }

        [Fact]
        public void GetIsRepeatedAfterAGatewayErrorButNotAfterARefusal()
        {
            var sleeps = new List<int>();
            int calls = 0;
            // Two 503s and then success make three calls and two sleeps, one before each repeat.
            // sleeps.Add records the delays instead of waiting.
            string answer = ApiRetry.Run(ApiRetry.Schedule("GET", "/app/v1/me"), () =>
            {
                if (++calls < 3) throw new ApiException(503, "http_503", "busy");
                return "ok";
            }, sleeps.Add, ApiRetry.IsRetryable);
            Assert.Equal("ok", answer);
            Assert.Equal(2, sleeps.Count);

            calls = 0;
            // The two-argument overload gives up on a 401 after a single call.
            Assert.Throws<ApiException>(() => ApiRetry.Run<string>(ApiRetry.Schedule("GET", "/app/v1/me"),
                () => { calls++; throw new ApiException(401, "invalid_token", "no"); }));
            Assert.Equal(1, calls);
        }

        [Fact]
        public void PostIsRepeatedOnlyWhenTheRequestNeverLeft()
        {
            var schedule = ApiRetry.Schedule("POST", "/app/v1/pay");
            int calls = 0;
            // A timeout may have reached the server: repeating could pay twice.
            var timeout = Assert.Throws<ApiException>(() => ApiRetry.Run<string>(schedule, () => { calls++; throw NoAnswer(WebExceptionStatus.Timeout); }));
            Assert.Equal(1, calls);
            Assert.False(ApiRetry.IsPreSend(timeout));
            Assert.True(ApiRetry.IsTransient(timeout));
            Assert.Equal(WebExceptionStatus.Timeout, ApiRetry.WebStatusOf(timeout));

            calls = 0;
            // ConnectFailure passes IsPreSend, so the POST schedule runs all three attempts; the
            // no-op sleep keeps the test fast.
            Assert.Throws<ApiException>(() => ApiRetry.Run<string>(schedule, () => { calls++; throw NoAnswer(WebExceptionStatus.ConnectFailure); },
                ms => { }, ApiRetry.IsPreSend));
            Assert.Equal(3, calls);
            Assert.True(ApiRetry.IsNameResolutionFailure(NoAnswer(WebExceptionStatus.NameResolutionFailure)));
            // A 500 that carries a status code is not transient, unlike the timeout with no
            // answer.
            Assert.False(ApiRetry.IsTransient(new ApiException(500, "http_500", "x")));
        }

        [Fact]
        public void RepeatedFailuresMoveRequestsToTheFallbackHostAndAProbeBringsThemBack()
        {
            var endpoints = BackendEndpoints.Instance;
            var saved = new List<string>();
            var log = new List<string>();
            // Persist and Log go into lists so that each switch can be checked. finally clears
            // them and restores the primary for other tests.
            endpoints.Persist = saved.Add;
            endpoints.Log = log.Add;
            try
            {
                endpoints.Restore("backend.example");
                Assert.Equal("backend.example", ApiHttp.CreateRequest("https://backend.example/app/v1/me").RequestUri.Host);

                // One failure of the active host does not switch. A second one, after an ignored
                // failure of another host, moves to index 1 and persists that host's name.
                endpoints.NoteFailure("backend.example", "dns");
                Assert.Equal(0, endpoints.ActiveIndex);
                // A failure of a host that is not active does not count.
                endpoints.NoteFailure("sylevik.example", "dns");
                endpoints.NoteFailure("backend.example", "connect");
                Assert.Equal(1, endpoints.ActiveIndex);
                Assert.Equal(new[] { "sylevik.example" }, saved.ToArray());

                // CreateRequest swaps only the host of URLs on the primary and keeps the path and
                // query.
                var moved = ApiHttp.CreateRequest("https://backend.example/app/v1/me?x=1");
                Assert.Equal("https://sylevik.example/app/v1/me?x=1", moved.RequestUri.AbsoluteUri);
                // Addresses on other hosts are used as given.
                Assert.Equal("127.0.0.1", ApiHttp.CreateRequest("http://127.0.0.1:9/x").RequestUri.Host);
                // While requests go to the fallback, a probe of the primary is due.
                Assert.True(endpoints.ShouldProbePrimary());

                // A successful probe returns to index 0, persists the primary again and stops
                // further probes.
                endpoints.NotePrimaryProbe(true);
                Assert.Equal(0, endpoints.ActiveIndex);
                Assert.False(endpoints.ShouldProbePrimary());
                Assert.Equal("backend.example", saved[saved.Count - 1]);
                // RedactHosts matches host names case-insensitively and replaces each with host#
                // followed by its index.
                Assert.Equal("update from host#0", BackendEndpoints.RedactHosts("update from BACKEND.example"));
            }
            finally
            {
                endpoints.Persist = null;
                endpoints.Log = null;
                endpoints.Restore("backend.example");
            }
        }

        [Fact]
        public void UnknownSavedHostKeepsThePrimary()
        {
            var endpoints = BackendEndpoints.Instance;
            // Restore ignores a saved host that is not in the known list.
            endpoints.Restore("evil.example");
            Assert.Equal("backend.example", endpoints.ActiveHost);
        }

        [Fact]
        public void PlansAnswerIsParsedAndAGatewayErrorIsTriedAgain()
        {
            int calls = 0;
            // The first call answers 503 with an HTML body and the next returns the plans JSON, so
            // GetPlans succeeds on its second request.
            using (var server = new ListenerServer(seen => ++calls == 1
                ? ListenerServer.Json(503, "<html>busy</html>")
                : ListenerServer.Json(200, "{\"plans\":[{\"code\":\"personal_1m\",\"title\":\"Личная\",\"priceRub\":199,\"months\":1,\"deviceLimit\":3},{\"code\":\"free\",\"priceRub\":0}]}")))
            {
                string raw;
                List<BillingPlan> plans = new BillingApi(server.BaseUrl, "hwid-1234567890abcdef", "legacy/1.4.132", 5000).GetPlans(out raw);

                Assert.Equal(2, calls);
                // A plan without a price is not offered.
                Assert.Single(plans);
                Assert.Equal("personal_1m", plans[0].Code);
                Assert.Equal("Личная", plans[0].Title);
                Assert.Equal(199, plans[0].PriceRub);
                // The retried request still carries the X-Ion-App header with the app string given
                // to BillingApi.
                Assert.Equal("legacy/1.4.132", server.Requests[1].Headers["X-Ion-App"]);
            }
        }

        [Fact]
        public void ErrorBodyThatIsNotJsonKeepsTheStatusCode()
        {
            using (var server = new ListenerServer(seen => ListenerServer.Json(404, "<html>nope</html>")))
            {
                string raw;
                // A 404 with an HTML body maps to the code http_404 and no ServerCode, since there
                // is no JSON error to read.
                var ex = Assert.Throws<ApiException>(() => new BillingApi(server.BaseUrl, "", "t", 5000).GetPlans(out raw));
                Assert.Equal(404, ex.StatusCode);
                Assert.Equal("http_404", ex.Code);
                Assert.Null(ex.ServerCode);
            }
        }
    }

    // A noted TLS failure is process-wide and explains every network error text for a while after
    // the test: it runs alone, after the parallel tests, so none of them reads a text in its window.
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class TlsNoteCollection
    {
        /// <summary>
        /// The same name both defines the collection and places TlsNoteTests in it.
        /// </summary>
        public const string Name = "process-wide TLS note";
    }

    [Collection(TlsNoteCollection.Name)]
    public class TlsNoteTests
    {
        [Fact]
        public void TlsFailureExplainsTheNextNetworkErrorText()
        {
            const string fallback = "no network";
            // ConnectFailure is not a TLS failure, so the description stays the very fallback
            // instance.
            SecureTransport.NoteFailure(WebExceptionStatus.ConnectFailure);
            string before = SecureTransport.DescribeNetworkFailure(fallback);
            // TrustFailure is noted as a TLS failure, so the next description becomes
            // TlsFailureText.
            SecureTransport.NoteFailure(WebExceptionStatus.TrustFailure);
            Assert.Same(fallback, before);
            Assert.Equal(SecureTransport.TlsFailureText, SecureTransport.DescribeNetworkFailure(fallback));
        }
    }
}
