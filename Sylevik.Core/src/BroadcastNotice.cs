/*
 * Turns one heartbeat broadcast element, a dictionary tree read by Json, into a notice, and back
 * again. ParseElement rejects elements without an id or a data object, or with a foreign kind. It
 * fills defaults for a missing category, tone, display and repeat, keeps only spans that have
 * text, and drops a notice with neither title nor text. ParseButton then attaches a button only
 * when its action has what it needs. ToWire writes the same shape so the notice can be parsed
 * again, and Marketing and OfferCampaignId are derived from the category and button rather than
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// One broadcast as the heartbeat delivers it (API §5.5, "broadcasts" elements): a title, text
    /// spans, a tone, how it is shown (banner or modal), how often, and an optional button.
    /// </summary>
    public sealed class BroadcastNotice
    {
        /// <summary>
        /// The only construction in this class is in ParseElement, and Spans starts as an empty
        /// list so PlainText and ToWire never meet a null list.
        /// </summary>
        private BroadcastNotice()
        {
            Spans = new List<BroadcastSpan>();
        }

        public string Id { get; private set; }
        public string Category { get; private set; }
        /// <summary>
        /// Unlike the other properties this one has a public setter, so code outside the class can
        /// change it after parsing.
        /// </summary>
        public DateTime? CreatedAtUtc { get; set; }
        public string Title { get; private set; }
        public List<BroadcastSpan> Spans { get; private set; }
        public BroadcastTone Tone { get; private set; }
        public BroadcastDisplay Display { get; private set; }
        public BroadcastRepeat Repeat { get; private set; }
        public BroadcastButton Button { get; private set; }

        /// <summary>Marketing broadcasts follow the promo notices setting; service ones always show.</summary>
        public bool Marketing
        {
            // The comparison is ordinal, so a category such as "Marketing" counts as service; a
            // missing category was already defaulted to "service" by ParseElement.
            get { return string.Equals(Category, "marketing", StringComparison.Ordinal); }
        }

        /// <summary>The campaign of an offer button; null for any other broadcast.</summary>
        public string OfferCampaignId
        {
            // Only an Offer button yields a campaign; a link or screen button that also carries a
            // campaignId gives null, so BroadcastDesk treats that notice as a plain broadcast.
            get { return Button != null && Button.Action == BroadcastAction.Offer ? Button.CampaignId : null; }
        }

        public string PlainText
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                // Bold and tone are dropped and spans are joined with no separator, so spans
                // "Hello " and "world" give "Hello world".
                foreach (BroadcastSpan span in Spans) sb.Append(span.Text);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads one element; null when it is not a usable broadcast. A button whose link the
        /// given check refuses, or that lacks what its action needs, is dropped and the notice kept.
        /// </summary>
        public static BroadcastNotice ParseElement(object element, Func<string, bool> urlAllowed)
        {
            Dictionary<string, object> obj = element as Dictionary<string, object>;
            if (obj == null) return null;
            string id = Json.GetString(obj, "id");
            string kind = Json.GetString(obj, "kind");
            Dictionary<string, object> data = Json.GetObject(obj, "data");
            // A missing kind is accepted; only a kind that is present and not "broadcast" rejects
            // the element.
            if (string.IsNullOrEmpty(id) || data == null || (kind != null && kind != "broadcast")) return null;
            BroadcastNotice n = new BroadcastNotice
            {
                Id = id,
                Category = Json.GetString(obj, "category") ?? "service",
                CreatedAtUtc = TrialApi.ParseServerDate(Json.GetString(obj, "createdAt")),
                Title = (Json.GetString(data, "title") ?? string.Empty).Trim(),
                Tone = BroadcastWire.ParseTone(Json.GetString(data, "tone")) ?? BroadcastTone.Info,
                Display = BroadcastWire.ParseDisplay(Json.GetString(data, "display")) ?? BroadcastDisplay.Banner,
                Repeat = BroadcastWire.ParseRepeat(Json.GetString(data, "repeat")) ?? BroadcastRepeat.Once,
            };
            object rawSpans;
            // A "spans" value that is not a list is treated as absent instead of rejecting the
            // notice.
            List<object> spans = data.TryGetValue("spans", out rawSpans) ? rawSpans as List<object> : null;
            if (spans != null)
            {
                foreach (object raw in spans)
                {
                    Dictionary<string, object> span = raw as Dictionary<string, object>;
                    string text = Json.GetString(span, "text");
                    // Empty spans are skipped, so a list holding only empty texts counts as no
                    // text in the check below.
                    if (string.IsNullOrEmpty(text)) continue;
                    n.Spans.Add(new BroadcastSpan(text, Json.GetBool(span, "bold", false),
                        BroadcastWire.ParseSpanTone(Json.GetString(span, "tone"))));
                }
            }
            // A broadcast with neither title nor text has nothing to show.
            if (n.Title.Length == 0 && n.Spans.Count == 0) return null;
            // The button is parsed after the emptiness check, and an unusable button comes back
            // null, so a bad button never rejects the notice itself.
            n.Button = ParseButton(Json.GetObject(data, "button"), urlAllowed);
            return n;
        }

        private static BroadcastButton ParseButton(Dictionary<string, object> obj, Func<string, bool> urlAllowed)
        {
            if (obj == null) return null;
            string label = Json.GetString(obj, "label");
            BroadcastAction? action = BroadcastWire.ParseAction(Json.GetString(obj, "action"));
            // A blank label or an unknown action drops the whole button.
            if (string.IsNullOrWhiteSpace(label) || !action.HasValue) return null;
            BroadcastButton button = new BroadcastButton
            {
                Label = label.Trim(),
                Action = action.Value,
                CampaignId = Json.GetString(obj, "campaignId"),
                Screen = BroadcastWire.ParseScreen(Json.GetString(obj, "screen")),
                Url = Json.GetString(obj, "url"),
            };
            // Each action needs its own field: OpenUrl a non-empty Url that urlAllowed accepts
            // (with no check when urlAllowed is null), Offer a CampaignId, and any other action a
            // Screen. Fields the action does not need are kept as read.
            switch (button.Action)
            {
                case BroadcastAction.OpenUrl:
                    if (string.IsNullOrEmpty(button.Url) || (urlAllowed != null && !urlAllowed(button.Url))) return null;
                    break;
                case BroadcastAction.Offer:
                    if (string.IsNullOrEmpty(button.CampaignId)) return null;
                    break;
                default:
                    if (!button.Screen.HasValue) return null;
                    break;
            }
            return button;
        }

        /// <summary>The element form again, as ParseElement reads it (stored and compared by it).</summary>
        public Dictionary<string, object> ToWire()
        {
            List<object> spans = new List<object>();
            foreach (BroadcastSpan span in Spans)
            {
                Dictionary<string, object> s = new Dictionary<string, object>(StringComparer.Ordinal) { { "text", span.Text } };
                string tone = BroadcastWire.Of(span.Tone);
                if (tone != null) s["tone"] = tone;
                // Bold is written only when true, since ParseElement reads a missing bold as
                // false.
                if (span.Bold) s["bold"] = true;
                spans.Add(s);
            }
            Dictionary<string, object> data = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "title", Title },
                { "spans", spans },
                { "tone", BroadcastWire.Of(Tone) },
                { "display", BroadcastWire.Of(Display) },
                { "repeat", BroadcastWire.Of(Repeat) },
            };
            if (Button != null)
            {
                Dictionary<string, object> b = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "label", Button.Label },
                    { "action", BroadcastWire.Of(Button.Action) },
                };
                // Null button fields are left out, so a round trip through ParseButton sees them
                // as missing again.
                if (Button.CampaignId != null) b["campaignId"] = Button.CampaignId;
                if (Button.Screen.HasValue) b["screen"] = BroadcastWire.Of(Button.Screen.Value);
                if (Button.Url != null) b["url"] = Button.Url;
                data["button"] = b;
            }
            Dictionary<string, object> wire = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "id", Id },
                { "kind", "broadcast" },
                { "category", Category },
            };
            if (CreatedAtUtc.HasValue)
                wire["createdAt"] = CreatedAtUtc.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            wire["data"] = data;
            return wire;
        }

        public override string ToString()
        {
            // This short form is what BroadcastDesk.Apply puts into BroadcastApplyResult.Current.
            return Id + " " + BroadcastWire.Of(Display) + "/" + BroadcastWire.Of(Repeat);
        }
    }
}
