/*
 * Keeps one cached subscription snapshot on disk as a line-based key=value text file and turns it
 * back into objects. Serialize writes SubUrl, Status, ExpireAt, SavedAt, Location, one Link line
 * per link, then the End=1 marker. Parse reads those keys back and accepts the text only if the
 * marker was seen. Load, Save and Clear share DiskGate so file reads, writes and deletes within
 * the process don't overlap. The Save overload that takes a SubscriptionResult first runs KeyFor
 * against ConnectLocation. It drops responses whose location no longer fits the current choice
 * before handing off to the string overload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Sylevik.Core;

namespace Sylevik.App
{
    internal static class SubscriptionCacheStore
    {
        /// <summary>
        /// Written as the last line; its presence is how Parse tells a finished file from a
        /// truncated one.
        /// </summary>
        private const string EndMarker = "End=1";
        /// <summary>
        /// Guards only the file operations; serializing and parsing happen outside it.
        /// </summary>
        private static readonly object DiskGate = new object();

        /// <summary>
        /// Volatile so a value set on one thread is seen by readers on other threads without taking
        /// a lock.
        /// </summary>
        private static volatile string _connectLocation;
        public static string ConnectLocation
        {
            get { return _connectLocation; }
            // The setter normalizes, so the getter returns the normalized code rather than the raw
            // value that was assigned.
            set { _connectLocation = ServerLocations.NormalizeCode(value); }
        }

        public static string CachePath
        {
            get { return CachePathOverride ?? Path.Combine(AppPaths.DataDir, "subscription-cache.txt"); }
        }

        /// <summary>
        /// When non-null, replaces the default data-dir path for every read, write and delete.
        /// </summary>
        internal static string CachePathOverride { get; set; }

        /// <summary>
        /// Null or empty links are skipped so Parse never meets an empty Link line; dates use the
        /// round-trip "o" format in invariant culture so ParseIsoUtc reads them back.
        /// </summary>
        public static string Serialize(SubscriptionSnapshot snapshot)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SubUrl=" + (snapshot.SubUrl ?? string.Empty));
            sb.AppendLine("Status=" + (snapshot.Status ?? string.Empty));
            sb.AppendLine("ExpireAt=" + (snapshot.ExpireAtUtc.HasValue
                ? snapshot.ExpireAtUtc.Value.ToString("o", CultureInfo.InvariantCulture)
                : string.Empty));
            sb.AppendLine("SavedAt=" + snapshot.SavedAtUtc.ToString("o", CultureInfo.InvariantCulture));
            sb.AppendLine("Location=" + ServerLocations.HeaderValue(snapshot.Location));
            foreach (string link in snapshot.Links)
            {
                if (!string.IsNullOrEmpty(link))
                {
                    sb.AppendLine("Link=" + link);
                }
            }
            sb.AppendLine(EndMarker);
            return sb.ToString();
        }

        public static SubscriptionSnapshot Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            SubscriptionSnapshot snap = new SubscriptionSnapshot();
            bool complete = false;
            // Splitting on both CR and LF with empty entries removed handles CRLF and LF files
            // alike.
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // The marker can appear anywhere and lines after it are still parsed, but without
                // it the whole result is discarded.
                if (line == EndMarker)
                {
                    complete = true;
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, eq);
                string value = line.Substring(eq + 1);
                // A repeated scalar key overwrites the earlier value, while each Link line is
                // appended.
                switch (key)
                {
                    case "SubUrl":
                        snap.SubUrl = value.Length == 0 ? null : value;
                        break;
                    case "Status":
                        snap.Status = value.Length == 0 ? null : value;
                        break;
                    case "ExpireAt":
                        snap.ExpireAtUtc = ParseIsoUtc(value);
                        break;
                    case "SavedAt":
                        DateTime? saved = ParseIsoUtc(value);
                        // An empty or unreadable SavedAt becomes DateTime.MinValue, so such a
                        // snapshot looks as old as possible.
                        snap.SavedAtUtc = saved.HasValue ? saved.Value : DateTime.MinValue;
                        break;
                    case "Link":
                        if (value.Length > 0)
                        {
                            snap.Links.Add(value);
                        }
                        break;
                    case "Location":
                        snap.Location = ServerLocations.NormalizeCode(value);
                        break;
                }
            }

            return complete ? snap : null;
        }

        public static bool MatchesLocation(SubscriptionSnapshot snapshot, string choice)
        {
            if (snapshot == null)
            {
                return false;
            }
            // A choice of "auto" accepts a snapshot saved under any location.
            string want = ServerLocations.HeaderValue(choice);
            return want == "auto" || ServerLocations.HeaderValue(snapshot.Location) == want;
        }

        /// <summary>
        /// Returns whether a response fetched for requested still fits the current choice, and sets
        /// key to the location to store it under. The key is null when the server reported its
        /// fallback as "unknown", otherwise the normalized requested code. The result is true when
        /// either the requested code or that key maps to the same header value as choiceNow.
        /// </summary>
        public static bool KeyFor(string requested, ServedLocation served, string choiceNow, out string key)
        {
            string want = ServerLocations.NormalizeCode(requested);
            bool anonymous = served != null && served.Fallback == "unknown";
            key = anonymous ? null : want;
            string chosen = ServerLocations.HeaderValue(choiceNow);
            return ServerLocations.HeaderValue(want) == chosen || ServerLocations.HeaderValue(key) == chosen;
        }

        private static DateTime? ParseIsoUtc(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            DateTime dt;
            // AssumeUniversal treats a value without an offset as UTC, and AdjustToUniversal
            // converts one that has an offset, so a parsed result is in UTC.
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
            {
                return null;
            }
            return dt;
        }

        /// <summary>
        /// Lines that ProxyLinks.TryParse rejects are dropped silently; a null snapshot gives an
        /// empty list.
        /// </summary>
        public static List<VlessLink> ParseLinks(SubscriptionSnapshot snapshot)
        {
            List<VlessLink> list = new List<VlessLink>();
            if (snapshot == null)
            {
                return list;
            }
            VlessLink one;
            foreach (string line in snapshot.Links)
            {
                if (ProxyLinks.TryParse(line, out one))
                {
                    list.Add(one);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns null for a missing file, a read error (which is logged), or text that Parse
        /// rejects, so callers cannot tell these cases apart.
        /// </summary>
        public static SubscriptionSnapshot Load()
        {
            try
            {
                string path = CachePath;
                string text;
                lock (DiskGate)
                {
                    if (!File.Exists(path))
                    {
                        return null;
                    }
                    text = File.ReadAllText(path, Encoding.UTF8);
                }
                return Parse(text);
            }
            catch (Exception ex)
            {
                AppLog.Write("sub_cache_read_fail " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        public static void Save(string subUrl, List<VlessLink> profiles, AccountState account, SubscriptionResult source)
        {
            string key;
            string requested = source == null ? null : source.RequestedLocation;
            // A missing source counts as requested location null served as ServedLocation.None.
            if (!KeyFor(requested, source == null ? ServedLocation.None : source.Served, ConnectLocation, out key))
            {
                AppLog.Write("sub_cache skip: ответ под " + ServerLocations.HeaderValue(requested) +
                    ", выбор уже " + ServerLocations.HeaderValue(ConnectLocation));
                // Skipping keeps the cache tied to the location picked now, so a response for a
                // location the user has switched away from is not stored.
                return;
            }
            Save(subUrl, profiles, account, key);
        }

        public static void Save(string subUrl, List<VlessLink> profiles, AccountState account, string location)
        {
            try
            {
                // Expiry comes from the account's text through ParseIsoUtc, so an unreadable value
                // is written as an empty ExpireAt; SavedAtUtc is stamped at save time.
                SubscriptionSnapshot snap = new SubscriptionSnapshot
                {
                    SubUrl = subUrl,
                    Status = account == null ? null : account.Status,
                    ExpireAtUtc = account == null ? null : ParseIsoUtc(account.ExpireAt),
                    SavedAtUtc = DateTime.UtcNow,
                    Location = ServerLocations.NormalizeCode(location)
                };
                foreach (VlessLink p in profiles)
                {
                    snap.Links.Add(p.RawLink);
                }
                string text = Serialize(snap);
                string path = CachePath;
                lock (DiskGate)
                {
                    // Written under the gate so a Load in this process cannot read while the write
                    // runs; any failure in building or writing is only logged.
                    AtomicFile.WriteAllText(path, text, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("sub_cache_write_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        public static void Clear()
        {
            try
            {
                string path = CachePath;
                lock (DiskGate)
                {
                    if (File.Exists(path))
                    {
                        // Delete happens under the same gate as Load and Save; a missing file is
                        // not an error.
                        File.Delete(path);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("sub_cache_clear_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
