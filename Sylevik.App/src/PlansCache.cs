using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Sylevik.Core;

namespace Sylevik.App
{
    // The last good copy of the plan catalogue, so the next launch can show plans without
    // the API: <DataDir>\plans.json. The body is exactly what GetPlans.api returned, so it
    // is parsed by the same BillingApi.ParsePlans the online path uses.
    //
    // Everything here fails soft. A missing, stale, oversized or unreadable file is
    // "no cache" and the app carries on online.
    public static class PlansCache
    {
        /// <summary>
        /// Deserialize rejects any other value, so changing this turns every existing file into "no
        /// cache", and Load then deletes it.
        /// </summary>
        public const int Schema = 1;
        public const string FileName = "plans.json";
        // A whole catalogue is well under this. Anything larger is not something we wrote.
        public const int MaxCacheBytes = 64 * 1024;
        /// <summary>
        /// 30 days is 2,592,000,000 ms, beyond int range, so IsExpired widens to long before
        /// multiplying.
        /// </summary>
        public const int MaxAgeDays = 30;
        public const int StampYearAfterDays = 180;

        /// <summary>
        /// True when the two dates fall in different years, or more than 180 days apart within one
        /// year; a December snapshot seen in January needs its year.
        /// </summary>
        static public bool StampNeedsYear(DateTime snapshotLocal, DateTime nowLocal)
        {
            if (snapshotLocal.Year != nowLocal.Year) return true;
            return (nowLocal - snapshotLocal).TotalDays > StampYearAfterDays;
        }

        static public string FilePath
        {
            get { return Path.Combine(AppPaths.DataDir, FileName); }
        }

        // The cached snapshot, or null. Null when the file is absent, unreadable,
        // oversized, malformed, an unknown schema, or expired by its own stamp - an
        // expired file is deleted on the way out so it stops being tried.
        static public PlansSnapshot Load()
        {
            string path = SafePath();
            if (path == null) return null;

            string text;
            try
            {
                if (!File.Exists(path)) return null;
                // The length is checked before reading, so an oversized file is never loaded into
                // memory. It is deleted rather than skipped, so it stops being tried on every
                // launch.
                if (new FileInfo(path).Length > MaxCacheBytes)
                {
                    Delete();
                    return null;
                }
                text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception)
            {
                // This also covers the file vanishing between the Exists check and the read.
                return null;
            }

            PlansSnapshot snapshot = Deserialize(text);
            if (snapshot == null)
            {
                Delete();
                return null;
            }
            if (IsExpired(snapshot.FetchedAtMs, NowMs()))
            {
                Delete();
                return null;
            }
            return snapshot;
        }

        // GetPlans.api parsed into plans, ready to show; null for every reason Load() is
        // null, plus a body that will not parse. Reading by BillingApi.ParsePlans rather than
        // a second copy of it keeps the cache and the online path from ever disagreeing.
        static public List<BillingPlan> LoadPlans()
        {
            PlansSnapshot snapshot = Load();
            if (snapshot == null) return null;
            try
            {
                List<BillingPlan> plans = BillingApi.ParsePlans(snapshot.Body);
                // An empty list is treated like no cache, so callers only handle null.
                return plans != null && plans.Count > 0 ? plans : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Writes the body and the clock that dates it. The body is the GetPlans.api
        // response verbatim, so a future field survives a round trip through this file
        // rather than being dropped by it.
        static public bool Save(string body, long fetchedAtMs)
        {
            // Load would discard either of these anyway: an empty body fails Deserialize and a
            // stamp of 0 or less is expired.
            if (String.IsNullOrEmpty(body) || fetchedAtMs <= 0) return false;

            string json = Serialize(new PlansSnapshot { Body = body, FetchedAtMs = fetchedAtMs });
            // Checked here on the encoded bytes so that anything written also passes Load's size
            // check.
            if (Encoding.UTF8.GetByteCount(json) > MaxCacheBytes) return false;

            string path = SafePath();
            if (path == null) return false;

            // The file is written to a side file and then swapped in, so a reader never sees a
            // half-written plans.json. File.Replace needs an existing destination, so the first
            // save moves the file instead.
            string tmp = path + ".tmp";
            try
            {
                // Written without a BOM, so the file length equals the byte count checked above.
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                return true;
            }
            catch (Exception)
            {
                try { File.Delete(tmp); } catch (Exception) { }
                return false;
            }
        }

        static public void Delete()
        {
            try
            {
                string path = SafePath();
                if (path != null && File.Exists(path)) File.Delete(path);
            }
            catch (Exception) { }
        }

        // A snapshot written by a clock set ahead would otherwise look fresh until that
        // date. A stamp in the future is treated as expired.
        static public bool IsExpired(long fetchedAtMs, long nowMs)
        {
            if (fetchedAtMs <= 0) return true;
            if (fetchedAtMs > nowMs) return true;
            // Exactly 30 days old already counts as expired.
            return nowMs - fetchedAtMs >= (long)MaxAgeDays * 24 * 3600 * 1000;
        }

        static public long NowMs()
        {
            return ToUnixMs(DateTime.UtcNow);
        }

        static public long ToUnixMs(DateTime utc)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // ToUniversalTime converts a local or unspecified DateTime first, so any kind gives
            // the same epoch offset.
            return (long)(utc.ToUniversalTime() - epoch).TotalMilliseconds;
        }

        static public DateTime ToLocal(long unixMs)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddMilliseconds(unixMs).ToLocalTime();
        }

        static public string Serialize(PlansSnapshot snapshot)
        {
            var sb = new StringBuilder((snapshot.Body ?? "").Length + 128);
            sb.Append('{');
            // Invariant culture keeps the digits the same under any user locale.
            sb.Append("\"schema\":").Append(Schema.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"fetchedAtMs\":").Append(snapshot.FetchedAtMs.ToString(CultureInfo.InvariantCulture)).Append(',');
            // The body is stored as one string value, never re-encoded as JSON, so it comes back
            // exactly as received.
            sb.Append("\"body\":").Append(Json.Quote(snapshot.Body ?? ""));
            sb.Append('}');
            return sb.ToString();
        }

        static public PlansSnapshot Deserialize(string text)
        {
            try
            {
                Dictionary<string, object> obj = Json.ParseObject(text);
                // A missing schema reads as 0 and is rejected like a wrong one.
                if (Json.GetInt(obj, "schema", 0) != Schema) return null;
                string body = Json.GetString(obj, "body");
                if (String.IsNullOrEmpty(body)) return null;
                // A bad stamp becomes 0 here, which Load treats as expired and deletes.
                return new PlansSnapshot { Body = body, FetchedAtMs = ReadLong(obj, "fetchedAtMs") };
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Json numbers are doubles; a stamp out of range or not a number reads as 0,
        // so one bad file cannot stop the app from caching.
        static private long ReadLong(Dictionary<string, object> obj, string key)
        {
            object raw;
            if (obj == null || !obj.TryGetValue(key, out raw) || !(raw is double)) return 0;
            double d = (double)raw;
            // 9.2e18 is just under long.MaxValue (about 9.22e18), so the cast cannot overflow. NaN
            // fails every comparison, so it needs its own test; infinity is caught by the upper
            // bound.
            if (d < 0 || d > 9.2e18 || Double.IsNaN(d)) return 0;
            return (long)d;
        }

        // FilePath can only throw if AppPaths.DataDir ever does, but nothing here escapes.
        static private string SafePath()
        {
            try { return FilePath; }
            catch (Exception) { return null; }
        }
    }
}
