/*
 * Runs the subscription fetch path end to end against a local listener. SubscriptionClient.Fetch
 * sends its identifying headers, then turns a plain or base64 link list and the reply headers into
 * a SubscriptionResult, and the tests check profiles, dropped unsupported links, stub answers and
 * error statuses. SubscriptionActivationLoop wraps Fetch to wait out 202 answers while a
 * SubscriptionActivationWindow is open. Sleep, Activating, HasFallback and Cancelled are passed in
 * as delegates, so no real time passes. The revision retry and wait helpers and the manual key
 * check are tested as plain logic, without a server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class SubscriptionTests
    {
        /// <summary>
        /// Shared by the links and the assertions, so the parsed Uuid can be compared with what was
        /// sent.
        /// </summary>
        private const string Uuid = "11111111-2222-3333-4444-555555555555";

        [Fact]
        public void SubscriptionBodyYieldsItsLinksAndHeaders()
        {
            // Two links: a tcp one whose percent-encoded fragment must come back decoded as
            // Remark, and an xhttp one on port 20002 that the client drops, which leaves exactly
            // one profile.
            string list = "vless://" + Uuid + "@127.0.0.1:20001?type=tcp&security=none&encryption=none#%D0%93%D0%B5%D1%80%D0%BC%D0%B0%D0%BD%D0%B8%D1%8F\n"
                + "vless://" + Uuid + "@127.0.0.1:20002?type=xhttp&security=tls&sni=n.example#X\n";
            // The handler ignores the request it is given, but the server still records every
            // request so that its headers can be checked afterwards.
            using (var server = new ListenerServer(seen =>
            {
                // The body is base64 of the whole list, so the client has to decode the body
                // before it splits the text into links.
                var reply = new ListenerServer.Reply { ContentType = "text/plain", Body = Convert.ToBase64String(Encoding.UTF8.GetBytes(list)) };
                // The title header has a base64: prefix, and the Title assertion below shows the
                // client strips the prefix and decodes the rest.
                reply.Headers["profile-title"] = "base64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Sylevik"));
                reply.Headers["x-sub-state"] = "active";
                reply.Headers["X-Ion-Location-Served"] = "de";
                return reply;
            }))
            {
                // Location is set as upper-case DE, yet the sent header and RequestedLocation both
                // read de, so the client lower-cases it before use.
                var client = new SubscriptionClient("hwid-1234567890abcdef", "legacy/1.4.132", 5000) { Location = "DE" };
                SubscriptionResult result = client.Fetch(server.BaseUrl + "/s/token");

                Assert.Single(result.Profiles);
                VlessLink link = result.Profiles[0];
                Assert.Equal(Uuid, link.Uuid);
                Assert.Equal(20001, link.Port);
                Assert.Equal("Германия", link.Remark);
                // The xhttp link is dropped as unsupported, and said so.
                Assert.True(result.AnyUnsupported);
                // AnyUnsupported and UnsupportedOnly differ here because some links were dropped
                // but one usable profile remains.
                Assert.False(result.UnsupportedOnly);
                // The summary names each dropped reason as a key and value joined by a colon, here
                // network:xhttp.
                Assert.Contains("network:xhttp", result.UnsupportedSummary);
                Assert.False(result.IsStub);
                Assert.Equal("Sylevik", result.Title);
                Assert.Equal("de", result.RequestedLocation);
                Assert.Equal("de", result.Served.Code);

                // Only one request is made, so index 0 is the fetch itself.
                var headers = server.Requests[0].Headers;
                // The caps header must equal the ClientCaps constant exactly, so changing that
                // constant changes what the server receives.
                Assert.Equal(ClientCaps.SubscriptionCaps, headers["X-Ion-Caps"]);
                Assert.Equal("de", headers["X-Ion-Location"]);
                Assert.Equal("hwid-1234567890abcdef", headers["x-hwid"]);
            }
        }

        [Fact]
        public void AnswerWithoutProxyLinksIsAStubThatSaysWhy()
        {
            using (var server = new ListenerServer(seen =>
            {
                // The reply holds a single link line, yet the result is a stub with no profiles,
                // and the link's fragment becomes Title instead of a profile remark.
                var reply = new ListenerServer.Reply
                {
                    ContentType = "text/plain",
                    Body = "vless://00000000-0000-0000-0000-000000000000@0.0.0.0:1#%D0%9B%D0%B8%D0%BC%D0%B8%D1%82\n",
                };
                // DEVICE_LIMIT in upper case still sets DeviceLimit, and only that flag: Suspended
                // stays false.
                reply.Headers["x-sub-state"] = "DEVICE_LIMIT";
                // The announce header is passed through unchanged to Announce.
                reply.Headers["announce"] = "Too many devices";
                return reply;
            }))
            {
                // No Location is set on this client, so RequestedLocation stays null and the
                // location header is sent as auto.
                SubscriptionResult result = new SubscriptionClient("hwid-1234567890abcdef", "t", 5000).Fetch(server.BaseUrl + "/s/x");

                Assert.True(result.IsStub);
                Assert.Empty(result.Profiles);
                Assert.True(result.DeviceLimit);
                Assert.False(result.Suspended);
                Assert.Equal("Лимит", result.Title);
                Assert.Equal("Too many devices", result.Announce);
                Assert.Null(result.RequestedLocation);
                Assert.Equal("auto", server.Requests[0].Headers["X-Ion-Location"]);
            }
        }

        [Fact]
        public void ErrorStatusThrowsTheWebExceptionSoTheCachedCopyCanBeUsed()
        {
            // Every request gets status 503 with the body down.
            using (var server = new ListenerServer(seen => ListenerServer.Json(503, "down")))
            {
                // Fetch lets the WebException escape instead of returning a result, and
                // ApiRetry.HttpStatusOf reads the 503 back from it.
                var ex = Assert.Throws<WebException>(() => new SubscriptionClient("hwid-1234567890abcdef", "t", 5000).Fetch(server.BaseUrl + "/s/x"));
                Assert.Equal(503, ApiRetry.HttpStatusOf(ex));
                // The error carries an open response, which is closed here before the server is
                // disposed.
                ex.Response.Close();
            }
        }

        [Fact]
        public void ActivatingAnswersAreWaitedOutWhileTheWindowIsOpen()
        {
            // Counts handler calls: the first two get 202 with no body, and the third gets one
            // link.
            int calls = 0;
            using (var server = new ListenerServer(seen =>
            {
                calls++;
                if (calls < 3) return new ListenerServer.Reply { Status = 202, ContentType = "text/plain" };
                return new ListenerServer.Reply { ContentType = "text/plain", Body = "vless://" + Uuid + "@127.0.0.1:20001?type=tcp#A" };
            }))
            {
                var window = new SubscriptionActivationWindow();
                // Opening the window with the current tick count and a reason is what lets the
                // loop keep retrying 202 answers instead of stopping at once.
                window.Open(Environment.TickCount, "payment");
                var client = new SubscriptionClient("hwid-1234567890abcdef", "t", 5000);
                var sleeps = new List<int>();
                int activating = 0;
                // Sleep records each requested delay instead of waiting, and Activating counts the
                // notifications.
                var loop = new SubscriptionActivationLoop(window)
                {
                    Sleep = sleeps.Add,
                    Activating = () => activating++,
                    HasFallback = () => true,
                };

                // Worked count: three fetches give two sleeps, one between each pair of attempts
                // and none after the success. Activating fires once, on the first 202, not once
                // per attempt.
                SubscriptionResult result = loop.Run(() => client.Fetch(server.BaseUrl + "/s/x"));

                Assert.Single(result.Profiles);
                Assert.Equal(3, calls);
                Assert.Equal(2, sleeps.Count);
                Assert.Equal(1, activating);
            }
        }

        [Fact]
        public void ActivatingWithoutWindowStopsAtOnceWithACopyAndAfterTheGraceWithout()
        {
            // Read is the parsing step of Fetch, called here directly with status 202, no headers,
            // an empty body and null. A 202 yields Activating, not a stub.
            var activatingResult = SubscriptionClient.Read(202, new WebHeaderCollection(), string.Empty, null);
            Assert.True(activatingResult.Activating);
            Assert.False(activatingResult.IsStub);

            // With a window that was never opened and a fallback copy at hand, Run stops after the
            // first attempt with Stop set to fallback.
            var withCopy = new SubscriptionActivationLoop(new SubscriptionActivationWindow()) { Sleep = ms => { }, HasFallback = () => true };
            var first = Assert.Throws<SubscriptionActivatingException>(() => withCopy.Run(() => activatingResult));
            Assert.Equal("fallback", first.Stop);
            Assert.Equal(1, first.Attempts);

            // With a window that was opened and then closed, and no copy, Run retries
            // GraceAttempts times before it throws window_closed carrying the last HTTP status.
            var closed = new SubscriptionActivationWindow();
            closed.Open(Environment.TickCount, "trial");
            closed.Close();
            int fetches = 0;
            var noCopy = new SubscriptionActivationLoop(closed) { Sleep = ms => { }, HasFallback = () => false };
            var second = Assert.Throws<SubscriptionActivatingException>(() => noCopy.Run(() => { fetches++; return activatingResult; }));
            Assert.Equal("window_closed", second.Stop);
            Assert.Equal(SubscriptionActivationLoop.GraceAttempts, fetches);
            Assert.Equal(202, second.HttpStatus);

            // A cancelled attempt ends without an answer and without an error.
            var cancelled = new SubscriptionActivationLoop(closed) { Cancelled = () => true };
            // A Cancelled delegate that returns true makes Run return null without throwing, even
            // though the window is closed and no fallback is set.
            Assert.Null(cancelled.Run(() => activatingResult));
        }

        [Fact]
        public void RevisionRetryFiresOnceForTheSameCardWhenTheRevisionMoves()
        {
            // Arm returns true only the first time for a card and revision pair, so repeating 7, 3
            // is refused.
            var retry = new SubscriptionRevisionRetry();
            Assert.True(retry.Arm(7, 3));
            Assert.False(retry.Arm(7, 3));

            // ShouldRetry gives false while the revision is unchanged and true once when it moves
            // to 4. The arming is then spent, so 5 gives false.
            Assert.False(retry.ShouldRetry(true, 7, 3));
            Assert.True(retry.ShouldRetry(true, 7, 4));
            Assert.False(retry.ShouldRetry(true, 7, 5));

            // Another card, or no error any more, drops the arming.
            Assert.True(retry.Arm(8, null));
            // Asking about card 9 while card 8 is armed drops the arming, so the next call for
            // card 8 is false as well.
            Assert.False(retry.ShouldRetry(true, 9, 1));
            Assert.False(retry.ShouldRetry(true, 8, 1));
        }

        [Fact]
        public void RevisionWaitOnlyWaitsForAZeroRevision()
        {
            // A null or non-zero revision means there is nothing to wait for, whatever the
            // timeout.
            Assert.Equal(SubscriptionRevisionWaitOutcome.NotNeeded, new SubscriptionRevisionWait { SubRev = () => null }.Run(1000));
            Assert.Equal(SubscriptionRevisionWaitOutcome.NotNeeded, new SubscriptionRevisionWait { SubRev = () => 5 }.Run(1000));

            int reads = 0;
            // The first two reads return 0 and the third returns 1, so Run keeps polling until the
            // revision leaves zero and reports Arrived within 5000.
            var arrives = new SubscriptionRevisionWait { SubRev = () => ++reads < 3 ? 0 : 1 };
            Assert.Equal(SubscriptionRevisionWaitOutcome.Arrived, arrives.Run(5000));
            // A revision stuck at 0 times out with a budget of 100, and Cancelled wins even over a
            // long budget.
            Assert.Equal(SubscriptionRevisionWaitOutcome.TimedOut, new SubscriptionRevisionWait { SubRev = () => 0 }.Run(100));
            Assert.Equal(SubscriptionRevisionWaitOutcome.Cancelled, new SubscriptionRevisionWait { SubRev = () => 0, Cancelled = () => true }.Run(5000));
        }

        /// <summary>
        /// Surrounding spaces are accepted and trimmed away. Text without a scheme is NotAUrl, and
        /// a vless link is BadScheme because only an http address is accepted as a manual key.
        /// </summary>
        [Theory]
        [InlineData("  https://subscription.example/s/abc  ", SubUrlProblem.None)]
        [InlineData("", SubUrlProblem.Empty)]
        [InlineData("subscription.example/s/abc", SubUrlProblem.NotAUrl)]
        [InlineData("vless://x@h:1", SubUrlProblem.BadScheme)]
        public void ManualKeyMustBeAnHttpAddress(string value, SubUrlProblem expected)
        {
            string canonical;
            Assert.Equal(expected, SubscriptionKey.Inspect(value, out canonical));
            // canonical is set only when there is no problem; every other outcome leaves it null.
            Assert.Equal(expected == SubUrlProblem.None ? value.Trim() : null, canonical);
        }
    }
}
