using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using Sylevik.Core;

namespace Sylevik.App
{
    //Downloads chat attachments in the background and keeps decoded images in memory,
    //with the raw bytes in a size-capped disk cache.
    //
    //TryGet and Seed can be called from any thread; Loaded is raised on a worker thread.
    //The image table, _inFlight, _failed and _disposed are guarded by _lock.
    internal sealed class AttachmentLoader : IDisposable
    {
        //Loaded(id) is raised off-thread after an image is cached.
        public event Action<string> Loaded;

        //50 MiB cap on the cached attachment bytes on disk.
        public const long DiskCapBytes = 52428800L;

        private readonly object _lock = new object();
        private readonly SupportChatApi _chat;
        private readonly Func<string> _token;
        private readonly Dictionary<string, Image> _images =
            new Dictionary<string, Image>(StringComparer.Ordinal);
        private readonly HashSet<string> _inFlight = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _failed = new HashSet<string>(StringComparer.Ordinal);
        private bool _disposed;

        public AttachmentLoader(SupportChatApi chat, Func<string> token)
        {
            if (chat == null)
            {
                throw new ArgumentNullException("chat");
            }
            _chat = chat;
            _token = token;
        }

        //Returns the cached image or null. Misses queue one fetch.
        public Image TryGet(string id)
        {
            if (!AttachmentPolicy.IsValidId(id))
            {
                return null;
            }
            lock (_lock)
            {
                Image cached;
                if (_images.TryGetValue(id, out cached))
                {
                    // The returned image is still owned by the loader, and Dispose disposes it.
                    return cached;
                }
                // A failed id is never retried for the life of this instance. _inFlight keeps it
                // to one fetch per id, and after Dispose nothing new is queued.
                if (_disposed || _failed.Contains(id) || _inFlight.Contains(id))
                {
                    return null;
                }
                // The id is marked in flight under the lock before queuing, so concurrent callers
                // cannot queue a second fetch.
                _inFlight.Add(id);
            }
            ThreadPool.QueueUserWorkItem(delegate { LoadWorker(id); });
            return null;
        }

        //Used when the image bytes are already at hand, so opening it needs no fetch.
        public void Seed(string id, byte[] data)
        {
            if (!AttachmentPolicy.IsValidId(id) || data == null || data.Length == 0)
            {
                return;
            }
            Image image;
            try
            {
                // Bytes are decoded first, so data that does not decode reaches neither the table
                // nor the disk.
                image = Decode(data);
            }
            catch (Exception)
            {
                return;
            }
            bool kept = false;
            lock (_lock)
            {
                // An image already cached wins, and the duplicate is disposed outside the lock.
                if (!_disposed && !_images.ContainsKey(id))
                {
                    _images[id] = image;
                    kept = true;
                }
            }
            if (!kept)
            {
                image.Dispose();
                return;
            }
            WriteDisk(id, data);
        }

        private void LoadWorker(string id)
        {
            bool ok = false;
            bool cancelled = false;
            try
            {
                // The disk cache is tried first; the network is used only on a miss.
                byte[] data = ReadDisk(id);
                bool fetched = false;
                if (data == null)
                {
                    string token = _token == null ? null : _token();
                    if (string.IsNullOrEmpty(token))
                    {
                        // Cancelling leaves the id out of _failed, so a later TryGet fetches
                        // again.
                        cancelled = true; //signed out, not a failure
                        return;
                    }
                    data = _chat.FetchAttachment(token, id);
                    fetched = true;
                }
                Image image = Decode(data);
                if (fetched)
                {
                    // Fetched bytes reach the disk cache only after they decode.
                    WriteDisk(id, data);
                }
                lock (_lock)
                {
                    // Dispose may have run while this worker was decoding. The image would then
                    // never be disposed by anyone else.
                    if (_disposed)
                    {
                        image.Dispose();
                        return;
                    }
                    _images[id] = image;
                    ok = true;
                }
            }
            catch (Exception)
            {
                //Network and decode errors mark the attachment as failed for this instance.
            }
            finally
            {
                Action<string> raiseLoaded = null;
                lock (_lock)
                {
                    // The finally block runs on every path, including the early returns, so the id
                    // always leaves _inFlight.
                    _inFlight.Remove(id);
                    if (!ok && !cancelled)
                    {
                        _failed.Add(id);
                    }
                }
                if (ok)
                {
                    raiseLoaded = Loaded;
                }
                // The handler is read after the lock is released and called outside it, so a
                // handler can call TryGet without blocking on the lock.
                if (raiseLoaded != null)
                {
                    raiseLoaded(id);
                }
            }
        }

        private static Image Decode(byte[] data)
        {
            // The MemoryStream is not disposed because GDI+ needs the source stream for the
            // image's whole lifetime.
            return Image.FromStream(new MemoryStream(data, false));
        }

        //Disposes the cached images; workers finishing afterwards dispose their own.
        public void Dispose()
        {
            List<Image> taken;
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                // The images are taken under the lock and disposed outside it.
                taken = new List<Image>(_images.Values);
                _images.Clear();
            }
            for (int i = 0; i < taken.Count; i++)
            {
                try
                {
                    taken[i].Dispose();
                }
                catch (Exception)
                {
                    //Already gone, nothing to do.
                }
            }
        }

        private static string CacheDir()
        {
            string dir = Path.Combine(AppPaths.DataDir, "chat-cache");
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception)
            {
                //Unwritable, the caller simply gets null from ReadDisk.
            }
            return dir;
        }

        private static string CachePath(string id)
        {
            return Path.Combine(CacheDir(), id + ".img");
        }

        private static byte[] ReadDisk(string id)
        {
            try
            {
                string path = CachePath(id);
                if (!File.Exists(path))
                {
                    return null;
                }
                byte[] data = File.ReadAllBytes(path);
                // A zero-length file counts as a miss and triggers a fresh fetch.
                if (data.Length == 0)
                {
                    return null;
                }
                try
                {
                    // Touching the write time on every read makes eviction drop the least recently
                    // used files, not the oldest downloads.
                    File.SetLastWriteTimeUtc(path, DateTime.UtcNow); //LRU by write/read time
                }
                catch (Exception)
                {
                }
                return data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void WriteDisk(string id, byte[] data)
        {
            try
            {
                File.WriteAllBytes(CachePath(id), data);
                // The file just written is the newest, so it is evicted last.
                TrimDisk();
            }
            catch (Exception)
            {
                //A cache that cannot be written just means we fetch again next time.
            }
        }

        private static void TrimDisk()
        {
            try
            {
                var dir = new DirectoryInfo(CacheDir());
                FileInfo[] files = dir.GetFiles("*.img");
                var entries = new List<CacheEntry>(files.Length);
                for (int i = 0; i < files.Length; i++)
                {
                    entries.Add(new CacheEntry
                    {
                        Path = files[i].FullName,
                        Bytes = files[i].Length,
                        LastWriteUtc = files[i].LastWriteTimeUtc,
                    });
                }
                List<string> evict = SelectEvictions(entries, DiskCapBytes);
                for (int i = 0; i < evict.Count; i++)
                {
                    try
                    {
                        File.Delete(evict[i]);
                    }
                    catch (Exception)
                    {
                        //Locked right now, the next trim retries.
                    }
                }
            }
            catch (Exception)
            {
                //A failed scan leaves the cache as it is until the next write.
            }
        }

        //Files to delete so the total stays within capBytes, oldest write first. Pure so it is testable.
        internal static List<string> SelectEvictions(List<CacheEntry> entries, long capBytes)
        {
            var evict = new List<string>();
            if (entries == null || entries.Count == 0)
            {
                return evict;
            }
            long total = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                total += entries[i].Bytes;
            }
            // A total exactly at the cap evicts nothing.
            if (total <= capBytes)
            {
                return evict;
            }
            // A copy is sorted, so the caller's list keeps its order.
            var oldestFirst = new List<CacheEntry>(entries);
            oldestFirst.Sort(delegate(CacheEntry a, CacheEntry b)
            {
                return a.LastWriteUtc.CompareTo(b.LastWriteUtc);
            });
            // Worked example with cap 100: files of 60 (oldest), 30 and 40 total 130. Evicting the
            // 60 leaves 70, so only one file goes.
            for (int i = 0; i < oldestFirst.Count && total > capBytes; i++)
            {
                evict.Add(oldestFirst[i].Path);
                total -= oldestFirst[i].Bytes;
            }
            return evict;
        }

        internal sealed class CacheEntry
        {
            public string Path;
            public long Bytes;
            public DateTime LastWriteUtc;
        }
    }
}
