using System;
using System.Collections.Generic;
using System.Threading;
using Sylevik.Core;

namespace Sylevik.App.Content
{
    // The program's content: the last accepted envelope (from the cache at start, then from the
    // server through ContentApi with its ETag) plus the local cards the program adds to the feed.
    // Changed is raised when the envelope changes, possibly on a worker thread.
    public sealed class ContentStore
    {
        public const string Slots = "phone";
        // The bell shows at most this many cards.
        public const int MaxVisible = 50;

        private readonly ContentApi _api;
        private readonly bool _persist;
        private readonly object _sync = new object();
        private readonly List<ContentDoc> _local = new List<ContentDoc>();
        private ContentEnvelope _envelope;
        private string _etag;
        private long _fetchedAtMs;
        private int _refreshing;

        public event EventHandler Changed;

        // api null: no network (preview). persist false: the cache is neither read nor written.
        public ContentStore(ContentApi api, bool persist)
        {
            _api = api;
            _persist = persist;
            if (!persist) return;
            ContentSnapshot snapshot = ContentCache.Load(ContentCache.BuildBucket(Slots));
            if (snapshot == null) return;
            try
            {
                _envelope = ContentModel.ParseEnvelope(snapshot.Body);
                _etag = snapshot.ETag;
                _fetchedAtMs = snapshot.FetchedAtMs;
            }
            catch (Exception)
            {
                // A cached body that no longer reads is dropped; the next refresh replaces it.
                ContentCache.Delete();
            }
        }

        // The last accepted envelope; null until one was read from the cache or the server.
        public ContentEnvelope Envelope
        {
            get { lock (_sync) return _envelope; }
        }

        public ContentDoc Doc(string slot)
        {
            ContentEnvelope envelope = Envelope;
            return envelope == null ? null : envelope.Doc(slot);
        }

        // Server cards and local cards, newest first.
        public List<ContentDoc> Feed
        {
            get
            {
                List<ContentDoc> feed = new List<ContentDoc>();
                lock (_sync)
                {
                    if (_envelope != null) feed.AddRange(_envelope.Feed);
                    foreach (ContentDoc local in _local)
                        if (!feed.Exists(d => string.Equals(d.Id, local.Id, StringComparison.Ordinal))) feed.Add(local);
                }
                // A stable sort keeps the server's order among cards of the same time.
                List<ContentDoc> sorted = new List<ContentDoc>(feed);
                sorted.Sort((a, b) =>
                {
                    int c = b.CreatedAtUtc.CompareTo(a.CreatedAtUtc);
                    return c != 0 ? c : feed.IndexOf(a).CompareTo(feed.IndexOf(b));
                });
                return sorted;
            }
        }

        // The cards the bell shows: all but the hidden ones, up to MaxVisible unless showAll.
        public List<ContentDoc> VisibleFeed(ICollection<string> marks, bool showAll = false)
        {
            List<ContentDoc> visible = new List<ContentDoc>();
            foreach (ContentDoc doc in Feed)
            {
                if (marks != null && marks.Contains(ContentMarks.HiddenKey(doc.MarkKey))) continue;
                if (!showAll && visible.Count >= MaxVisible) break;
                visible.Add(doc);
            }
            return visible;
        }

        public int UnreadCount(HashSet<string> marks)
        {
            int n = 0;
            foreach (ContentDoc doc in VisibleFeed(marks))
                if (marks == null || !marks.Contains(ContentMarks.ReadKey(doc.MarkKey))) n++;
            return n;
        }

        public bool HasCriticalUnread(HashSet<string> marks)
        {
            foreach (ContentDoc doc in VisibleFeed(marks))
            {
                if (!string.Equals(doc.Tone, "critical", StringComparison.Ordinal)) continue;
                if (marks == null || !marks.Contains(ContentMarks.ReadKey(doc.MarkKey))) return true;
            }
            return false;
        }

        // The mark keys of every card held now, for pruning stored marks.
        public List<string> LiveMarkKeys()
        {
            List<string> keys = new List<string>();
            foreach (ContentDoc doc in Feed) keys.Add(doc.MarkKey);
            return keys;
        }

        // Adds or replaces a local card; false when the same card was already there.
        public bool PutLocal(ContentDoc doc)
        {
            if (doc == null || string.IsNullOrEmpty(doc.Id)) return false;
            lock (_sync)
            {
                int at = _local.FindIndex(d => string.Equals(d.Id, doc.Id, StringComparison.Ordinal));
                if (at >= 0)
                {
                    if (ReferenceEquals(_local[at], doc)) return false;
                    _local[at] = doc;
                    return true;
                }
                _local.Add(doc);
                return true;
            }
        }

        public void RemoveLocal(string id)
        {
            lock (_sync) _local.RemoveAll(d => string.Equals(d.Id, id, StringComparison.Ordinal));
        }

        // Takes an envelope body (from the server, or a preview); a body that does not read is
        // ignored. Saved to the cache when this store persists.
        public void Apply(string body, string etag)
        {
            ContentEnvelope envelope;
            try { envelope = ContentModel.ParseEnvelope(body); }
            catch (Exception ex)
            {
                AppLog.Write("content_apply_fail " + ex.GetType().Name);
                return;
            }
            long now = ContentCache.NowMs();
            lock (_sync)
            {
                _envelope = envelope;
                if (etag != null) _etag = etag;
                _fetchedAtMs = now;
            }
            if (_persist)
            {
                ContentCache.Save(new ContentSnapshot
                {
                    Body = body,
                    ETag = etag,
                    Rev = envelope.Rev,
                    FetchedAtMs = now,
                    Bucket = ContentCache.BuildBucket(Slots),
                });
            }
            RaiseChanged();
        }

        // Fetches a newer revision in the background when the held one is stale (or always with
        // force). One fetch at a time; a failure keeps what is held.
        public void RefreshAsync(string bearerToken, bool force)
        {
            if (_api == null) return;
            ContentEnvelope held = Envelope;
            long fetchedAt;
            lock (_sync) fetchedAt = _fetchedAtMs;
            if (!force && held != null && !ContentCache.IsStale(fetchedAt, ContentCache.NowMs(), held.TtlS)) return;
            if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0) return;
            string etag;
            lock (_sync) etag = _envelope == null ? null : _etag;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    ContentFetchResult result = _api.Fetch(Slots, etag, bearerToken);
                    switch (result.Status)
                    {
                        case ContentFetchStatus.Fresh:
                            Apply(result.Body, result.ETag);
                            break;
                        case ContentFetchStatus.NotModified:
                            Confirm(result.ETag);
                            break;
                        default:
                            AppLog.Write("content_fetch_fail " + (result.Error ?? "-"));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("content_fetch_fail " + ex.GetType().Name);
                }
                finally
                {
                    Interlocked.Exchange(ref _refreshing, 0);
                }
            });
        }

        // A 304: the held revision is current again from now.
        private void Confirm(string etag)
        {
            long now = ContentCache.NowMs();
            ContentSnapshot snapshot = null;
            lock (_sync)
            {
                _fetchedAtMs = now;
                if (!string.IsNullOrEmpty(etag)) _etag = etag;
            }
            if (!_persist) return;
            snapshot = ContentCache.Load(ContentCache.BuildBucket(Slots));
            if (snapshot == null) return;
            snapshot.FetchedAtMs = now;
            if (!string.IsNullOrEmpty(etag)) snapshot.ETag = etag;
            ContentCache.Save(snapshot);
        }

        private void RaiseChanged()
        {
            EventHandler handler = Changed;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
