/*
 * Drives TelemetryClient and BoundedTelemetryOutbox together. Events are tracked in memory, the
 * client is given a token and an owner scope, and storage is attached. The pending events are then
 * either flushed to a local listener as one newline-separated batch or persisted into the outbox
 * folder. The tests check the order these calls need, how rate limiting, the enabled switch,
 * consent and debug grants decide what stays stored, how the outbox evicts when it is full, and
 * that the owner cache answers only for its own token. Every test gets a fresh temp folder, which
 * Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class TelemetryTests : IDisposable
    {
        /// <summary>
        /// A unique folder per instance, and xUnit creates a new instance for every test, so tests
        /// never share outbox files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sylevik-tel-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Cleanup failures are swallowed, so a file that is still locked does not fail the
            // run.
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        [Fact]
        public void TrackedEventsAreStoredAndSentInOneBatch()
        {
            using (ListenerServer server = new ListenerServer(req => ListenerServer.Json(200, "{\"accepted\":2}")))
            using (TelemetryClient client = new TelemetryClient(server.BaseUrl, "dev-1", "legacy/1.4.132"))
            {
                BoundedTelemetryOutbox outbox = new BoundedTelemetryOutbox(_dir);
                // Events tracked before an anonymous token are adopted into the anonymous lane
                // only after this call; the test without it stores nothing.
                client.AllowAnonymousAdoption();
                client.Track("app_start", "info", null, new Dictionary<string, string> { { "build", "legacy" } });
                client.Track("connect_fail", "error", "proxy blocked");
                // Both events were tracked before the token and the storage existed, so they wait
                // in memory until InitializeStorageAsync attaches the outbox for the anonymous
                // scope.
                client.SetClientToken(null, "anonymous").Wait();
                client.InitializeStorageAsync(outbox, "anonymous").Wait();
                // FlushBlocking sends both events in one request, and on the accepted reply they
                // are cleared, so the outbox ends up empty.
                client.FlushBlocking(10000);

                Assert.Single(server.Requests);
                Assert.Equal("/app/v1/telemetry", server.Requests[0].PathAndQuery);
                Assert.Equal("dev-1", server.Requests[0].Headers["x-hwid"]);
                // The body holds one JSON object per line, and the type fields come back in the
                // order they were tracked.
                string[] lines = server.Requests[0].Body.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(new[] { "app_start", "connect_fail" }, lines.Select(l => Json.GetString(Json.ParseObject(l), "type")));
                Assert.Empty(outbox.Load());
            }
        }

        [Fact]
        public void RateLimitPausesAndKeepsTheEvents()
        {
            ListenerServer.Reply busy = ListenerServer.Json(429, "{\"code\":\"rate_limited\"}");
            // Retry-After is 120 seconds, and the assertion below needs the pause to end more than
            // 60 seconds from now, so the header value is what sets it.
            busy.Headers["Retry-After"] = "120";
            using (ListenerServer server = new ListenerServer(req => busy))
            using (TelemetryClient client = new TelemetryClient(server.BaseUrl, "dev-1", "legacy/1.4.132"))
            {
                BoundedTelemetryOutbox outbox = new BoundedTelemetryOutbox(_dir);
                client.SetClientToken("tok", "account:7").Wait();
                client.InitializeStorageAsync(outbox, "account:7").Wait();
                client.Track("disconnect", "info");
                client.FlushBlocking(10000);

                // The 429 keeps the event stored instead of dropping it, and BulkBacklogged
                // reports that unsent events remain.
                Assert.Single(outbox.Load());
                Assert.True(outbox.PauseUntilUtc > DateTime.UtcNow.AddSeconds(60));
                Assert.True(client.BulkBacklogged);
            }
        }

        [Fact]
        public void AnonymousLaneDoesNotAdoptEventsUnlessAllowed()
        {
            // No flush is made in these tests; only PersistPending writes events into the outbox.
            using (TelemetryClient client = new TelemetryClient("http://127.0.0.1:9", "dev-1", "t"))
            {
                BoundedTelemetryOutbox outbox = new BoundedTelemetryOutbox(_dir);
                // This event is tracked before the anonymous token and AllowAnonymousAdoption is
                // never called, so it is not adopted and nothing reaches the outbox.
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
                // A debug grant with epoch e1 lets streamed app_log lines be stored next to the
                // manual log.
                client.ApplyDebugPolicy(true, "e1").Wait();
                client.Track("app_log", "info", "streamed");
                client.TrackManualLog("asked for");
                client.PersistPending(2000);
                Assert.Equal(2, outbox.Load().Count);

                // Withdrawing the grant removes the stored streamed line at once and keeps only
                // the manual log. An app_log tracked afterwards is not stored, so the count stays
                // at one.
                client.ApplyDebugPolicy(false, "e1").Wait();
                Assert.Equal(new[] { "asked for" }, outbox.Load().Select(e => e.Message));
                client.Track("app_log", "info", "after");
                client.PersistPending(2000);
                Assert.Single(outbox.Load());
            }
        }

        [Fact]
        public void TurningReportsOffDropsTheStoredEventsAndOnStoresAgain()
        {
            using (TelemetryClient client = new TelemetryClient("http://127.0.0.1:9", "dev-1", "t"))
            {
                BoundedTelemetryOutbox outbox = new BoundedTelemetryOutbox(_dir);
                client.SetClientToken("tok", "account:1").Wait();
                client.InitializeStorageAsync(outbox, "account:1").Wait();
                client.Track("disconnect", "info");
                client.PersistPending(2000);
                Assert.Single(outbox.Load());

                // Disabling deletes the stored events and stores no new ones. Enabling again
                // stores only the events tracked after it.
                client.Enabled = false;
                client.Track("disconnect", "info");
                client.PersistPending(2000);
                Assert.Empty(outbox.Load());

                client.Enabled = true;
                client.Track("connect_attempt", "info");
                client.PersistPending(2000);
                Assert.Single(outbox.Load());
            }
        }

        [Fact]
        public void OutboxDropsOldestOrdinaryEventWhenFull()
        {
            BoundedTelemetryOutbox outbox = new BoundedTelemetryOutbox(_dir);
            // The same folder and scope are configured again in the restart check below. In the
            // next test, turning the third flag from true to false drops events that carry a
            // DebugEpoch.
            Assert.True(outbox.Configure("anonymous", true, true, false));
            DateTime now = DateTime.UtcNow;
            // One Critical event goes in first, then MaxEvents ordinary ones, one more than fits,
            // so one event has to go.
            Assert.True(outbox.Append(new TelemetryStoredEvent("core_crash", "error", null, null) { Id = "crit", TimestampUtc = now, DropClass = TelemetryDropClass.Critical }));
            for (int i = 0; i < BoundedTelemetryOutbox.MaxEvents; i++)
                outbox.Append(new TelemetryStoredEvent("ui_click", "info", null, null) { Id = "e" + i, TimestampUtc = now });

            // Eviction removes the oldest ordinary event, e0, spares the even older Critical one,
            // and counts one Capacity drop.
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

            // With the third flag off, the event that carries a DebugEpoch is dropped and the
            // ordinary one is kept.
            Assert.True(outbox.Configure("anonymous", true, false, false, "d1", "c1"));
            Assert.Equal(new[] { "start" }, outbox.Load().Select(e => e.Id));

            // A new consent epoch, c2, drops everything stored under c1, even with the flag back
            // on.
            Assert.True(outbox.Configure("anonymous", true, true, false, "d1", "c2"));
            Assert.Empty(outbox.Load());
        }

        [Fact]
        public void OwnerCacheAnswersOnlyForTheSameToken()
        {
            TelemetryOwnerCache cache = new TelemetryOwnerCache(Path.Combine(_dir, "owner.json"));
            // AccountScope builds a scope from an account id, and a blank id gives null.
            string scope = TelemetryOwnerCache.AccountScope("42");
            // Save ties the scope to this token, so Load with any other token returns null and a
            // new login never gets the previous account's scope.
            Assert.True(cache.Save("token-a", scope));
            Assert.Equal(scope, cache.Load("token-a"));
            Assert.Null(cache.Load("token-b"));
            Assert.Null(TelemetryOwnerCache.AccountScope(" "));
        }
    }
}
