/*
 * Feeds a fixed promo feed body through PromoApi.Parse and checks the tiles, the modal with its
 * text spans, list and buttons, and the skipping of invalid slides. It then serialises a
 * PromoEvent through ToWire and Json to check the field names and that unset fields are left out.
 */
using System;
using System.Collections.Generic;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class PromoTests
    {
        /// <summary>
        /// Four slides: two valid, one whose id contains a space and one whose URL action uses ftp;
        /// the parser is expected to skip and count the last two.
        /// </summary>
        private const string Feed =
            "{\"rev\":3,\"ttlS\":60,\"autoplayS\":5,\"slides\":["
            + "{\"id\":\"family\",\"ver\":2,\"kind\":\"card\",\"style\":\"gift\",\"icon\":\"devices\",\"title\":\"Семейная\","
            + "\"action\":{\"type\":\"screen\",\"screen\":\"plans\"}},"
            + "{\"id\":\"story\",\"kind\":\"card\",\"title\":\"Подробнее\",\"action\":{\"type\":\"modal\",\"modal\":{\"title\":\"Как это работает\","
            + "\"blocks\":[{\"kind\":\"text\",\"text\":\"Условия на сайте.\",\"spans\":[{\"text\":\"Условия на \"},"
            + "{\"text\":\"сайте\",\"link\":{\"type\":\"url\",\"url\":\"https://sylevik.example/terms\"},\"n\":1},{\"text\":\".\"}]},"
            + "{\"kind\":\"list\",\"items\":[\"один\",\"два\"]}],"
            + "\"buttons\":[{\"label\":\"Тарифы\",\"primary\":true,\"action\":{\"type\":\"screen\",\"screen\":\"plans\"}},"
            + "{\"label\":\"Закрыть\",\"action\":{\"type\":\"close\"}}]}}},"
            + "{\"id\":\"Bad Id\",\"title\":\"x\",\"action\":{\"type\":\"screen\",\"screen\":\"plans\"}},"
            + "{\"id\":\"ftp\",\"title\":\"x\",\"action\":{\"type\":\"url\",\"url\":\"ftp://x.example/\"}}]}";

        [Fact]
        public void FeedBodyGivesTheTilesAndTheModal()
        {
            PromoFeed feed = PromoApi.Parse(Feed);
            Assert.Equal(3, feed.Rev);
            Assert.Equal(2, feed.Slides.Count);
            Assert.Equal(2, feed.Skipped);
            // The parsed TTL is expected to be 300 even though the body gives 60.
            Assert.Equal(300, feed.TtlS);

            PromoSlide tile = feed.Slides[0];
            Assert.Equal(PromoTileStyle.Gift, tile.Style);
            // A screen action is internal, while a span link to an https URL is external and
            // exposes its host.
            Assert.Equal(PromoScreen.Plans, tile.Action.Go.Screen);
            Assert.False(tile.Action.Go.External);

            // The modal's first block splits its text into three spans; the middle one carries the
            // link and its number n.
            PromoModal modal = feed.Slides[1].Action.Modal;
            Assert.Equal("Как это работает", modal.Title);
            PromoSpan link = modal.Blocks[0].Spans[1];
            Assert.Equal(1, link.N);
            Assert.True(link.Link.External);
            Assert.Equal("sylevik.example", link.Link.Host);
            Assert.Equal(PromoBlockKind.List, modal.Blocks[1].Kind);
            // The close button is not an action button; the tariff button is.
            Assert.Single(modal.ActionButtons);
            // The close button carries a Close action rather than a screen.
            Assert.True(modal.Buttons[1].Action.Close);
        }

        [Fact]
        public void EventsGoOnTheWireWithoutEmptyFields()
        {
            var e = new PromoEvent
            {
                Id = "e1", SlideId = "family", Type = "click", Ver = 2, Rev = 3, Pos = 0,
                AtUtc = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc)
            };
            // The event is put on the wire and parsed back. Numbers come back as double, hence 0.0
            // for pos, and the time is written in UTC with milliseconds.
            var wire = Json.ParseObject(Json.Serialize(new Dictionary<string, object> { { "events", new List<object> { e.ToWire() } } }));
            var sent = (Dictionary<string, object>)((List<object>)wire["events"])[0];
            Assert.Equal("family", sent["slide"]);
            Assert.Equal("2026-12-01T10:00:00.000Z", sent["at"]);
            Assert.Equal(0.0, sent["pos"]);
            // Fields left unset on the event, such as the button and the campaign, must not appear
            // at all.
            Assert.False(sent.ContainsKey("button"));
            Assert.False(sent.ContainsKey("campaign"));
        }
    }
}
