/*
 * Stores one content revision as a small JSON file under the app data directory and returns it
 * only to a caller whose bucket matches. Load checks the file size, the schema number and that the
 * body is not empty. It deletes the file when any of those checks fails or the JSON cannot be
 * parsed. A readable entry from another bucket is left on disk and Load simply returns null for
 * it. Save builds the text with Serialize, writes a .tmp sibling and then moves it into place.
 * Staleness and timestamps are all UTC unix milliseconds, the unit stored in fetchedAtMs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Sylevik.Core;

namespace Sylevik.App.Content
{
    // Last cached content revision.
    public sealed class ContentSnapshot
    {
        // Raw response body of an accepted revision.
        public string Body;
        // Resource version of this body for If-None-Match.
        public string ETag;
        // Monotonic revision from the contract; informational.
        public int Rev;
        // UTC unix ms of the last confirming server answer; 0 — unknown.
        public long FetchedAtMs;
        // Identity the entry was fetched under; a different live bucket makes it ineligible.
        public string Bucket;
    }

    // On-disk cache of the last accepted content revision. Rejects oversized and corrupt files and can delete
    // the accepted JSON on request.
    public static class ContentCache
    {
        public const string DirectoryName = "content";
        public const string FileName = "content.json";

        public static string Dir
        {
            get
            {
                // CreateDirectory runs on every read, so Dir and FilePath can throw on I/O errors;
                // SafePath turns that into null for the public methods.
                string path = Path.Combine(AppPaths.DataDir, DirectoryName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string FilePath
        {
            get { return Path.Combine(Dir, FileName); }
        }

        // Cache bucket for the reader's own identity; the device id is not part of it.
        public static string BuildBucket(string slots)
        {
            // For slots "phone" this gives "legacy|1.4.132|ru|phone", and null slots give
            // "legacy|1.4.132|ru|". These are the same build, ver and lang that ContentApi puts in
            // its query, so changing them there without changing them here would let a cache entry
            // serve the wrong request.
            return "legacy|1.4.132|ru|" + (slots ?? string.Empty);
        }

        public static ContentSnapshot Load(string bucket)
        {
            string text;
            string path = SafePath();
            if (path == null) return null;
            try
            {
                if (!File.Exists(path)) return null;
                FileInfo info = new FileInfo(path);
                // The length is checked before the read, so a huge file is never loaded into
                // memory.
                if (info.Length > 262144)
                {
                    // Oversized file: removed without being read.
                    Delete();
                    return null;
                }
                text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception)
            {
                // A read failure returns null but keeps the file, so a later Load can still use
                // it.
                return null;
            }
            try
            {
                Dictionary<string, object> obj = Json.ParseObject(text);
                if (Json.GetInt(obj, "schema", 0) != 1)
                {
                    Delete();
                    return null;
                }
                ContentSnapshot snapshot = new ContentSnapshot
                {
                    Body = Json.GetString(obj, "body"),
                    ETag = Json.GetString(obj, "etag"),
                    Rev = Json.GetInt(obj, "rev", 0),
                    FetchedAtMs = ReadLong(obj, "fetchedAtMs"),
                    Bucket = Json.GetString(obj, "bucket")
                };
                if (snapshot.Body == null || snapshot.Body.Length == 0)
                {
                    Delete();
                    return null;
                }
                // A mismatched bucket is not deleted here; the file stays until a Save for the
                // current bucket replaces it.
                if (!string.Equals(snapshot.Bucket, bucket, StringComparison.Ordinal)) return null;
                return snapshot;
            }
            catch (Exception)
            {
                Delete();
                return null;
            }
        }

        // Store a validated revision, replacing the file only after the new one is fully written.
        public static bool Save(ContentSnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrEmpty(snapshot.Body)) return false;
            string text = Serialize(snapshot);
            // This is the same 262144-byte ceiling Load applies, so a file Save wrote is never
            // deleted as oversized on the next Load.
            if (Encoding.UTF8.GetByteCount(text) > 262144) return false;
            string path = SafePath();
            if (path == null) return false;
            // Writing to the temp file first means an interrupted write leaves the previous file
            // intact. File.Replace needs an existing destination, which is why a first save uses
            // Move.
            string temp = path + ".tmp";
            try
            {
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                return true;
            }
            catch (Exception)
            {
                // Removes a partial temp file so it cannot be mistaken for a finished one; a
                // failure here is ignored.
                try { File.Delete(temp); } catch (Exception) { }
                return false;
            }
        }

        // Remove any accepted revision.
        public static void Delete()
        {
            try
            {
                string path = SafePath();
                if (path != null && File.Exists(path)) File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        // Whether an accepted revision is stale; unknown or future timestamps are
        // treated as stale. The TTL is clamped by ContentModel.
        public static bool IsStale(long fetchedAtMs, long nowMs, int ttlS)
        {
            // With a clamped TTL of 60 s, fetchedAt 1000000 and now 1060000 give 60000 >= 60000,
            // so the entry is stale exactly at the boundary.
            if (fetchedAtMs <= 0) return true;
            if (fetchedAtMs > nowMs) return true;
            return nowMs - fetchedAtMs >= ContentModel.ClampTtl(ttlS) * 1000L;
        }

        public static long NowMs()
        {
            return ToUnixMs(DateTime.UtcNow);
        }

        public static long ToUnixMs(DateTime utc)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // ToUniversalTime leaves Utc values as they are and treats Local or Unspecified values
            // as local time; the cast drops fractional milliseconds.
            return (long)((utc.ToUniversalTime() - epoch).TotalMilliseconds);
        }

        public static string Serialize(ContentSnapshot snapshot)
        {
            // Body must be non-null, which Save ensures before calling. The raw body is quoted as
            // a JSON string and written last, after the fixed metadata fields.
            StringBuilder sb = new StringBuilder(snapshot.Body.Length + 256);
            sb.Append('{');
            sb.Append("\"schema\":").Append(1.ToString(CultureInfo.InvariantCulture));
            sb.Append(',').Append("\"etag\":").Append(Json.Quote(snapshot.ETag ?? string.Empty));
            sb.Append(',').Append("\"rev\":").Append(snapshot.Rev.ToString(CultureInfo.InvariantCulture));
            sb.Append(',').Append("\"fetchedAtMs\":").Append(snapshot.FetchedAtMs.ToString(CultureInfo.InvariantCulture));
            sb.Append(',').Append("\"bucket\":").Append(Json.Quote(snapshot.Bucket ?? string.Empty));
            sb.Append(',').Append("\"body\":").Append(Json.Quote(snapshot.Body));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Only the schema is checked here; unlike Load it does not check size, body or bucket, and
        /// it never deletes anything.
        /// </summary>
        public static ContentSnapshot Deserialize(string text)
        {
            try
            {
                Dictionary<string, object> obj = Json.ParseObject(text);
                if (Json.GetInt(obj, "schema", 0) != 1) return null;
                return new ContentSnapshot
                {
                    Body = Json.GetString(obj, "body"),
                    ETag = Json.GetString(obj, "etag"),
                    Rev = Json.GetInt(obj, "rev", 0),
                    FetchedAtMs = ReadLong(obj, "fetchedAtMs"),
                    Bucket = Json.GetString(obj, "bucket")
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static long ReadLong(Dictionary<string, object> obj, string key)
        {
            object v;
            // Numbers are only accepted as double. Any other type, NaN, a negative value, or one
            // above 9.2e18 yields 0, which IsStale treats as stale. The 9.2e18 ceiling keeps the
            // long cast under long.MaxValue.
            if (obj == null || !obj.TryGetValue(key, out v) || !(v is double)) return 0;
            double d = (double)v;
            if (double.IsNaN(d) || d < 0 || d > 9.2e18) return 0;
            return (long)d;
        }

        private static string SafePath()
        {
            try { return FilePath; } catch (Exception) { return null; }
        }
    }
}
