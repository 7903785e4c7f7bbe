/*
 * Stores one snapshot of the bypass list as a small JSON file under the app data directory and
 * reads it back. Save serializes the snapshot, checks its UTF-8 size against a cap, writes a
 * sibling temp file and then swaps it into place. Load checks that the file exists and is not
 * oversized, reads the text and hands it to Deserialize, deleting the file when it is too big or
 * cannot be parsed. IsStale and NowMs compare a stored fetch time in Unix milliseconds against a
 * clamped time-to-live. Every path lookup goes through SafePath, so a failure to build the path or
 * create the directory becomes a null or false result instead of an exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Sylevik.App.Content;
using Sylevik.Core;

namespace Sylevik.App.Bypass
{
    /// <summary>
    /// The cached bypass list.
    /// </summary>
    public sealed class BypassListSnapshot
    {
        /// <summary>
        /// Raw list text; Load and Save both reject a snapshot whose Body is null.
        /// </summary>
        public string Body;
        public string ETag;
        public string ListVersion;
        /// <summary>
        /// Unix epoch milliseconds as produced by NowMs; zero means unknown, and IsStale treats it
        /// as stale.
        /// </summary>
        public long FetchedAtMs;
        public int TtlS;
    }

    public static class BypassListCache
    {
        /// <summary>
        /// Deserialize returns null for any stored schema other than this value, so changing it
        /// makes Load delete existing files.
        /// </summary>
        public const int Schema = 1;
        public const string DirectoryName = "bypass";
        public const string FileName = "bypass.json";
        /// <summary>
        /// 262144 is the same figure the fetch passes as its body limit; the extra 1024 bytes leave
        /// room for the wrapper fields.
        /// </summary>
        public const int MaxFileBytes = 262144 + 1024;

        public static string Dir
        {
            get
            {
                string value = Path.Combine(AppPaths.DataDir, DirectoryName);
                // The directory is created on every read of Dir, so FilePath can throw when
                // creation fails; SafePath absorbs that.
                Directory.CreateDirectory(value);
                return value;
            }
        }

        public static string FilePath { get { return Path.Combine(Dir, FileName); } }

        public static BypassListSnapshot Load()
        {
            string text;
            string path = SafePath();
            if (path == null) return null;
            try
            {
                if (!File.Exists(path)) return null;
                FileInfo info = new FileInfo(path);
                // An oversized file is treated as corrupt and removed rather than read.
                if (info.Length > MaxFileBytes) { Delete(); return null; }
                text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception)
            {
                // Read failures give null, but the file is left in place.
                return null;
            }

            BypassListSnapshot snapshot = Deserialize(text);
            // Removing an unparseable file stops every later Load from failing on it again.
            if (snapshot == null || snapshot.Body == null) { Delete(); return null; }
            return snapshot;
        }

        public static bool Save(BypassListSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Body == null) return false;
            string text = Serialize(snapshot);
            // The text is written without a BOM, so this byte count equals the file length that
            // Load checks, and a file that saves can also load.
            if (Encoding.UTF8.GetByteCount(text) > MaxFileBytes) return false;
            string path = SafePath();
            if (path == null) return false;
            string temp = path + ".tmp";
            try
            {
                // Writing to the temp file first means a failed write leaves the previous file
                // intact.
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                // File.Replace needs an existing destination, so the first save moves the temp
                // file instead.
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
                return true;
            }
            catch (Exception)
            {
                // Removes the leftover temp file; errors here are ignored so the result stays
                // false.
                try { File.Delete(temp); } catch (Exception) { }
                return false;
            }
        }

        public static void Delete()
        {
            try
            {
                string path = SafePath();
                if (path != null && File.Exists(path)) File.Delete(path);
            }
            catch (Exception) { }
        }

        public static bool IsStale(long fetchedAtMs, long nowMs, int ttlS)
        {
            // A missing, non-positive or future fetch time, for example after the clock moved
            // back, counts as stale.
            if (fetchedAtMs <= 0 || fetchedAtMs > nowMs) return true;
            // With a clamped TTL of 21600 s the limit is 21,600,000 ms, and the list is stale once
            // the elapsed time reaches it, the boundary included; the 1000L keeps the product in
            // long arithmetic.
            return nowMs - fetchedAtMs >= BypassList.ClampTtl(ttlS) * 1000L;
        }

        public static long NowMs()
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (long)(DateTime.UtcNow - epoch).TotalMilliseconds;
        }

        public static string Serialize(BypassListSnapshot snapshot)
        {
            // JSON is built by hand in a fixed key order, with null strings written as empty; the
            // capacity is the body length plus room for the other fields.
            return new StringBuilder((snapshot.Body ?? string.Empty).Length + 256)
                .Append('{')
                .Append("\"schema\":").Append(Schema.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append("\"etag\":").Append(Json.Quote(snapshot.ETag ?? string.Empty)).Append(',')
                .Append("\"listVersion\":").Append(Json.Quote(snapshot.ListVersion ?? string.Empty)).Append(',')
                .Append("\"fetchedAtMs\":").Append(snapshot.FetchedAtMs.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append("\"ttlS\":").Append(snapshot.TtlS.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append("\"body\":").Append(Json.Quote(snapshot.Body ?? string.Empty))
                .Append('}').ToString();
        }

        public static BypassListSnapshot Deserialize(string text)
        {
            try
            {
                System.Collections.Generic.Dictionary<string, object> root = Json.ParseObject(text);
                // A missing schema reads as 0 and is rejected.
                if (Json.GetInt(root, "schema", 0) != Schema) return null;
                string body = Json.GetString(root, "body");
                if (body == null) return null;
                long? fetchedAt = Json.GetNullableLong(root, "fetchedAtMs");
                return new BypassListSnapshot
                {
                    Body = body,
                    ETag = Json.GetString(root, "etag"),
                    ListVersion = Json.GetString(root, "listVersion") ?? string.Empty,
                    FetchedAtMs = fetchedAt.HasValue && fetchedAt.Value > 0 ? fetchedAt.Value : 0,
                    TtlS = BypassList.ClampTtl(Json.GetInt(root, "ttlS", 21600))
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        static string SafePath()
        {
            try { return FilePath; } catch (Exception) { return null; }
        }
    }
}
