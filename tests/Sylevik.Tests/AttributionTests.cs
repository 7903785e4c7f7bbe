/*
 * Checks install attribution: a first-open event is built from an identity and a fixed context,
 * written as wire JSON and round-tripped through its stored JSON, and the store keeps only the
 * first identity it is given. Each test creates and removes its own state, so the tests share only
 * the read-only context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class AttributionTests
    {
        /// <summary>
        /// Shared by every event built here; its four values come back in the wire JSON as
        /// app_build, arch, app_version and os_version.
        /// </summary>
        private static readonly AttributionFirstOpenContext Context =
            new AttributionFirstOpenContext("legacy", "x64", "1.4.132", "10.0.19045 x64");

        [Fact]
        public void FirstOpenEventIsBuiltFromItsContextAndReadsBack()
        {
            string eventId = AttributionFormat.NewUuidV4();
            // The id is upper-cased before it is passed in, yet the checks below expect the
            // identity to hold it in lower case, so the identity lower-cases it.
            AttributionIdentity identity = new AttributionIdentity(AttributionFormat.NewUuidV4().ToUpperInvariant(), "tok-1");
            AttributionFirstOpenEvent ev = new AttributionFirstOpenEvent(eventId,
                new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), identity, Context);

            Dictionary<string, object> wire = Json.ParseObject(ev.ToWireJson());
            Assert.Equal("first_open", Json.GetString(wire, "event_name"));
            // A UTC midnight time is written with milliseconds and a Z suffix.
            Assert.Equal("2026-01-01T00:00:00.000Z", Json.GetString(wire, "occurred_at_client"));
            Assert.Equal(identity.InstallId, Json.GetString(wire, "install_id"));
            Assert.Equal(identity.InstallId.ToLowerInvariant(), identity.InstallId);
            Assert.Equal("legacy", Json.GetString(wire, "app_build"));
            Assert.Equal("x64", Json.GetString(wire, "arch"));
            Assert.Equal("1.4.132", Json.GetString(wire, "app_version"));
            Assert.Equal("10.0.19045 x64", Json.GetString(wire, "os_version"));
            Assert.Equal("tok-1", Json.GetString(wire, "install_token"));

            // The stored form must carry every wire field, because the event read back has to
            // produce the identical wire string.
            AttributionFirstOpenEvent back = AttributionFirstOpenEvent.FromJson(Json.ParseObject(ev.ToStoredJson()));
            Assert.Equal(ev.ToWireJson(), back.ToWireJson());
        }

        [Fact]
        public void IdentityIsStoredOnceAndBadIdsAreRefused()
        {
            // A fresh temp directory, so the store starts with no identity on disk.
            string root = Path.Combine(Path.GetTempPath(), "sylevik-attr-" + Guid.NewGuid().ToString("N"));
            try
            {
                AttributionStore store = new AttributionStore(root);
                AttributionIdentity first = store.WriteIdentityIfAbsent(new AttributionIdentity(AttributionFormat.NewUuidV4(), null));
                // This write is ignored: the identity already stored comes back, with its null
                // token rather than "ad".
                AttributionIdentity second = store.WriteIdentityIfAbsent(new AttributionIdentity(AttributionFormat.NewUuidV4(), "ad"));
                Assert.Equal(first.InstallId, second.InstallId);
                Assert.Null(second.InstallToken);
            }
            finally
            {
                try { Directory.Delete(root, true); } catch (Exception) { }
            }
            // The constructor checks the id's format and refuses this one with a FormatException.
            Assert.Throws<FormatException>(() => new AttributionIdentity("11111111-1111-1111-1111-111111111111", null));
            // Day keys need a zero-padded month and day.
            Assert.False(AttributionFormat.IsDayKey("2026-1-01"));
            Assert.True(AttributionFormat.IsDayKey("2026-01-01"));
        }
    }
}
