/*
 * Persists the last fetched promo feed (body, ETag, bucket and fetch time) and the set of
 * permanently hidden slide keys, each in its own file under one folder through DpapiStore. Load
 * reads both files once and must run before the properties or IsHidden are relied on. SaveFeed,
 * Touch and Forget rewrite the whole feed file from the current properties. "Hide once" entries
 * are held only in memory, so they last for the running process only. Read failures return nothing
 * and write failures are logged, so a broken store never throws to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Sylevik.Core;

namespace Sylevik.App
{
    /// Keeps the last fetched promo feed, so it can be shown again without a fetch, and the
    /// hidden slides — both encrypted on disk.
    internal sealed class PromoStore
    {
        /// <summary>
        /// How long a "hide once" keeps a slide out of view after it is hidden.
        /// </summary>
        internal static readonly TimeSpan HideOnceFor = TimeSpan.FromHours(24);

        private readonly string _dir;
        private bool _loaded;
        private readonly Dictionary<string, DateTime> _hiddenOnce = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly HashSet<string> _hiddenForever = new HashSet<string>(StringComparer.Ordinal);

        internal PromoStore(string dir)
        {
            // A null folder falls back to a promo folder under local application data.
            _dir = dir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sylevik", "promo");
        }

        internal string Body { get; private set; }
        internal string ETag { get; private set; }
        internal DateTime? FetchedAtUtc { get; private set; }
        internal string Bucket { get; private set; }

        private string FeedPath { get { return Path.Combine(_dir, "promos.bin"); } }
        private string HiddenPath { get { return Path.Combine(_dir, "hidden.bin"); } }

        internal void Load()
        {
            // Later calls return at once, so a second Load does not re-read or merge the files.
            if (_loaded) return;
            _loaded = true;
            // Yields null when the file is missing or cannot be read, and the feed fields then
            // stay null.
            string raw = ReadProtected(FeedPath);
            if (raw != null)
                try
                {
                    Dictionary<string, object> o = Json.Parse(raw) as Dictionary<string, object>;
                    Body = Json.GetString(o, "body");
                    ETag = Json.GetString(o, "etag");
                    Bucket = Json.GetString(o, "bucket");
                    string at = Json.GetString(o, "at");
                    DateTime t;
                    // An empty or unparsable time leaves FetchedAtUtc null, so Stale reports true.
                    if (at != null && DateTime.TryParse(at, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t))
                        FetchedAtUtc = DateTime.SpecifyKind(t, DateTimeKind.Utc);
                }
                catch (Exception) { Body = null; ETag = null; }
            // The hidden file holds one key per line; blank lines are skipped and each key is
            // trimmed.
            raw = ReadProtected(HiddenPath);
            if (raw != null)
                foreach (string line in raw.Split('\n'))
                    if (line.Trim().Length > 0) _hiddenForever.Add(line.Trim());
        }

        internal void SaveFeed(string body, string etag, string bucket, DateTime nowUtc)
        {
            // Memory is updated before the write, so a failed write still leaves the new values in
            // use for this run.
            Body = body; ETag = etag; Bucket = bucket; FetchedAtUtc = nowUtc;
            WriteFeed();
        }

        internal void Forget()
        {
            // The file is rewritten with empty fields, which Load reads back as empty strings
            // rather than null.
            Body = null; ETag = null; Bucket = null; FetchedAtUtc = null;
            WriteFeed();
        }

        /// <summary>
        /// Moves the fetch time forward without changing the cached body.
        /// </summary>
        internal void Touch(DateTime nowUtc) { FetchedAtUtc = nowUtc; WriteFeed(); }

        // the feed is stale once its TTL has run out, and never sooner than a minute
        internal bool Stale(int ttlS, DateTime nowUtc)
        {
            // The TTL has a floor of 60 seconds; a ttlS of 30 makes the feed stale only after one
            // minute, and a null fetch time is always stale.
            return FetchedAtUtc == null || (nowUtc - FetchedAtUtc.Value) >= TimeSpan.FromSeconds(Math.Max(60, ttlS));
        }

        // A campaign can change its creative under one slide id: it bumps campaignId with it, so a
        // "don't show again" for the old wording must not silence the new one.
        internal static string HideKey(PromoSlide slide)
        {
            if (slide == null) return string.Empty;
            // For Id "a" and CampaignId "c2" the key is "a|c2"; with no campaign it is the bare
            // Id.
            return string.IsNullOrEmpty(slide.CampaignId) ? slide.Id : slide.Id + "|" + slide.CampaignId;
        }

        internal bool IsHidden(PromoSlide slide, DateTime nowUtc)
        {
            string key = HideKey(slide);
            // A permanent hide wins over any time limit.
            if (_hiddenForever.Contains(key)) return true;
            DateTime at;
            // A hide-once entry applies only while less than 24 hours have passed since it was
            // recorded.
            return _hiddenOnce.TryGetValue(key, out at) && (nowUtc - at) < HideOnceFor;
        }

        internal void HideOnce(PromoSlide slide, DateTime nowUtc)
        {
            // Repeating the call restarts the 24-hour window.
            _hiddenOnce[HideKey(slide)] = nowUtc;
        }

        internal void HideForever(PromoSlide slide)
        {
            _hiddenForever.Add(HideKey(slide));
            List<string> keep = new List<string>(_hiddenForever);
            // Only the written copy is capped at 200 keys, taken from the end of the set's
            // enumeration; the in-memory set keeps all of them.
            if (keep.Count > 200) keep = keep.GetRange(keep.Count - 200, 200);  // the list never shrinks on its own
            WriteProtected(HiddenPath, string.Join("\n", keep.ToArray()));
        }

        private void WriteFeed()
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            // Nulls are written as empty strings, so the file always has all four fields.
            o["body"] = Body ?? string.Empty;
            o["etag"] = ETag ?? string.Empty;
            o["bucket"] = Bucket ?? string.Empty;
            // The round-trip "o" format keeps the UTC kind so Load can parse it back exactly.
            o["at"] = FetchedAtUtc != null ? FetchedAtUtc.Value.ToString("o", CultureInfo.InvariantCulture) : string.Empty;
            WriteProtected(FeedPath, Json.Serialize(o));
        }

        private static string ReadProtected(string path)
        {
            // Any failure, including a missing file, is reported as null.
            try { return new DpapiStore(path).Load(); } catch (Exception) { return null; }
        }

        private static void WriteProtected(string path, string text)
        {
            // A failed write is logged by exception type only and otherwise ignored.
            try { new DpapiStore(path).Save(text ?? string.Empty); }
            catch (Exception e) { AppLog.Write("promo_store_write_fail " + e.GetType().Name); }
        }
    }
}
