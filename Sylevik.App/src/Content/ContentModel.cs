/*
 * Turns a JSON body into a ContentEnvelope: ParseEnvelope reads rev and ttlS, then hands each
 * entry of "docs" and "feed" to ParseDoc, which hands each entry of "blocks" to ParseBlock, which
 * asks KindOf for the block's kind. Documents without an id and blocks of an unrecognized kind
 * drop out at their own level while the rest of the body is still read. ClampTtl stands apart and
 * bounds the lifetime a revision claims.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sylevik.Core;

namespace Sylevik.App.Content
{
    // Reads the content envelope (API §4.10) into documents and blocks. Unknown block kinds and
    // documents without an id are skipped, so a newer server never breaks an older reader.
    public static class ContentModel
    {
        /// <summary>
        /// All three are seconds: six hours, five minutes and one day.
        /// </summary>
        public const int DefaultTtlS = 21600;
        public const int MinTtlS = 300;
        public const int MaxTtlS = 86400;

        // The revision's lifetime in seconds: a missing or zero TTL is the default, the rest is
        // kept between five minutes and a day.
        public static long ClampTtl(int ttlS)
        {
            // Examples: 0 or -5 gives 21600, 60 rises to 300, 200000 falls to 86400, and 3600
            // stays 3600.
            if (ttlS <= 0) return DefaultTtlS;
            return Math.Max(MinTtlS, Math.Min(MaxTtlS, ttlS));
        }

        // Throws FormatException for a body that is not an envelope.
        public static ContentEnvelope ParseEnvelope(string json)
        {
            Dictionary<string, object> root = Json.ParseObject(json);
            ContentEnvelope envelope = new ContentEnvelope
            {
                Rev = Json.GetInt(root, "rev", 0),
                TtlS = Json.GetInt(root, "ttlS", 0),
            };
            Dictionary<string, object> docs = Json.GetObject(root, "docs");
            if (docs != null)
            {
                foreach (KeyValuePair<string, object> pair in docs)
                {
                    ContentDoc doc = ParseDoc(pair.Value as Dictionary<string, object>);
                    // The slot key, not the document's id, is what ContentEnvelope.Doc looks a
                    // document up by; an empty key or an unreadable document leaves that slot
                    // absent.
                    if (doc != null && !string.IsNullOrEmpty(pair.Key)) envelope.Docs[pair.Key] = doc;
                }
            }
            object rawFeed;
            // A "feed" that is not a JSON array is treated as no feed rather than as a format
            // error.
            List<object> feed = root.TryGetValue("feed", out rawFeed) ? rawFeed as List<object> : null;
            if (feed != null)
            {
                // Only the first card with a given id is kept (ordinal comparison); doc.Id is
                // never null here because ParseDoc rejects empty ids.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (object item in feed)
                {
                    ContentDoc doc = ParseDoc(item as Dictionary<string, object>);
                    if (doc != null && seen.Add(doc.Id)) envelope.Feed.Add(doc);
                }
            }
            return envelope;
        }

        private static ContentDoc ParseDoc(Dictionary<string, object> obj)
        {
            string id = Json.GetScalarString(obj, "id");
            // The caller skips a null result, so one bad document never stops the others.
            if (string.IsNullOrEmpty(id)) return null;
            // A missing version counts as 1 and a missing tone as "normal"; an unreadable
            // createdAt becomes MinValue, which sorts the card last in the store's newest-first
            // feed, while effectiveFrom simply stays null.
            ContentDoc doc = new ContentDoc
            {
                Id = id,
                Ver = Json.GetInt(obj, "ver", 1),
                Title = Json.GetString(obj, "title"),
                Tone = Json.GetString(obj, "tone") ?? "normal",
                CreatedAtUtc = TrialApi.ParseServerDate(Json.GetString(obj, "createdAt")) ?? DateTime.MinValue,
                EffectiveFromUtc = TrialApi.ParseServerDate(Json.GetString(obj, "effectiveFrom")),
                Dismissible = Json.GetBool(obj, "dismissible", false),
            };
            object rawBlocks;
            List<object> blocks = obj.TryGetValue("blocks", out rawBlocks) ? rawBlocks as List<object> : null;
            if (blocks != null)
            {
                // The index counts only accepted blocks, so for kinds title, unknown, text the
                // generated ids are title#0 and text#1.
                int index = 0;
                foreach (object item in blocks)
                {
                    ContentBlock block = ParseBlock(item as Dictionary<string, object>, index);
                    if (block == null) continue;
                    doc.Blocks.Add(block);
                    index++;
                }
            }
            return doc;
        }

        private static ContentBlock ParseBlock(Dictionary<string, object> obj, int index)
        {
            ContentBlockKind? kind = KindOf(Json.GetString(obj, "kind"));
            if (!kind.HasValue) return null;
            // The raw word, not the enum, prefixes a generated id, so "keyfield" and "key_field"
            // blocks get different ids.
            string word = Json.GetString(obj, "kind");
            ContentBlock block = new ContentBlock
            {
                // A block without an id is named by its kind and place, like the local cards.
                Id = Json.GetString(obj, "id") ?? word + "#" + index.ToString(CultureInfo.InvariantCulture),
                Kind = kind.Value,
                Text = Json.GetString(obj, "text"),
                Level = Json.GetInt(obj, "level", 1),
                Tone = Json.GetString(obj, "tone") ?? "normal",
                Style = Json.GetString(obj, "style"),
                Label = Json.GetString(obj, "label"),
                Action = Json.GetString(obj, "action"),
                Url = Json.GetString(obj, "url"),
            };
            object rawItems;
            // Items stays null when "items" is absent but becomes an empty list when every entry
            // was a non-string or empty, so renderers may see either.
            List<object> items = obj.TryGetValue("items", out rawItems) ? rawItems as List<object> : null;
            if (items != null)
            {
                block.Items = new List<string>();
                foreach (object item in items)
                {
                    string line = item as string;
                    if (!string.IsNullOrEmpty(line)) block.Items.Add(line);
                }
            }
            return block;
        }

        private static ContentBlockKind? KindOf(string word)
        {
            // Matching is case-sensitive and a null word falls to default, so "Title" or a missing
            // kind both give null.
            switch (word)
            {
                case "title": return ContentBlockKind.Title;
                case "text": return ContentBlockKind.Text;
                case "steps": return ContentBlockKind.Steps;
                case "button": return ContentBlockKind.Button;
                case "key_field":
                case "keyfield": return ContentBlockKind.KeyField;
                case "qr": return ContentBlockKind.Qr;
                case "divider": return ContentBlockKind.Divider;
                case "callout": return ContentBlockKind.Callout;
                case "lead": return ContentBlockKind.Lead;
                case "list": return ContentBlockKind.List;
                default: return null;
            }
        }
    }
}
