using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// What was shown of each broadcast: when its window was last shown, whether the user asked
    /// never to see it again, whether the banner was hidden. Decides when a window is due by its
    /// repeat rule: once ever, once every launch, or once a day.
    /// </summary>
    public sealed class BroadcastLedger
    {
        public const int MaxEntries = 200;
        public static readonly TimeSpan DailyGap = TimeSpan.FromHours(24);

        private sealed class Entry
        {
            public int Shown;
            public DateTime? LastShownUtc;
            public bool NeverAgain;
            public bool BannerHidden;
            public DateTime? BannerSeenUtc;
        }

        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public bool IsEmpty { get { return _entries.Count == 0; } }

        /// <summary>Whether the window of this broadcast is due; launchStartedUtc marks "this launch".</summary>
        public bool ModalDue(BroadcastNotice notice, DateTime nowUtc, DateTime launchStartedUtc)
        {
            if (notice == null) return false;
            Entry e;
            if (!_entries.TryGetValue(notice.Id, out e)) return true;
            if (e.NeverAgain) return false;
            if (e.Shown == 0) return true;
            bool thisLaunch = e.LastShownUtc.HasValue && e.LastShownUtc.Value >= launchStartedUtc;
            switch (notice.Repeat)
            {
                case BroadcastRepeat.EveryLaunch:
                    return !thisLaunch;
                case BroadcastRepeat.Daily:
                    // A clock set back (last show in the future) does not hold the window for ever.
                    return !thisLaunch && (!e.LastShownUtc.HasValue || nowUtc - e.LastShownUtc.Value >= DailyGap
                        || e.LastShownUtc.Value > nowUtc);
                default:
                    return false;
            }
        }

        public void NoteShown(string id, DateTime nowUtc)
        {
            Entry e = Get(id);
            e.Shown++;
            e.LastShownUtc = nowUtc;
        }

        /// <summary>True when the broadcast was not already marked never-again.</summary>
        public bool MarkNeverAgain(string id)
        {
            Entry e = Get(id);
            if (e.NeverAgain) return false;
            e.NeverAgain = true;
            return true;
        }

        public bool IsBannerHidden(string id)
        {
            Entry e;
            return _entries.TryGetValue(id ?? string.Empty, out e) && e.BannerHidden;
        }

        /// <summary>Hides the banner of this broadcast for good; false when it already was.</summary>
        public bool HideBanner(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            Entry e = Get(id);
            if (e.BannerHidden) return false;
            e.BannerHidden = true;
            return true;
        }

        /// <summary>Records a banner view; true for its first view in this launch.</summary>
        public bool NoteBannerSeen(string id, DateTime nowUtc, DateTime launchStartedUtc)
        {
            Entry e = Get(id);
            bool first = !e.BannerSeenUtc.HasValue || e.BannerSeenUtc.Value < launchStartedUtc;
            e.BannerSeenUtc = nowUtc;
            return first;
        }

        public void Restore(string json)
        {
            _entries.Clear();
            if (string.IsNullOrEmpty(json)) return;
            Dictionary<string, object> obj = Json.ParseObject(json);
            if (Json.GetInt(obj, "schema", 0) != 1) return;
            Dictionary<string, object> items = Json.GetObject(obj, "items");
            if (items == null) return;
            foreach (KeyValuePair<string, object> pair in items)
            {
                Dictionary<string, object> item = pair.Value as Dictionary<string, object>;
                if (item == null || string.IsNullOrEmpty(pair.Key)) continue;
                _entries[pair.Key] = new Entry
                {
                    Shown = Json.GetInt(item, "shown", 0),
                    LastShownUtc = TrialApi.ParseServerDate(Json.GetString(item, "last")),
                    NeverAgain = Json.GetBool(item, "never", false),
                    BannerHidden = Json.GetBool(item, "hidden", false),
                    BannerSeenUtc = TrialApi.ParseServerDate(Json.GetString(item, "banner")),
                };
            }
        }

        public string ToJson()
        {
            Dictionary<string, object> items = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, Entry> pair in _entries)
            {
                Entry e = pair.Value;
                Dictionary<string, object> item = new Dictionary<string, object>(StringComparer.Ordinal) { { "shown", (double)e.Shown } };
                if (e.LastShownUtc.HasValue) item["last"] = Stamp(e.LastShownUtc.Value);
                if (e.NeverAgain) item["never"] = true;
                if (e.BannerHidden) item["hidden"] = true;
                if (e.BannerSeenUtc.HasValue) item["banner"] = Stamp(e.BannerSeenUtc.Value);
                items[pair.Key] = item;
            }
            return Json.Serialize(new Dictionary<string, object>(StringComparer.Ordinal) { { "schema", 1.0 }, { "items", items } });
        }

        private Entry Get(string id)
        {
            Entry e;
            if (_entries.TryGetValue(id, out e)) return e;
            // The ledger is bounded: the entry touched longest ago makes room.
            if (_entries.Count >= MaxEntries)
            {
                string oldest = null;
                DateTime oldestAt = DateTime.MaxValue;
                foreach (KeyValuePair<string, Entry> pair in _entries)
                {
                    DateTime at = pair.Value.LastShownUtc ?? pair.Value.BannerSeenUtc ?? DateTime.MinValue;
                    if (at < oldestAt) { oldestAt = at; oldest = pair.Key; }
                }
                if (oldest != null) _entries.Remove(oldest);
            }
            e = new Entry();
            _entries[id] = e;
            return e;
        }

        private static string Stamp(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
    }
}
