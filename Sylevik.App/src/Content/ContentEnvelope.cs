using System;
using System.Collections.Generic;

namespace Sylevik.App.Content
{
    // One parsed content revision: the documents by slot and the notice feed.
    public sealed class ContentEnvelope
    {
        public ContentEnvelope()
        {
            Docs = new Dictionary<string, ContentDoc>(StringComparer.Ordinal);
            Feed = new List<ContentDoc>();
        }

        public int Rev { get; set; }
        public int TtlS { get; set; }
        public Dictionary<string, ContentDoc> Docs { get; private set; }
        public List<ContentDoc> Feed { get; private set; }

        // The document of a slot ("tg", "device2", "site", "legal_offer", ...); null when absent.
        public ContentDoc Doc(string slot)
        {
            ContentDoc doc;
            return slot != null && Docs.TryGetValue(slot, out doc) ? doc : null;
        }
    }
}
