using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class TelemetryTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sylevik-tel-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        private sealed class Received
        {
            public string Path;
            public string Hwid;
            public string Body;
        }

        // Answers every request with the given status and records what came in.
        private static HttpListener Listen(int status, List<Received> seen, out string baseUrl)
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
                    {
                        lock (seen) seen.Add(new Received { Path = ctx.Request.Url.AbsolutePath, Hwid = ctx.Request.Headers["x-hwid"], Body = reader.ReadToEnd() });
                    }
                    ctx.Response.StatusCode = status;
                    if (status == 429) ctx.Response.AddHeader("Retry-After", "120");
                    ctx.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void TrackedEventsAreStoredAndSentInOneBatch()
        {
            List<Received> seen = new List<Received>();
            string baseUrl;
            using (HttpListener listener = Listen(200, seen, out baseUrl))
            using (TelemetryClient client = new TelemetryClient(baseUrl, "dev-1", "legacy/1.4.132"))
            {
                BoundedTelemetryOutbox outbox = new BoundedTelemetryOutbox(_dir);
                client.AllowAnonymousAdoption();
                client.Track("app_start", "info", null, new Dictionary<string, string> { { "build", "legacy" } });
                client.Track("connect_fail", "error", "proxy blocked");
                client.SetClientToken(null, "anonymous").Wait();
                client.InitializeStorageAsync(outbox, "anonymous").Wait();
                client.FlushBlocking(10000);

                Assert.Single(seen);
                Assert.Equal("/app/v1/telemetry", seen[0].Path);
                Assert.Equal("dev-1", seen[0].Hwid);
                string[] lines = seen[0].Body.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(new[] { "app_start", "connect_fail" }, lines.Select(l => Json.GetString(Json.ParseObject(l), "type")));
                Assert.Empty(outbox.Load());
            }
        }

        [Fact]
        public void RateLimitPausesAndKeepsTheEvents()
        {
            List<Received> seen = new List<Received>();
            string baseUrl;
            using (HttpListener listener = Listen(429, seen, out baseUrl))
            using (TelemetryClient client = new TelemetryClient(baseUrl, "dev-1", "legacy/1.4.132"))
            {
                BoundedTelemetryOutbox outbox = new BoundedTelemetryOutbox(_dir);
                client.SetClientToken("tok", "account:7").Wait();
                client.InitializeStorageAsync(outbox, "account:7").Wait();
                client.Track("disconnect", "info");
                client.FlushBlocking(10000);

                Assert.Single(outbox.Load());
                Assert.True(outbox.PauseUntilUtc > DateTime.UtcNow.AddSeconds(60));
                Assert.True(client.BulkBacklogged);
            }
        }

        [Fact]
        public void AnonymousLaneDoesNotAdoptEventsUnlessAllowed()
        {
            using (TelemetryClient client = new TelemetryClient("http://127.0.0.1:9", "dev-1", "t"))
            {
                BoundedTelemetryOutbox outbox = new BoundedTelemetryOutbox(_dir);
                client.Track("auth_fail", "warning", "from the signed-out account");
                client.SetClientToken(null, "anonymous").Wait();
                client.InitializeStorageAsync(outbox, "anonymous").Wait();
                client.PersistPending(2000);
                Assert.Empty(outbox.Load());
            }
        }

        [Fact]
        public void WithdrawnDebugGrantDropsStreamedLinesButKeepsTheUsersOwnLog()
        {
            using (TelemetryClient client = new TelemetryClient("http://127.0.0.1:9", "dev-1", "t"))
            {
                BoundedTelemetryOutbox outbox = new BoundedTelemetryOutbox(_dir);
                client.SetClientToken("tok", "account:1").Wait();
                client.InitializeStorageAsync(outbox, "account:1").Wait();
                client.ApplyDebugPolicy(true, "e1").Wait();
                client.Track("app_log", "info", "streamed");
                client.TrackManualLog("asked for");
                client.PersistPending(2000);
                Assert.Equal(2, outbox.Load().Count);

                client.ApplyDebugPolicy(false, "e1").Wait();
                Assert.Equal(new[] { "asked for" }, outbox.Load().Select(e => e.Message));
                client.Track("app_log", "info", "after");
                client.PersistPending(2000);
                Assert.Single(outbox.Load());
            }
        }

        [Fact]
        public void OutboxDropsOldestOrdinaryEventWhenFull()
        {
            BoundedTelemetryOutbox outbox = new BoundedTelemetryOutbox(_dir);
            Assert.True(outbox.Configure("anonymous", true, true, false));
            DateTime now = DateTime.UtcNow;
            Assert.True(outbox.Append(new TelemetryStoredEvent("core_crash", "error", null, null) { Id = "crit", TimestampUtc = now, DropClass = TelemetryDropClass.Critical }));
            for (int i = 0; i < BoundedTelemetryOutbox.MaxEvents; i++)
                outbox.Append(new TelemetryStoredEvent("ui_click", "info", null, null) { Id = "e" + i, TimestampUtc = now });

            IList<TelemetryStoredEvent> kept = outbox.Load();
            Assert.Equal(BoundedTelemetryOutbox.MaxEvents, kept.Count);
            Assert.Equal("crit", kept[0].Id);
            Assert.DoesNotContain(kept, e => e.Id == "e0");
            Assert.Equal(1, outbox.DropCounts[TelemetryDropReason.Capacity]);

            // The folder is read back the same after a restart.
            BoundedTelemetryOutbox reopened = new BoundedTelemetryOutbox(_dir);
            Assert.True(reopened.Configure("anonymous", true, true, false));
            Assert.Equal(BoundedTelemetryOutbox.MaxEvents, reopened.Load().Count);
        }

        [Fact]
        public void NewConsentEpochAndWithdrawnDebugGrantDropStoredEvents()
        {
            BoundedTelemetryOutbox outbox = new BoundedTelemetryOutbox(_dir);
            Assert.True(outbox.Configure("anonymous", true, true, false, "d1", "c1"));
            DateTime now = DateTime.UtcNow;
            outbox.Append(new TelemetryStoredEvent("app_log", "info", "line", null) { Id = "log", TimestampUtc = now, DebugEpoch = "d1" });
            outbox.Append(new TelemetryStoredEvent("app_start", "info", null, null) { Id = "start", TimestampUtc = now });

            Assert.True(outbox.Configure("anonymous", true, false, false, "d1", "c1"));
            Assert.Equal(new[] { "start" }, outbox.Load().Select(e => e.Id));

            Assert.True(outbox.Configure("anonymous", true, true, false, "d1", "c2"));
            Assert.Empty(outbox.Load());
        }

        [Fact]
        public void OwnerCacheAnswersOnlyForTheSameToken()
        {
            TelemetryOwnerCache cache = new TelemetryOwnerCache(Path.Combine(_dir, "owner.json"));
            string scope = TelemetryOwnerCache.AccountScope("42");
            Assert.True(cache.Save("token-a", scope));
            Assert.Equal(scope, cache.Load("token-a"));
            Assert.Null(cache.Load("token-b"));
            Assert.Null(TelemetryOwnerCache.AccountScope(" "));
        }
    }
}
