/*
 * Exercises the server-location features: parsing a catalog body into LocationsCatalog, the header
 * value sent for a choice, ping rounds and the pinger that fills them, and fallback and session
 * rules when a location fails or disappears. It also covers the refetch schedule, report timing
 * and muting, request form validation, and choosing a tile in the modal dialog. The Forms
 * collection keeps these tests from running in parallel with the others in that collection, which
 * matters for the dialog test.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Sylevik.App;
using Sylevik.App.Ui;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    [Collection(FormsCollection.Name)]
    public class LocationTests
    {
        /// <summary>
        /// Covers both name shapes (a name object with ru, and a flat nameRu), an upper-case host
        /// with a trailing dot, a port-0 node, a down location, an auto entry and an entry with no
        /// code. Only the first three entries survive parsing.
        /// </summary>
        private const string CatalogBody =
            "{\"locations\":[" +
            "{\"code\":\"DE\",\"name\":{\"ru\":\"Германия\"},\"city\":{\"ru\":\"Франкфурт\"},\"status\":\"ok\",\"load\":\"low\"," +
            "\"nodes\":[{\"host\":\"N1.Nodes.Example.\",\"port\":2053},{\"host\":\"n4.nodes.example\",\"port\":0}]}," +
            "{\"code\":\"kz\",\"nameRu\":\"Казахстан\",\"status\":\"busy\",\"load\":\"high\",\"nodes\":[{\"host\":\"pr1.nodes.example\",\"port\":443}]}," +
            "{\"code\":\"us\",\"name\":{\"ru\":\"США\"},\"status\":\"down\"}," +
            "{\"code\":\"auto\",\"name\":{\"ru\":\"Авто\"}}," +
            "{\"name\":{\"ru\":\"Без кода\"}}" +
            "],\"request\":{\"enabled\":true}}";

        [Fact]
        public void CatalogBodyIsParsedIntoLocations()
        {
            LocationsCatalog catalog = ServerLocations.ParseCatalog(CatalogBody);

            // Codes are lower-cased (DE becomes de) and their order is kept. The auto entry and
            // the codeless one are left out.
            Assert.Equal(new[] { "de", "kz", "us" }, catalog.Locations.ConvertAll(l => l.Code));
            Assert.True(catalog.RequestEnabled);
            // ByCode matches regardless of case, so "De" finds de.
            ServerLocation de = catalog.ByCode("De");
            Assert.Equal("Германия", de.NameRu);
            Assert.Equal("Франкфурт", de.CityRu);
            Assert.Equal(LocationLoad.Low, de.Load);
            // The node on port 0 can't be dialled and is dropped; the host is normalised.
            Assert.Single(de.Nodes);
            Assert.Equal("n1.nodes.example", de.Nodes[0].Host);
            Assert.Equal("Казахстан", catalog.ByCode("kz").NameRu);
            Assert.Equal(LocationStatus.Busy, catalog.ByCode("kz").Status);
            // A down status makes a location not selectable, though it stays in the list.
            Assert.False(catalog.ByCode("us").Selectable);
            Assert.True(catalog.HasNodes);
            // Host lookup ignores the trailing dot and so matches the normalised node host.
            Assert.Equal("de", catalog.CountryOfHost("n1.nodes.example."));
            Assert.Null(catalog.ByCode("auto"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not json")]
        [InlineData("{\"countries\":[]}")]
        public void UnusableCatalogBodyGivesNull(string body)
        {
            Assert.Null(ServerLocations.ParseCatalog(body));
        }

        [Fact]
        public void AutoAndUnreadableCodesGoOnTheWireAsAuto()
        {
            // Anything that is not a clean code becomes auto: null, auto in any case, or text
            // containing a space. A valid code is trimmed and lower-cased.
            Assert.Equal("auto", ServerLocations.HeaderValue(null));
            Assert.Equal("auto", ServerLocations.HeaderValue("AUTO"));
            Assert.Equal("auto", ServerLocations.HeaderValue("d e"));
            Assert.Equal("nl", ServerLocations.HeaderValue(" NL "));
        }

        [Fact]
        public void PingRoundRanksLocationsByTheirFastestNode()
        {
            // Worked numbers: de's nodes answer in 90 and 40 ms, so de scores 40, and nl scores
            // 45. kz only timed out, so it has no score and is unreachable.
            var round = new PingRound(DateTime.UtcNow, false, new List<CountryPing>
            {
                new CountryPing("de", new List<NodePing> { new NodePing("a", 90), new NodePing("b", 40) }),
                new CountryPing("nl", new List<NodePing> { new NodePing("c", 45) }),
                new CountryPing("kz", new List<NodePing> { new NodePing("d", null, PingError.Timeout) }),
            });

            Assert.Equal(40, round.MsOf("de"));
            Assert.Null(round.MsOf("kz"));
            Assert.True(round.Countries[2].Unreachable);
            // FastestOf picks the lowest score among the listed codes and skips unscored ones. It
            // gives null when none of them has a score.
            Assert.Equal("de", round.FastestOf(new List<string> { "nl", "de", "kz" }));
            Assert.Equal("nl", round.FastestOf(new List<string> { "nl", "kz" }));
            Assert.Null(round.FastestOf(new List<string> { "kz" }));
            // The wire string keeps round order and writes the error name for an unscored
            // location. ReportCount is 4 because it counts nodes, not countries.
            Assert.Equal("de=40 nl=45 kz=timeout", round.Wire);
            Assert.Equal(4, round.ReportCount);
        }

        [Fact]
        public void PingerTimesNodesAndTheRoundRanksThem()
        {
            var catalog = ServerLocations.ParseCatalog(
                "{\"locations\":[" +
                "{\"code\":\"de\",\"status\":\"ok\",\"nodes\":[{\"host\":\"de1\",\"port\":443},{\"host\":\"de2\",\"port\":443}]}," +
                "{\"code\":\"nl\",\"status\":\"ok\",\"nodes\":[{\"host\":\"nl1\",\"port\":443}]}," +
                "{\"code\":\"kz\",\"status\":\"ok\",\"nodes\":[{\"host\":\"kz1\",\"port\":443}]}," +
                "{\"code\":\"us\",\"status\":\"down\",\"nodes\":[{\"host\":\"us1\",\"port\":443}]}]}");
            // Timings are keyed by resolved address: de's two nodes take 70 and 35 ms and nl1
            // takes 50. kz1 resolves to an address with no entry, so the connect delegate throws
            // connection refused.
            var times = new Dictionary<string, int> { { "10.0.0.1", 70 }, { "10.0.0.2", 35 }, { "10.0.0.3", 50 } };
            var hosts = new Dictionary<string, string> { { "de1", "10.0.0.1" }, { "de2", "10.0.0.2" }, { "nl1", "10.0.0.3" }, { "kz1", "10.0.0.4" } };
            var timed = new List<string>();
            // The three delegates stand in for connecting, resolving a host and listing source
            // addresses. With no source addresses, all four timings take the direct path, as
            // PathWire shows.
            var pinger = new LocationPinger(
                (target, port, source, timeoutMs) =>
                {
                    lock (timed) timed.Add(target.ToString());
                    int ms;
                    if (times.TryGetValue(target.ToString(), out ms)) return ms;
                    throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.ConnectionRefused);
                },
                host => System.Net.IPAddress.Parse(hosts[host]),
                () => new List<System.Net.IPAddress>());

            // Countries follow catalog order, so index 2 is kz.
            PingRound round = pinger.Measure(catalog.Locations, false, DateTime.UtcNow, null);

            Assert.Equal(35, round.MsOf("de"));
            Assert.Equal("de", round.FastestOf(new List<string> { "de", "nl", "kz" }));
            Assert.Equal(PingError.Refused, round.Countries[2].Nodes[0].Error);
            // The down location is not selectable and is never timed.
            Assert.DoesNotContain(round.Countries, c => c.Code == "us");
            Assert.Equal("path=card:0,direct:4", round.PathWire);
        }

        [Fact]
        public void PingReportCarriesEveryNodeWithItsError()
        {
            // A fixed UTC time checks that measuredAt is written in ISO 8601 form with a Z suffix.
            var round = new PingRound(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), true, new List<CountryPing>
            {
                new CountryPing("de", new List<NodePing> { new NodePing("a", 38), new NodePing("b", null, PingError.Refused) }),
            });

            var body = Json.ParseObject(round.ToReportJson());
            Assert.Equal("2026-01-02T03:04:05Z", Json.GetString(body, "measuredAt"));
            var pings = (List<object>)body["pings"];
            // Both nodes are reported, including the failed one, whose ms is absent and whose
            // error is named.
            Assert.Equal(2, pings.Count);
            var failed = (Dictionary<string, object>)pings[1];
            Assert.Equal("refused", Json.GetString(failed, "error"));
            Assert.Null(Json.GetNullableInt(failed, "ms"));
            Assert.Null(round.PathWire);
        }

        [Fact]
        public void FallbackPicksAnotherLocationWhenTheChosenOneFailed()
        {
            // Choice and attempt are compared regardless of case, so FI counts as an attempt for
            // fi.
            var input = new LocationFallbackInput { ChoiceWire = "fi", AttemptWire = "FI" };
            string skip;

            // With no stop reason, the fallback reason is that all nodes failed, and nothing is
            // skipped.
            Assert.Equal(LocationFallbackPolicy.ReasonAllNodesFailed, LocationFallbackPolicy.Decide(input, out skip));
            Assert.Null(skip);

            input.StopReason = "budget";
            Assert.Equal(LocationFallbackPolicy.ReasonBudget, LocationFallbackPolicy.Decide(input, out skip));

            // A cached result overrides the budget reason: there is no fallback, and the skip
            // reason says why.
            input.FromCache = true;
            Assert.Null(LocationFallbackPolicy.Decide(input, out skip));
            Assert.Equal(LocationFallbackPolicy.SkipFromCache, skip);

            // Auto has nothing to fall back from, and an attempt made for a different list than
            // the choice is skipped as well.
            Assert.Null(LocationFallbackPolicy.Decide(new LocationFallbackInput { ChoiceWire = "auto", AttemptWire = "auto" }, out skip));
            Assert.Equal(LocationFallbackPolicy.SkipAuto, skip);
            Assert.Null(LocationFallbackPolicy.Decide(new LocationFallbackInput { ChoiceWire = "fi", AttemptWire = "auto" }, out skip));
            Assert.Equal(LocationFallbackPolicy.SkipOtherList, skip);
        }

        [Fact]
        public void SessionFallsBackToAutoWhenTheChosenLocationIsGone()
        {
            var session = new LocationSession();
            // fi has no nodes, while de has one node.
            session.Restore("fi", ServerLocations.ParseCatalog(
                "{\"locations\":[{\"code\":\"fi\",\"nameRu\":\"Финляндия\"},{\"code\":\"de\",\"nameRu\":\"Германия\",\"nodes\":[{\"host\":\"de1\",\"port\":443}]}]}"));
            Assert.Equal("fi", session.RequestWire);

            // The server served another country: the choice stays, a retry is scheduled and the
            // button names the country actually served.
            LocationServedResult served = session.NoteServed(new ServedLocation("de", "down"), "fi");
            // The first retry uses FallbackRetryDelay with zero earlier attempts.
            Assert.Equal(LocationPolicy.FallbackRetryDelay(0), served.RetryIn);
            // The label pairs the Auto prefix with the name of the country that actually served,
            // while the choice itself stays fi.
            Assert.Equal("Авто · Германия", session.Button(true, false, "de1", null).Label);

            bool cameBack;
            // The new catalog lacks fi, so ApplyCatalog returns the dropped code and clears the
            // choice, and requests fall back to auto.
            string dropped = session.ApplyCatalog(ServerLocations.ParseCatalog(
                "{\"locations\":[{\"code\":\"de\",\"nameRu\":\"Германия\"}]}"), out cameBack);

            Assert.Equal("fi", dropped);
            Assert.Null(session.Choice);
            Assert.Equal("auto", session.RequestWire);
        }

        [Fact]
        public void CatalogScheduleThrottlesRefetchesAndBacksOffAfterFailures()
        {
            var schedule = new LocationCatalogSchedule();
            // Worked schedule: a fetch is due at first, and five minutes later it is not due for
            // the background path but is due for an open picker.
            var t0 = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

            Assert.True(schedule.Due("tok", t0, false));
            Assert.False(schedule.Due("tok", t0.AddMinutes(5), false));
            // The open picker asks sooner than the background refresh.
            Assert.True(schedule.Due("tok", t0.AddMinutes(5), true));
            // A new session is due at once, and an answer for the old one is refused.
            Assert.True(schedule.SessionChanged("other"));
            // Accept compares the token the fetch used with the current one, and a mismatch
            // discards the answer.
            Assert.False(schedule.Accept("tok", "other", t0));
            Assert.True(schedule.Due("other", t0.AddMinutes(6), false));

            // After a failure even the picker waits: ten seconds later a fetch is not due, but a
            // minute later it is.
            schedule.NoteFailure("other", t0.AddMinutes(6));
            Assert.False(schedule.Due("other", t0.AddMinutes(6).AddSeconds(10), true));
            Assert.True(schedule.Due("other", t0.AddMinutes(7), true));
        }

        [Fact]
        public void ReportsWaitForResultsAndRespectTheMute()
        {
            var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

            // Zero results are never reported. Three results are reported unless a report went out
            // ten minutes ago or a mute still runs for another minute.
            Assert.False(LocationPolicy.ReportDue(now, null, null, true, 0));
            Assert.True(LocationPolicy.ReportDue(now, null, null, false, 3));
            Assert.False(LocationPolicy.ReportDue(now, now.AddMinutes(-10), null, false, 3));
            Assert.False(LocationPolicy.ReportDue(now, null, now.AddMinutes(1), true, 3));

            // ReportMute uses the server's retry seconds when they are given and a default when a
            // 429 gives none. A network error brings no mute.
            Assert.Equal(TimeSpan.FromSeconds(120), LocationPolicy.ReportMute(new LocationPingReportResult(false, 429, "rate_limited", 120)));
            Assert.Equal(LocationPolicy.DefaultReportMute, LocationPolicy.ReportMute(new LocationPingReportResult(false, 429, "rate_limited", null)));
            Assert.Null(LocationPolicy.ReportMute(new LocationPingReportResult(false, 0, "network_error", null)));
        }

        [Fact]
        public void RequestProblemsComeInTheFormsOrder()
        {
            // Problems are checked in form order: country first, then reason kind, then the free
            // text that only Other requires.
            Assert.Equal(LocationRequestProblem.NoCountry, new LocationRequest { Country = "  " }.Problem);
            Assert.Equal(LocationRequestProblem.NoReason, new LocationRequest { Country = "Чили" }.Problem);
            Assert.Equal(LocationRequestProblem.NoReasonText,
                new LocationRequest { Country = "Чили", Kind = LocationReasonKind.Other, Reason = " " }.Problem);
            Assert.Equal(LocationRequestProblem.None,
                new LocationRequest { Country = "Чили", Kind = LocationReasonKind.Games }.Problem);
            // CodeOf trims the name and ignores case when mapping a Russian country name to its
            // code.
            Assert.Equal("cl", LocationCountryNames.CodeOf(" чили "));
        }

        [Fact]
        public void CountryIsChosenInTheModalLocationDialog()
        {
            var model = new LocationPickerModel
            {
                Catalog = ServerLocations.ParseCatalog(
                    "{\"locations\":[{\"code\":\"de\",\"nameRu\":\"Германия\"},{\"code\":\"nl\",\"nameRu\":\"Нидерланды\"}]}")
            };
            // ShowDialog blocks, so the check runs from Shown through BeginInvoke, which posts it
            // to the dialog's message loop. Closing the dialog then returns control here.
            using (var dialog = new LocationDialog(model))
            {
                string chosen = null;
                bool usable = false;
                dialog.Picker.LocationChosen += (s, e) => chosen = e.Code;
                dialog.Shown += delegate
                {
                    dialog.BeginInvoke((MethodInvoker)delegate
                    {
                        LocationTile tile = FindTile(dialog.Picker, "nl");
                        usable = tile != null && tile.Enabled;
                        // Only an enabled tile is clicked, so a disabled tile fails the test on
                        // usable rather than on a missing event.
                        if (usable) tile.PerformClickForTest();
                        dialog.Close();
                    });
                };
                dialog.ShowDialog();

                Assert.True(usable);
                Assert.Equal("nl", chosen);
            }
        }

        /// <summary>
        /// Depth-first search through nested controls for the tile whose Tag equals the code,
        /// giving null if there is none.
        /// </summary>
        private static LocationTile FindTile(Control parent, string code)
        {
            foreach (Control child in parent.Controls)
            {
                var tile = child as LocationTile;
                if (tile != null && (tile.Tag as string) == code) return tile;
                tile = FindTile(child, code);
                if (tile != null) return tile;
            }
            return null;
        }
    }
}
