/*
 * Checks the content layer from parsing to display. ContentModel turns a JSON envelope into named
 * documents and a feed of cards. ContentStore fetches that envelope from a local ListenerServer
 * and revalidates it with the ETag the server sent. Read and hidden marks drive the unread counts,
 * and LegalForm picks between a server document and built-in text. The shared Envelope string
 * feeds three of the tests, so editing its blocks, versions or tones shifts their asserts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Sylevik.App.Content;
using Xunit;

namespace Sylevik.Tests
{
    public class ContentTests
    {
        /// <summary>
        /// The envelope has rev 41 and one document under the key tg, with five blocks; its third
        /// block is of a kind the parser does not know. The feed holds two cards, and only d:15 has
        /// the text "ver":2, which the version-bump step rewrites.
        /// </summary>
        private const string Envelope = "{\"rev\":41,\"ttlS\":21600,"
            + "\"docs\":{\"tg\":{\"id\":\"d:3\",\"ver\":1,\"kind\":\"system\",\"title\":\"Прокси для TG\",\"blocks\":["
            + "{\"id\":\"lead\",\"kind\":\"lead\",\"text\":\"Вводная\"},"
            + "{\"id\":\"steps\",\"kind\":\"steps\",\"items\":[\"Раз\",\"Два\"]},"
            + "{\"id\":\"later\",\"kind\":\"carousel\",\"text\":\"из новой версии\"},"
            + "{\"id\":\"add\",\"kind\":\"button\",\"style\":\"primary\",\"label\":\"Добавить\",\"action\":\"open_url\",\"url\":\"https://sylevik.example/tg\"},"
            + "{\"id\":\"fix\",\"kind\":\"callout\",\"tone\":\"warn\",\"text\":\"Другой прокси\"}]}},"
            + "\"feed\":[{\"id\":\"d:14\",\"ver\":1,\"title\":\"Новое\",\"tone\":\"normal\",\"createdAt\":\"2026-10-01T00:00:00Z\",\"dismissible\":true,"
            + "\"blocks\":[{\"kind\":\"text\",\"text\":\"Текст\"},{\"kind\":\"button\",\"label\":\"Тарифы\",\"style\":\"primary\",\"action\":\"open_plans\"}]},"
            + "{\"id\":\"d:15\",\"ver\":2,\"title\":\"Важно\",\"tone\":\"critical\",\"createdAt\":\"2026-10-02T00:00:00Z\",\"blocks\":[]}]}";

        [Fact]
        public void ContentBodyBecomesDocumentsWithBlocks()
        {
            ContentEnvelope envelope = ContentModel.ParseEnvelope(Envelope);
            Assert.Equal(41, envelope.Rev);
            // Doc looks documents up by their key under docs, not by their id. So tg resolves,
            // while site, which the body lacks, gives null further down.
            ContentDoc tg = envelope.Doc("tg");
            Assert.Equal("Прокси для TG", tg.Title);
            // The unknown block kind of a newer server is skipped, the rest kept in order.
            Assert.Equal(new[] { ContentBlockKind.Lead, ContentBlockKind.Steps, ContentBlockKind.Button, ContentBlockKind.Callout },
                tg.Blocks.ConvertAll(b => b.Kind).ToArray());
            Assert.Equal(new[] { "Раз", "Два" }, tg.Blocks[1].Items);
            // The indexes count after the skip. The carousel was third in the body, so the button
            // that was fourth is now Blocks[2] and the callout is Blocks[3].
            Assert.Equal("https://sylevik.example/tg", tg.Blocks[2].Url);
            Assert.Equal("warn", tg.Blocks[3].Tone);

            ContentDoc card = envelope.Feed[0];
            Assert.True(card.Dismissible);
            Assert.Equal(new DateTime(2026, 10, 1, 0, 0, 0, DateTimeKind.Utc), card.CreatedAtUtc);
            // Feed blocks carry no id, so one is built from kind and position: the first block, of
            // kind text, becomes text#0.
            Assert.Equal("text#0", card.Blocks[0].Id);
            Assert.Equal("open_plans", card.Blocks[1].Action);
            Assert.Null(envelope.Doc("site"));
            // A body whose top level is an array rather than an object is refused with
            // FormatException instead of giving an empty envelope.
            Assert.Throws<FormatException>(() => ContentModel.ParseEnvelope("[]"));
            // ClampTtl maps an unset 0 to DefaultTtlS, and it raises 5, which is below the floor,
            // to MinTtlS.
            Assert.Equal(ContentModel.DefaultTtlS, ContentModel.ClampTtl(0));
            Assert.Equal(ContentModel.MinTtlS, ContentModel.ClampTtl(5));
        }

        [Fact]
        public void StoreFetchesAndRevalidatesWithItsETag()
        {
            // The handler answers 304 with no body once the client sends back the ETag it got.
            // Otherwise it returns the full Envelope tagged v1, which lets the asserts tell a
            // revalidation from a plain fetch.
            using (ListenerServer server = new ListenerServer(req =>
            {
                if (req.Headers["If-None-Match"] == "\"v1\"") return new ListenerServer.Reply { Status = 304 };
                ListenerServer.Reply reply = ListenerServer.Json(200, Envelope);
                reply.Headers["ETag"] = "\"v1\"";
                return reply;
            }))
            {
                ContentStore store = new ContentStore(new ContentApi(server.BaseUrl, "dev-1", "legacy/1.4.132"), false);
                using (ManualResetEventSlim changed = new ManualResetEventSlim(false))
                {
                    store.Changed += (s, e) => changed.Set();
                    // A forced refresh runs in the background. Changed firing is the only sign
                    // that the first envelope has landed, so the wait is capped at ten seconds.
                    store.RefreshAsync(null, true);
                    Assert.True(changed.Wait(10000));
                }
                ContentEnvelope first = store.Envelope;
                Assert.NotNull(store.Doc("tg"));

                // A fresh envelope is not fetched again until its TTL runs out.
                store.RefreshAsync(null, false);
                // The 200 ms sleep gives a request sent in error time to reach the server before
                // the count is checked.
                Thread.Sleep(200);
                Assert.Single(server.Requests);
                // One fetch runs at a time, so the forced one is asked for until it goes out.
                for (int i = 0; i < 100 && server.Requests.Count < 2; i++)
                {
                    store.RefreshAsync(null, true);
                    Thread.Sleep(50);
                }
                Assert.Equal(2, server.Requests.Count);
                Assert.Equal("\"v1\"", server.Requests[1].Headers["If-None-Match"]);
                Thread.Sleep(200);
                // The server answered 304, so the store must keep the very same envelope instance
                // rather than a reparsed copy.
                Assert.Same(first, store.Envelope);
            }
        }

        [Fact]
        public void UnreadCountFollowsReadAndHiddenMarksAndNewVersions()
        {
            ContentStore store = new ContentStore(null, false);
            store.Apply(Envelope, null);
            // d:15 is expected first even though it follows d:14 in the body.
            Assert.Equal(new[] { "d:15", "d:14" }, store.Feed.ConvertAll(d => d.Id).ToArray());
            HashSet<string> marks = new HashSet<string>();
            // The unread count is worked out against the mark set the caller passes in, so the
            // caller owns the marks. With empty marks both cards are unread.
            Assert.Equal(2, store.UnreadCount(marks));
            Assert.True(store.HasCriticalUnread(marks));

            // Marks are keyed by MarkKey, which carries the version, as the pruned d:14#1 below
            // shows. Reading d:15, the critical card, drops the count to 1 and clears the critical
            // flag.
            marks.Add(ContentMarks.ReadKey(store.Feed[0].MarkKey));
            Assert.Equal(1, store.UnreadCount(marks));
            Assert.False(store.HasCriticalUnread(marks));
            marks.Add(ContentMarks.HiddenKey(store.Feed[1].MarkKey));
            // A hidden card also stops counting as unread. With d:15 read and d:14 hidden, the
            // count is 1 only while the local card exists.
            Assert.Single(store.VisibleFeed(marks));

            // A local card counts like a server one until it is removed.
            Assert.True(store.PutLocal(new ContentDoc { Id = "l:trial:sn_1", Ver = 1, Tone = "high", CreatedAtUtc = DateTime.UtcNow }));
            Assert.Equal(1, store.UnreadCount(marks));
            store.RemoveLocal("l:trial:sn_1");
            Assert.Equal(0, store.UnreadCount(marks));

            // A new version of a read card is unread again; marks of cards gone are pruned.
            store.Apply(Envelope.Replace("\"ver\":2", "\"ver\":3"), null);
            Assert.True(store.HasCriticalUnread(marks));
            // Prune keeps only the marks whose key is still live: the read mark for d:15#2 is
            // dropped and the hidden mark for d:14#1 survives.
            List<string> kept = ContentMarks.Prune(new List<string>(marks), store.LiveMarkKeys());
            Assert.Equal(new[] { ContentMarks.HiddenKey("d:14#1") }, kept);
        }

        // The legal pages show the server's document when the content has one, else the
        // built-in text.
        [Fact]
        public void LegalPageShowsTheServersDocumentElseTheBuiltInText()
        {
            // The body has a legal_offer document but no privacy one, so the two lookups below
            // take different paths.
            string body = "{\"rev\":7,\"ttlS\":21600,\"docs\":{\"legal_offer\":{\"id\":\"d:30\",\"ver\":2,\"kind\":\"system\","
                + "\"title\":\"Оферта 2026\",\"blocks\":[{\"kind\":\"text\",\"text\":\"Новые условия\"}]}},\"feed\":[]}";
            using (ListenerServer server = new ListenerServer(req => ListenerServer.Json(200, body)))
            using (ManualResetEventSlim changed = new ManualResetEventSlim(false))
            {
                ContentStore store = new ContentStore(new ContentApi(server.BaseUrl, "dev-1", "legacy/1.4.132"), false);
                store.Changed += (s, e) => changed.Set();
                store.RefreshAsync(null, true);
                Assert.True(changed.Wait(20000));

                bool fromServer;
                ContentDoc offer = Sylevik.App.LegalForm.DocFor(store, Sylevik.App.LegalKind.Offer, out fromServer);
                Assert.True(fromServer);
                Assert.Equal("Новые условия", offer.Blocks[0].Text);

                ContentDoc privacy = Sylevik.App.LegalForm.DocFor(store, Sylevik.App.LegalKind.Privacy, out fromServer);
                Assert.False(fromServer);
                // With no server document, the built-in privacy page comes back, and only
                // fromServer being false tells it apart.
                Assert.Equal("Политика конфиденциальности", privacy.Title);
            }
        }
    }
}
