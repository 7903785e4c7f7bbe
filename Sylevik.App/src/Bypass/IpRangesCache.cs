using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Sylevik.Core;

namespace Sylevik.App.Bypass
{
    /// <summary>One stored bypass ranges body with its ETag.</summary>
    public sealed class IpRangesCacheEntry
    {
        public string Body;
        public string ETag;

        /// <summary>The time in milliseconds the entry was fetched, or zero for
        /// "unknown".</summary>
        public long FetchedAtMs;
    }

    /// <summary>The last adopted bypass ranges body, kept under the bypass data directory so
    /// that a 304 Not Modified has something to confirm and the app survives being
    /// offline.</summary>
    /// <remarks>The file is written to a temporary file with write-through and a flush, then
    /// put in place by a replace or a move, so a power loss never leaves a half-written file.
    /// A file that is too large or does not parse is deleted.</remarks>
    public sealed class IpRangesCache
    {
        public const int Schema = 1;

        public const string FileName = "ipranges.json";
        public const int MaxFileBytes = 4198400;

        // HResults of a file held by another process (often an antivirus): sharing violation
        // 32, lock violation 33 — a transient hold.
        private const int SharingViolation = unchecked((int)0x80070020);
        private const int LockViolation = unchecked((int)0x80070021);

        // A null path means the file under the app's data directory; a given path is used
        // as it is (tests use a scratch file).
        private readonly string _path;

        public IpRangesCache(string path = null)
        {
            _path = path;
        }

        public string FilePath
        {
            get
            {
                if (_path != null)
                {
                    return _path;
                }

                try
                {
                    string directory = Path.Combine(AppPaths.DataDir, "bypass");
                    // The directory is created on every read of the path, which is harmless when
                    // it exists. If that fails, the path is null, and Load and Save treat it as no
                    // cache.
                    Directory.CreateDirectory(directory);
                    return Path.Combine(directory, FileName);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>The stored entry, or null when absent or unreadable. A stored file that is
        /// too large, whose schema differs or whose body is absent is deleted — every write
        /// can be discarded and fetched again.</summary>
        public IpRangesCacheEntry Load()
        {
            string path = FilePath;
            if (path == null)
            {
                return null;
            }

            string text;
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                // The size is checked before reading, so an oversized file is never loaded into
                // memory.
                if (new FileInfo(path).Length > MaxFileBytes)
                {
                    Delete();
                    return null;
                }

                text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception)
            {
                // A failed read is not deleted, so a file held for a moment by another process is
                // still there for the next attempt.
                return null;
            }

            IpRangesCacheEntry entry = Deserialize(text);
            if (entry == null)
            {
                Delete();
                return null;
            }

            return entry;
        }

        /// <summary>Saves the entry. Returns null when committed, otherwise a word naming the
        /// failure: 'ArgumentNullException' for a missing entry or body,
        /// 'DirectoryNotFoundException' when there is no usable path, 'InvalidDataException'
        /// when the file would exceed the size bound, and otherwise the filesystem
        /// exception's name.</summary>
        public string Save(IpRangesCacheEntry entry)
        {
            if (entry == null || entry.Body == null)
            {
                return "ArgumentNullException";
            }

            string path = FilePath;
            if (path == null)
            {
                return "DirectoryNotFoundException";
            }

            string json = Serialize(entry);
            // UTF-8 without a BOM. The bound is checked on bytes, not characters.
            byte[] utf8 = new UTF8Encoding(false).GetBytes(json);
            if (utf8.Length > MaxFileBytes)
            {
                return "InvalidDataException";
            }

            // The temporary file sits next to the target, so Replace and Move stay on one volume.
            string temporary = path + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(utf8, 0, utf8.Length);
                    stream.Flush(true);
                }

                if (File.Exists(path))
                {
                    // File.Replace needs an existing destination, and File.Move fails if one
                    // exists, hence the branch. A change between the check and the call ends in
                    // the catch below.
                    File.Replace(temporary, path, null);
                }
                else
                {
                    File.Move(temporary, path);
                }

                return null;
            }
            catch (Exception ex)
            {
                // The temporary file is removed on failure. The file already in place is left
                // untouched.
                try { File.Delete(temporary); } catch (Exception) { }
                return FailureWord(ex);
            }
        }

        /// <summary>The exception's type name, with a sharing or lock violation reported as
        /// "busy".</summary>
        internal static string FailureWord(Exception ex)
        {
            IOException io = ex as IOException;
            if (io != null && (io.HResult == SharingViolation || io.HResult == LockViolation))
            {
                return "busy";
            }

            return ex.GetType().Name;
        }

        public void Delete()
        {
            try
            {
                string path = FilePath;
                if (path != null && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        public static string Serialize(IpRangesCacheEntry entry)
        {
            StringBuilder sb = new StringBuilder((entry.Body ?? string.Empty).Length + 256);
            sb.Append('{');
            sb.Append("\"schema\":").Append(Schema.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"etag\":").Append(Json.Quote(entry.ETag ?? string.Empty)).Append(',');
            sb.Append("\"fetchedAtMs\":").Append(entry.FetchedAtMs.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append("\"body\":").Append(Json.Quote(entry.Body ?? string.Empty));
            sb.Append('}');
            return sb.ToString();
        }

        public static IpRangesCacheEntry Deserialize(string text)
        {
            try
            {
                Dictionary<string, object> root = Json.ParseObject(text);
                // A missing schema reads as 0, which does not match, so the entry is rejected and
                // Load deletes the file.
                if (Json.GetInt(root, "schema", 0) != Schema)
                {
                    return null;
                }

                string body = Json.GetString(root, "body");
                if (body == null)
                {
                    return null;
                }

                long? fetched = Json.GetNullableLong(root, "fetchedAtMs");
                string etag = Json.GetString(root, "etag");
                return new IpRangesCacheEntry
                {
                    Body = body,
                    ETag = string.IsNullOrEmpty(etag) ? null : etag,
                    FetchedAtMs = fetched.HasValue && fetched.Value > 0 ? fetched.Value : 0
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
