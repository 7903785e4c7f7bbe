/*
 * Holds one quest, built by From from the parsed "quest" object. From reads scalars, clamps
 * numbers, and trims texts, turning blank ones into null. It keeps only usable list entries: links
 * with a label and an http or https URL with a dotted host, and form fields with a key. The
 * derived properties are worked out on every read, so EndedByClock and AcceptsNow follow the
 * current clock. Id, ReviewNote and Style have public setters, and every other value comes only
 * from From.
 */
using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// The running quest as the <c>quest</c> object of <c>GET /app/v1/quest</c> describes it: what to
    /// do, the reward, the deadline and places left, the report form, links, look and texts.
    /// </summary>
    public sealed class QuestCampaign
    {
        /// <summary>The quest's two action buttons: start and submit.</summary>
        public sealed class CtaPair
        {
            /// <summary>
            /// The Cta property stays null when the service sends no "cta" object.
            /// </summary>
            public QuestCtaStyle Start { get; internal set; }
            public QuestCtaStyle Submit { get; internal set; }
        }

        /// <summary>
        /// Filled from the "texts" object with ordinal keys. Only non-blank string values are kept,
        /// already trimmed.
        /// </summary>
        private readonly Dictionary<string, string> _texts = new Dictionary<string, string>(StringComparer.Ordinal);

        public QuestCampaign()
        {
            // -1 means no count. This matches the default From uses when "slotsLeft" is missing.
            SlotsLeft = -1;
            Fields = new List<QuestField>();
            Links = new List<QuestLink>();
        }

        public string Id { get; set; }
        public int Rev { get; private set; }
        public QuestStatus Status { get; private set; }

        /// <summary>The service wants the quest tab in the side menu.</summary>
        internal bool Tab { get; private set; }
        public string TabTitle { get; private set; }
        /// <summary>
        /// Stays at its default unless "tabBadge" is exactly "new" or "dot".
        /// </summary>
        public QuestBadgeKind Badge { get; private set; }

        /// <summary>
        /// Null means no deadline, and EndedByClock is then false.
        /// </summary>
        public DateTime? EndsAtUtc { get; private set; }

        /// <summary>Places left; -1 when the quest counts none.</summary>
        public int SlotsLeft { get; private set; }

        public string Title { get; private set; }
        public string Reward { get; private set; }
        public string Intro { get; private set; }
        public string Task { get; private set; }

        /// <summary>The intro with markup (<see cref="QuestRich"/>); null when the service sent only plain text.</summary>
        public string IntroRich { get; private set; }
        /// <summary>
        /// Same rule as IntroRich: null when the service sent only plain text.
        /// </summary>
        public string TaskRich { get; private set; }
        public string ReviewNote { get; set; }

        public QuestStyle Style { get; set; }
        public CtaPair Cta { get; private set; }
        public List<QuestLink> Links { get; private set; }
        public List<QuestField> Fields { get; private set; }

        /// <summary>The intro to show: the marked-up one when given, else the plain one.</summary>
        public string IntroForDisplay { get { return IntroRich ?? Intro; } }
        public string TaskForDisplay { get { return TaskRich ?? Task; } }

        /// <summary>
        /// Compared with the clock on each read, and the exact deadline instant already counts as
        /// ended.
        /// </summary>
        public bool EndedByClock { get { return EndsAtUtc.HasValue && DateTime.UtcNow >= EndsAtUtc.Value; } }
        /// <summary>
        /// Only exactly 0 counts as gone. -1 (no count) never does.
        /// </summary>
        public bool SlotsGone { get { return SlotsLeft == 0; } }
        public bool FormIsEmpty { get { return Fields.Count == 0; } }

        /// <summary>New participants and reports are taken now.</summary>
        public bool AcceptsNow { get { return Status == QuestStatus.Active && !EndedByClock && !SlotsGone; } }

        /// <summary>The service's own wording for a state (queued, approved, rejected, paused, formEmpty); null when none.</summary>
        public string TextFor(string key)
        {
            string text;
            // A null key or an unknown key returns null rather than throwing.
            return key != null && _texts.TryGetValue(key, out text) ? text : null;
        }

        internal static QuestCampaign From(Dictionary<string, object> obj)
        {
            // A missing object gives no campaign, which QuestApi.LogLine reports as "none".
            if (obj == null) return null;
            // slotsLeft is clamped to at least -1, so -5 and a missing value both become -1. Blank
            // texts become null through Text.
            QuestCampaign c = new QuestCampaign
            {
                Id = Json.GetString(obj, "id"),
                Rev = Json.GetInt(obj, "rev", 0),
                Status = StatusOf(Json.GetString(obj, "status")),
                Tab = Json.GetBool(obj, "tab", false),
                TabTitle = Text(Json.GetString(obj, "tabTitle")),
                EndsAtUtc = TrialApi.ParseServerDate(Json.GetString(obj, "endsAt")),
                SlotsLeft = Math.Max(-1, Json.GetInt(obj, "slotsLeft", -1)),
                Title = Text(Json.GetString(obj, "title")),
                Reward = Text(Json.GetString(obj, "reward")),
                Intro = Text(Json.GetString(obj, "intro")),
                Task = Text(Json.GetString(obj, "task")),
                IntroRich = Text(Json.GetString(obj, "introRich")),
                TaskRich = Text(Json.GetString(obj, "taskRich")),
                ReviewNote = Text(Json.GetString(obj, "reviewNote")),
                Style = QuestStyle.From(Json.GetObject(obj, "style"))
            };
            // Matching is exact and case-sensitive, so other values leave Badge unset.
            switch (Json.GetString(obj, "tabBadge"))
            {
                case "new": c.Badge = QuestBadgeKind.Fresh; break;
                case "dot": c.Badge = QuestBadgeKind.Dot; break;
            }
            Dictionary<string, object> cta = Json.GetObject(obj, "cta");
            if (cta != null)
                c.Cta = new CtaPair { Start = QuestCtaStyle.From(Json.GetObject(cta, "start")), Submit = QuestCtaStyle.From(Json.GetObject(cta, "submit")) };
            // Objects skips a missing or non-list "links" and any entry that is not an object.
            foreach (Dictionary<string, object> link in Objects(obj, "links"))
            {
                string label = Text(Json.GetString(link, "label"));
                string url = Json.GetString(link, "url");
                if (label != null && IsWebUrl(url)) c.Links.Add(new QuestLink(label, url));
            }
            // A missing "form" object yields no fields, so FormIsEmpty is true.
            foreach (Dictionary<string, object> field in Objects(Json.GetObject(obj, "form"), "fields"))
            {
                string key = Json.GetString(field, "key");
                // A field without a key cannot be reported back in a submission, so it is skipped.
                if (string.IsNullOrEmpty(key)) continue;
                QuestFieldKind kind;
                // Unknown or missing kinds fall back to Text.
                switch (Json.GetString(field, "kind"))
                {
                    case "url": kind = QuestFieldKind.Url; break;
                    case "multiline": kind = QuestFieldKind.Multiline; break;
                    default: kind = QuestFieldKind.Text; break;
                }
                // A negative maxLen is clamped to 0, and required defaults to false.
                c.Fields.Add(new QuestField(key, kind, Text(Json.GetString(field, "label")),
                    Text(Json.GetString(field, "placeholder")), Math.Max(0, Json.GetInt(field, "maxLen", 0)),
                    Json.GetBool(field, "required", false)));
            }
            Dictionary<string, object> texts = Json.GetObject(obj, "texts");
            if (texts != null)
            {
                foreach (KeyValuePair<string, object> pair in texts)
                {
                    // Non-string values and blank strings are skipped.
                    string text = Text(pair.Value as string);
                    if (text != null) c._texts[pair.Key] = text;
                }
            }
            return c;
        }

        private static QuestStatus StatusOf(string value)
        {
            // The comparison is exact, so "Active" in capitals maps to Paused.
            switch (value)
            {
                case "active": return QuestStatus.Active;
                case "ended": return QuestStatus.Ended;
                // An unknown status takes no reports rather than too many.
                default: return QuestStatus.Paused;
            }
        }

        internal static IEnumerable<Dictionary<string, object>> Objects(Dictionary<string, object> obj, string key)
        {
            object raw;
            // The key must hold a JSON list. A missing key, a null object or any other value type
            // yields nothing.
            List<object> items = obj != null && obj.TryGetValue(key, out raw) ? raw as List<object> : null;
            if (items == null) yield break;
            foreach (object item in items)
            {
                Dictionary<string, object> d = item as Dictionary<string, object>;
                if (d != null) yield return d;
            }
        }

        internal static bool IsWebUrl(string url)
        {
            Uri uri;
            // Rejects null, text with spaces, relative URLs, other schemes and hosts without a '.'
            // after their first character.
            return !string.IsNullOrEmpty(url) && url.IndexOf(' ') < 0 && Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) && uri.Host.IndexOf('.') > 0;
        }

        internal static string Text(string value)
        {
            // Whitespace-only text becomes null, so callers test for null alone.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
