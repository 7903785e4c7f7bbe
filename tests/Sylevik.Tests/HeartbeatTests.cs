/*
 * Drives HeartbeatClient against a local ListenerServer. One Beat posts a snapshot of the
 * connection state, then hands each field of the JSON reply to the callback set for it.
 * HeartbeatWaitPolicy decides whether a beat asks the server to hold its reply. The tests read the
 * recorded requests to check the path, headers and body.
 */
using System;
using System.Collections.Generic;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class HeartbeatTests
    {
        /// <summary>
        /// REV is replaced in each reply, so the two beats differ only in subRev. Every other field
        /// repeats unchanged, which is what lets the bypass callback be counted.
        /// </summary>
        private const string Reply = "{\"subRev\":REV,\"questRev\":3,\"bypassRev\":\"2026-01-01a\",\"offerId\":\"oc_abc\",\"trialOffer\":true,\"debugLog\":true,"
            + "\"coreLog\":{\"mode\":\"stats\",\"rate\":120},\"update\":{\"version\":\"1.4.140\",\"mandatory\":false},"
            + "\"notices\":{\"supportUnread\":1,\"supportLastMessageId\":13,\"supportPreview\":\"Ответ\",\"offerPending\":false,\"offerCampaignId\":null},"
            + "\"serviceNotices\":[{\"id\":\"sn_1\",\"kind\":\"trial\",\"accessUntil\":\"2026-10-01T00:00:00Z\",\"createdAt\":\"2026-09-30T00:00:00Z\"}],"
            + "\"broadcasts\":[{\"id\":\"n_bc_1\",\"kind\":\"broadcast\",\"category\":\"service\",\"data\":{\"title\":\"Работы\",\"display\":\"banner\","
            + "\"button\":{\"label\":\"Сайт\",\"action\":\"open_url\",\"url\":\"https://evil.example/\"}}}],"
            + "\"supportGate\":{\"blocked\":true,\"allowRead\":true,\"rev\":2},\"nextS\":60}";

        [Fact]
        public void ReplyReachesTheCallbacksMainFormSets()
        {
            // Each request dequeues one reply, so exactly two beats are served and a third would
            // hit an empty queue.
            Queue<string> replies = new Queue<string>(new[] { Reply.Replace("REV", "0"), Reply.Replace("REV", "7") });
            using (ListenerServer server = new ListenerServer(req => ListenerServer.Json(200, replies.Dequeue())))
            {
                List<string> heard = new List<string>();
                IList<ServiceNotice> service = null;
                IList<BroadcastNotice> broadcasts = null;
                bool? fullSet = null;
                SupportGate gate = null;
                // The snapshot factory supplies the beat's body. The key goes in as a fingerprint
                // from AccessKeyFingerprint, not as the address itself.
                HeartbeatClient pulse = new HeartbeatClient(server.BaseUrl, "legacy/1.4.132", () => new PulseSnapshot
                {
                    State = PulseState.Connected, Node = "de1.node.example", KeyFingerprint = HeartbeatClient.AccessKeyFingerprint("https://subscription.example/s/x"),
                })
                {
                    DeviceId = "dev-1",
                    OnUpdateFlag = f => heard.Add("update " + f.Version),
                    OnNotices = n => heard.Add("notices " + n.SupportLastMessageId),
                    OnServiceNotices = n => service = n,
                    OnBroadcastNotices = (n, full) => { broadcasts = n; fullSet = full; },
                    BroadcastUrlAllowed = ContentUrl.IsAllowed,
                    OnSupportGate = g => gate = g,
                    OnSubscriptionRevision = rev => heard.Add("subRev " + rev),
                    OnBypassRev = rev => heard.Add("bypass " + rev),
                    OnTrialOffer = t => heard.Add("trial " + t),
                    OnDebugLogChanged = d => heard.Add("debug " + d),
                    OnCoreLogLevers = (mode, rate) => heard.Add("levers " + mode + " " + rate),
                    WaitWanted = () => false,
                };
                pulse.SetClientToken("tok");
                pulse.Beat();
                // A subRev of 0 is stored but not reported; the callback only fires for the 7 of
                // the second beat.
                Assert.Equal(0, pulse.SubRev);
                Assert.DoesNotContain("subRev 0", heard);
                pulse.Beat();

                Assert.Contains("subRev 7", heard);
                Assert.Contains("update 1.4.140", heard);
                Assert.Contains("notices 13", heard);
                // The mode string stats arrives as the enum name Stats.
                Assert.Contains("levers Stats 120", heard);
                Assert.Contains("debug True", heard);
                // Both replies carry the same bypassRev, yet the callback is heard only once.
                Assert.Single(heard.FindAll(h => h.StartsWith("bypass", StringComparison.Ordinal)));
                Assert.True(pulse.DebugLogAllowed);
                Assert.True(pulse.TrialOfferHeard);
                Assert.Equal(ServiceNoticeKind.Trial, service[0].Kind);
                Assert.True(service[0].Trial);
                // The broadcast stays, its button to a foreign site does not.
                Assert.Equal("n_bc_1", broadcasts[0].Id);
                // The check that removes the button is BroadcastUrlAllowed, set here to
                // ContentUrl.IsAllowed.
                Assert.Null(broadcasts[0].Button);
                Assert.True(fullSet);
                Assert.True(gate.Blocked);

                // The path has no wait query because WaitWanted returns false.
                Assert.Equal("/app/v1/heartbeat", server.Requests[0].PathAndQuery);
                // The value given to SetClientToken is sent as a Bearer token.
                Assert.Equal("Bearer tok", server.Requests[0].Headers["Authorization"]);
                Assert.StartsWith("{\"state\":\"connected\"", server.Requests[0].Body);
                Assert.Contains("\"node\":\"de1.node.example\"", server.Requests[0].Body);
            }
        }

        [Fact]
        public void WithTelemetryOffTheBeatCarriesNoNodeOrKey()
        {
            using (ListenerServer server = new ListenerServer(req => ListenerServer.Json(200, "{}")))
            {
                HeartbeatClient pulse = new HeartbeatClient(server.BaseUrl, "t", () => new PulseSnapshot { Node = "de1.node.example", KeyFingerprint = "abc" })
                {
                    WaitWanted = () => true,
                };
                // SetEnabled(false) leaves the node and key fingerprint out of the body, but the
                // beat itself still goes out.
                pulse.SetEnabled(false);
                pulse.Beat();
                Assert.Single(server.Requests);
                // WaitWanted returning true adds a wait query to the path.
                Assert.StartsWith("/app/v1/heartbeat?wait=", server.Requests[0].PathAndQuery);
                Assert.DoesNotContain("de1.node.example", server.Requests[0].Body);
                Assert.DoesNotContain("keyFp", server.Requests[0].Body);
            }
        }

        [Theory]
        [InlineData(false, false, -1, null, false, false)]
        [InlineData(true, false, -1, null, false, true)]
        [InlineData(false, false, 60000, null, false, true)]
        [InlineData(false, false, 3600000, null, false, false)]
        [InlineData(false, false, -1, 300, false, true)]
        [InlineData(false, false, -1, -200000, false, false)]
        public void WaitIsWantedWhilePayingChattingOrNearExpiry(bool screen, bool support, int msSincePayment, int? secondsLeft, bool server, bool expected)
        {
            // Worked rows: -1 ms since payment and null seconds left mean neither condition
            // applies, so with no other flag the answer is false. A payment 60000 ms ago wants a
            // wait, but one 3600000 ms ago does not. 300 s left wants a wait, while -200000 s,
            // long past expiry, does not.
            Assert.Equal(expected, HeartbeatWaitPolicy.ShouldWait(screen, support, msSincePayment, secondsLeft, server));
        }
    }
}
