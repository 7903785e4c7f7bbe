using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class HeartbeatTests
    {
        private const string Reply = "{\"subRev\":REV,\"questRev\":3,\"bypassRev\":\"2026-01-01a\",\"offerId\":\"oc_abc\",\"trialOffer\":true,\"debugLog\":true,"
            + "\"coreLog\":{\"mode\":\"stats\",\"rate\":120},\"update\":{\"version\":\"1.4.140\",\"mandatory\":false},"
            + "\"notices\":{\"supportUnread\":1,\"supportLastMessageId\":13,\"supportPreview\":\"Ответ\",\"offerPending\":false,\"offerCampaignId\":null},"
            + "\"serviceNotices\":[{\"id\":\"sn_1\",\"kind\":\"trial\",\"accessUntil\":\"2026-10-01T00:00:00Z\",\"createdAt\":\"2026-09-30T00:00:00Z\"}],"
            + "\"broadcasts\":[{\"id\":\"n_bc_1\",\"kind\":\"broadcast\",\"category\":\"service\",\"data\":{\"title\":\"Работы\",\"display\":\"banner\","
            + "\"button\":{\"label\":\"Сайт\",\"action\":\"open_url\",\"url\":\"https://evil.example/\"}}}],"
            + "\"supportGate\":{\"blocked\":true,\"allowRead\":true,\"rev\":2},\"nextS\":60}";

        private static HttpListener Listen(Queue<string> replies, List<string> bodies, out string baseUrl)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = "http://127.0.0.1:" + port;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch (Exception) { return; }
                    using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        lock (bodies) bodies.Add(ctx.Request.Url.PathAndQuery + " " + ctx.Request.Headers["Authorization"] + " " + reader.ReadToEnd());
                    string reply;
                    lock (replies) reply = replies.Count > 0 ? replies.Dequeue() : "{}";
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void ReplyReachesTheCallbacksMainFormSets()
        {
            Queue<string> replies = new Queue<string>(new[] { Reply.Replace("REV", "0"), Reply.Replace("REV", "7") });
            List<string> bodies = new List<string>();
            string baseUrl;
            using (HttpListener listener = Listen(replies, bodies, out baseUrl))
            {
                List<string> heard = new List<string>();
                IList<ServiceNotice> service = null;
                IList<BroadcastNotice> broadcasts = null;
                bool? fullSet = null;
                SupportGate gate = null;
                HeartbeatClient pulse = new HeartbeatClient(baseUrl, "legacy/1.4.132", () => new PulseSnapshot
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
                Assert.Equal(0, pulse.SubRev);
                Assert.DoesNotContain("subRev 0", heard);
                pulse.Beat();

                Assert.Contains("subRev 7", heard);
                Assert.Contains("update 1.4.140", heard);
                Assert.Contains("notices 13", heard);
                Assert.Contains("levers Stats 120", heard);
                Assert.Contains("debug True", heard);
                Assert.Single(heard.FindAll(h => h.StartsWith("bypass", StringComparison.Ordinal)));
                Assert.True(pulse.DebugLogAllowed);
                Assert.True(pulse.TrialOfferHeard);
                Assert.Equal(ServiceNoticeKind.Trial, service[0].Kind);
                Assert.True(service[0].Trial);
                // The broadcast stays, its button to a foreign site does not.
                Assert.Equal("n_bc_1", broadcasts[0].Id);
                Assert.Null(broadcasts[0].Button);
                Assert.True(fullSet);
                Assert.True(gate.Blocked);

                Assert.StartsWith("/app/v1/heartbeat Bearer tok {\"state\":\"connected\"", bodies[0]);
                Assert.Contains("\"node\":\"de1.node.example\"", bodies[0]);
            }
        }

        [Fact]
        public void WithTelemetryOffTheBeatCarriesNoNodeOrKey()
        {
            Queue<string> replies = new Queue<string>();
            List<string> bodies = new List<string>();
            string baseUrl;
            using (HttpListener listener = Listen(replies, bodies, out baseUrl))
            {
                HeartbeatClient pulse = new HeartbeatClient(baseUrl, "t", () => new PulseSnapshot { Node = "de1.node.example", KeyFingerprint = "abc" })
                {
                    WaitWanted = () => true,
                };
                pulse.SetEnabled(false);
                pulse.Beat();
                Assert.Single(bodies);
                Assert.StartsWith("/app/v1/heartbeat?wait=", bodies[0]);
                Assert.DoesNotContain("de1.node.example", bodies[0]);
                Assert.DoesNotContain("keyFp", bodies[0]);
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
            Assert.Equal(expected, HeartbeatWaitPolicy.ShouldWait(screen, support, msSincePayment, secondsLeft, server));
        }
    }
}
