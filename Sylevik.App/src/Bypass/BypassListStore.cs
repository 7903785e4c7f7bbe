using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Sylevik.App.Content;
using Sylevik.Core;

namespace Sylevik.App.Bypass
{
    /// <summary>Keeps the server's bypass list up to date: it fetches the list, turns it into
    /// the ready rule blocks (see <see cref="BypassList"/>) and keeps a recent copy
    /// (<see cref="BypassListCache"/>) so the list survives a restart and a network outage.</summary>
    /// <remarks>
    /// <para>When it starts the store restores the cached body — if there is one, the list
    /// uses it right away and is in force from the very first seconds of the session. A
    /// request goes to the server on <see cref="RefreshAsync"/> once the list is stale or a
    /// newer revision was announced; the last known list stays in force until the new one
    /// is obtained.</para>
    /// <para>Requests run on the thread pool and never on the UI thread: the network,
    /// reading the body and saving the copy are blocking operations. During a request
    /// <see cref="Current"/> holds the previous list — the new one is published in one step
    /// and only after the body has parsed, so a reader never gets a half-filled list. A
    /// parse error or a failed request gives no change: the last known list keeps working,
    /// the failure count sends the next attempt later, and the outcome goes to the app
    /// log.</para>
    /// </remarks>
    public sealed class BypassListStore
    {
        /// <summary>How long a caller may give the first fetch to be answered before going on
        /// without a list, so a user on a dead network is not held up. The fetch goes on in
        /// the background and fills the list in when it arrives.</summary>
        public const int FirstListWaitMs = 3000;

        /// <summary>The interval of the periodic check; <see cref="IsStale"/> decides whether
        /// a fetch is due.</summary>
        public const int TickIntervalMs = 60000;

        /// <summary>The first pause after a failed fetch: thirty seconds.</summary>
        public const int BackoffBaseMs = 30000;

        /// <summary>The pause cap after a series of failures: thirty minutes.</summary>
        public const int BackoffMaxMs = 1800000;

        /// <summary>
        /// Null when the store was built with a null api. Then RefreshAsync never starts a fetch,
        /// and FirstListPending stays false, so WaitForFirstList returns at once.
        /// </summary>
        private readonly Func<string, ContentFetchResult> _fetch;
        private readonly bool _persist;
        private readonly object _sync = new object();
        /// <summary>
        /// Set when the first fetch ends, whatever the outcome. Nothing here ever resets it, so
        /// every later wait on it returns at once.
        /// </summary>
        private readonly ManualResetEvent _firstOutcome = new ManualResetEvent(false);
        private BypassList _list;
        private string _etag;
        private long _fetchedAtMs;
        private int _failures;
        /// <summary>
        /// The earliest clock time a non-forced refresh may start. Zero means no backoff is in
        /// force.
        /// </summary>
        private long _nextAttemptMs;
        private bool _busy;
        /// <summary>
        /// Set when a fetch is first queued. Until then FirstListPending is false, so a wait made
        /// before any refresh does not block.
        /// </summary>
        private bool _requested;
        private bool _firstOutcomeKnown;
        /// <summary>
        /// A revision the server announced that the held list does not match yet. While set and
        /// different, IsStaleLocked reports stale.
        /// </summary>
        private string _pendingRev;

        /// <summary>The list changed in a way that changes the rules — the host then rebuilds
        /// its engine. Raised on the worker thread.</summary>
        public event EventHandler Changed;

        /// <summary>The store over the API, with the copy on disk for normal work and a
        /// fetch function instead of the network for tests (a test can work without
        /// touching the user's copy on disk).</summary>
        public BypassListStore(BypassListApi api, bool persist)
            : this(api == null ? null : new Func<string, ContentFetchResult>(api.Fetch), persist)
        {
        }

        internal BypassListStore(Func<string, ContentFetchResult> fetch, bool persist)
        {
            _fetch = fetch;
            _persist = persist;
            if (_persist)
            {
                // Loading here means Current is filled before any caller can read it, and the
                // first request can send the cached ETag.
                LoadFromCache();
            }
        }

        /// <summary>The list in force right now. The worker publishes a new list in one step,
        /// so a reader can never get a half-filled list. Null means there is no list: the
        /// default rules are used.</summary>
        public BypassList Current
        {
            get { lock (_sync) { return _list; } }
        }

        /// <summary>True while a fetch is running.</summary>
        internal bool Busy
        {
            get { lock (_sync) { return _busy; } }
        }

        /// <summary>True when there is a list — from the cache or from the server.</summary>
        public bool HasList { get { return Current != null; } }

        /// <summary>True when a fetch was requested, has not finished yet and there is no
        /// list so far.</summary>
        public bool FirstListPending
        {
            get { lock (_sync) { return _fetch != null && _requested && !_firstOutcomeKnown && _list == null; } }
        }

        /// <summary>Gives the first fetch <paramref name="timeoutMs"/> at most to finish.
        /// true — a list is there (from the cache or from the server).</summary>
        public bool WaitForFirstList(int timeoutMs)
        {
            if (!FirstListPending)
            {
                return HasList;
            }

            // WaitOne(-1) would wait forever, so a negative timeout is clamped to zero: one check,
            // no wait.
            _firstOutcome.WaitOne(timeoutMs < 0 ? 0 : timeoutMs);
            return HasList;
        }

        /// <summary>The version of the list in force; empty if there is none.</summary>
        public string ListVersion
        {
            // Current is read once, so the null check and the member access see the same list.
            get { BypassList list = Current; return list == null ? string.Empty : list.ListVersion; }
        }

        /// <summary>The list's host names; null if there is no list.</summary>
        public IList<string> Sites
        {
            get { BypassList list = Current; return list == null ? null : list.Sites; }
        }

        /// <summary>The list's keep entries; null if there is no list.</summary>
        public IList<string> KeepSites
        {
            get { BypassList list = Current; return list == null ? null : list.Keep; }
        }

        /// <summary>Builds the rule set for the engine from the user's own rules (or the
        /// defaults when there are none) with the server's sites, keep entries, apps and the
        /// count of rejected apps added; with no list the server parts are empty.</summary>
        public BypassRules Compose(BypassRules own)
        {
            // One snapshot of the list feeds all four parts, so they cannot come from two
            // different lists.
            BypassList list = Current;
            BypassRules rules = own ?? BypassRules.Default;
            return rules.WithServerList(
                list == null ? (IEnumerable<string>)null : list.Sites,
                list == null ? (IEnumerable<string>)null : list.Keep,
                list == null ? (IEnumerable<string>)null : list.Apps,
                list == null ? 0 : list.AppsRejected);
        }

        /// <summary>True when the list is out of date: there is none, the server has
        /// announced a different version (<see cref="OnServerRevision"/>) or the list's TTL
        /// has run out.</summary>
        public bool IsStale()
        {
            lock (_sync)
            {
                return IsStaleLocked(BypassListCache.NowMs());
            }
        }

        /// <summary>A hint from bypassRev: the server's version differs from ours — fetch
        /// the new list. A revision equal to ours changes nothing. true — a fetch
        /// started.</summary>
        public bool OnServerRevision(string rev)
        {
            if (string.IsNullOrEmpty(rev))
            {
                return false;
            }

            string ours;
            lock (_sync)
            {
                // Read under the lock, so the log line names the version that was actually
                // compared.
                ours = _list == null ? string.Empty : _list.ListVersion;
                if (string.Equals(rev, ours, StringComparison.Ordinal))
                {
                    _pendingRev = null;
                    return false;
                }

                // Set before RefreshAsync so the list counts as stale. Backoff still applies, so
                // this call may return false while the hint stays pending for a later tick.
                _pendingRev = rev;
            }

            AppLog.Write("bypass: bypassRev " + rev + " ≠ " + (ours.Length == 0 ? "-" : ours) + " — перечитываю список");
            return RefreshAsync(false);
        }

        /// <summary>Fetches the list on the thread pool — the network, reading and saving
        /// the body are blocking operations and must not reach the UI thread. Without
        /// <paramref name="force"/> it fetches only when the list is stale and the failure
        /// backoff has passed. true — the request started.</summary>
        public bool RefreshAsync(bool force)
        {
            if (_fetch == null)
            {
                return false;
            }

            lock (_sync)
            {
                // Only one fetch runs at a time. A call made while busy returns false and is not
                // queued.
                if (_busy)
                {
                    return false;
                }
                long now = BypassListCache.NowMs();
                if (!force)
                {
                    // A forced call skips staleness and backoff, but never the busy check.
                    if (!IsStaleLocked(now) || now < _nextAttemptMs)
                    {
                        return false;
                    }
                }
                // Set in the same lock as the checks, so two callers cannot both start a fetch.
                _busy = true;
                _requested = true;
            }

            ThreadPool.QueueUserWorkItem(delegate
            {
                // An unhandled exception on a thread-pool thread is fatal to the process,
                // so the fetch is caught here too, not only through _fetch's own result.
                bool changed = false;
                try
                {
                    string etag;
                    lock (_sync)
                    {
                        etag = _etag;
                    }

                    // The network call runs outside the lock, so readers of Current are not
                    // blocked for the length of a request.
                    ContentFetchResult result = _fetch(etag);
                    if (result.Status == ContentFetchStatus.Fresh)
                    {
                        changed = Apply(result.Body, result.ETag);
                    }
                    else if (result.Status == ContentFetchStatus.NotModified)
                    {
                        string version;
                        lock (_sync)
                        {
                            _failures = 0;
                            _nextAttemptMs = 0;
                            // A 304 confirms the held list, so its TTL restarts from now.
                            _fetchedAtMs = BypassListCache.NowMs();
                            if (!string.IsNullOrEmpty(result.ETag))
                            {
                                _etag = result.ETag;
                            }

                            // The hint is dropped without comparing versions: the server has
                            // confirmed the held body.
                            _pendingRev = null;
                            version = _list == null ? string.Empty : _list.ListVersion;
                        }

                        // Disk I/O runs outside the lock.
                        TouchCache();
                        AppLog.Write("bypass not modified: version=" + LogVersion(version));
                    }
                    else
                    {
                        // Any other outcome: the last known list stays in force, the series
                        // of failures slows the next attempt down, and the outcome goes to
                        // the log.
                        AppLog.Write("bypass fetch failed: " + (result.Error ?? "unknown"));
                        NoteFailure();
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("bypass fetch failed: " + ex.GetType().Name + ": " + ex.Message);
                    NoteFailure();
                }
                finally
                {
                    lock (_sync)
                    {
                        _busy = false;
                        // Set before the event is signalled, so a woken waiter sees
                        // FirstListPending false. The finally block releases waiters even after an
                        // exception.
                        _firstOutcomeKnown = true;
                    }

                    _firstOutcome.Set();
                }

                // Raised after _busy is cleared, so a handler may start another refresh.
                if (changed)
                {
                    EventHandler handler = Changed;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            });
            return true;
        }

        /// <summary>Takes a body from the server: parses it, publishes the new list in one
        /// step and keeps a copy. true — the composition changed: there was no list before,
        /// or the sites, keep entries or apps differ — the caller should rebuild the engine.</summary>
        public bool Apply(string body, string etag)
        {
            BypassList parsed = BypassList.Parse(body);
            if (parsed == null)
            {
                // A body that did not parse is a failed fetch too: the last known list keeps
                // working, and the failure count backs the next attempt off.
                AppLog.Write("bypass fetch failed: parse");
                NoteFailure();
                return false;
            }

            long now = BypassListCache.NowMs();
            bool spread;
            lock (_sync)
            {
                // Sites, Keep and Apps are compared, ordinally and in order. A reordered list
                // counts as changed. A change only in version or TTL returns false.
                spread = _list == null || !SameSites(_list.Sites, parsed.Sites) || !SameSites(_list.Keep, parsed.Keep)
                    || !SameSites(_list.Apps, parsed.Apps);
                _list = parsed;
                _etag = etag;
                _fetchedAtMs = now;
                _failures = 0;
                _nextAttemptMs = 0;
                // The hint is cleared only when the body carries the announced version. Otherwise
                // the list stays stale, and with failures reset the next tick fetches again.
                if (_pendingRev != null && string.Equals(_pendingRev, parsed.ListVersion, StringComparison.Ordinal))
                {
                    _pendingRev = null;
                }
            }

            if (_persist)
            {
                // The snapshot is written outside the lock. Current already points at the new
                // list.
                BypassListCache.Save(new BypassListSnapshot
                {
                    Body = body,
                    ETag = etag,
                    ListVersion = parsed.ListVersion,
                    FetchedAtMs = now,
                    TtlS = parsed.TtlSeconds
                });
            }

            AppLog.Write("bypass updated: version=" + LogVersion(parsed.ListVersion)
                + " entries=" + parsed.Sites.Count.ToString(CultureInfo.InvariantCulture)
                + " keep=" + parsed.Keep.Count.ToString(CultureInfo.InvariantCulture)
                + " zones=" + parsed.ZoneCount.ToString(CultureInfo.InvariantCulture)
                + " ttl=" + parsed.TtlSeconds.ToString(CultureInfo.InvariantCulture)
                + (spread ? string.Empty : " (состав прежний)"));

            WriteRejected(parsed);
            return spread;
        }

        private void NoteFailure()
        {
            lock (_sync)
            {
                // The count is capped at 8. BackoffMs caps its shift at 6, so every count from 7
                // up gives the same pause.
                _failures = _failures >= 8 ? 8 : _failures + 1;
                _nextAttemptMs = BypassListCache.NowMs() + BackoffMs(_failures);
            }
        }

        /// <summary>The pause before the next attempt after a series of failures: thirty
        /// seconds, doubling after each further failure, up to the cap. Takes the series
        /// length and returns the pause in milliseconds; zero failures — fetch now.</summary>
        public static long BackoffMs(int failures)
        {
            if (failures <= 0)
            {
                return 0;
            }

            // 1 failure gives 30000 ms, 2 gives 60000, 6 gives 960000, and 7 gives 1920000, which
            // is cut to 1800000.
            long pause = (long)BackoffBaseMs << Math.Min(failures - 1, 6);
            return pause > BackoffMaxMs ? BackoffMaxMs : pause;
        }

        private bool IsStaleLocked(long nowMs)
        {
            if (_list == null)
            {
                return true;
            }

            // After a hint about a new version the list is stale until a body with that
            // version has been read.
            if (_pendingRev != null && !string.Equals(_pendingRev, _list.ListVersion, StringComparison.Ordinal))
            {
                return true;
            }

            return BypassListCache.IsStale(_fetchedAtMs, nowMs, _list.TtlSeconds);
        }

        private void LoadFromCache()
        {
            BypassListSnapshot snapshot;
            try
            {
                snapshot = BypassListCache.Load();
            }
            catch (Exception)
            {
                // Any load error counts as no copy. The store starts empty and the first refresh
                // fetches the full body.
                snapshot = null;
            }

            if (snapshot == null)
            {
                return;
            }

            BypassList list = BypassList.Parse(snapshot.Body);
            if (list == null)
            {
                // The copy exists but is unreadable — delete it, so the next start does not
                // try it again; the store waits for the next list.
                BypassListCache.Delete();
                return;
            }

            lock (_sync)
            {
                _list = list;
                _etag = snapshot.ETag;
                // The fetch time comes from disk, so a copy older than its TTL is stale at once.
                // The restored ETag lets that fetch end as a 304.
                _fetchedAtMs = snapshot.FetchedAtMs;
            }

            // A FetchedAtMs of zero means unknown and is logged as an age of -1.
            long ageS = snapshot.FetchedAtMs > 0 ? (BypassListCache.NowMs() - snapshot.FetchedAtMs) / 1000 : -1;
            AppLog.Write("bypass restored from cache: version=" + LogVersion(list.ListVersion)
                + " entries=" + list.Sites.Count.ToString(CultureInfo.InvariantCulture)
                + " keep=" + list.Keep.Count.ToString(CultureInfo.InvariantCulture)
                + " zones=" + list.ZoneCount.ToString(CultureInfo.InvariantCulture)
                + " age=" + ageS.ToString(CultureInfo.InvariantCulture) + "s");
            WriteRejected(list);
        }

        // One log line about the entries the list carries that were rejected; silent when
        // there are none.
        private static void WriteRejected(BypassList list)
        {
            string line = list.RejectedLogLine();
            if (line != null)
            {
                AppLog.Write(line);
            }
        }

        // After a not-modified answer the cached copy is re-stamped as fresh with the
        // current ETag, so the next start does not fetch the full body again just because
        // the previous session ran past the TTL.
        private void TouchCache()
        {
            if (!_persist)
            {
                return;
            }

            BypassListSnapshot snapshot;
            try
            {
                snapshot = BypassListCache.Load();
            }
            catch (Exception)
            {
                return;
            }

            if (snapshot == null)
            {
                return;
            }

            lock (_sync)
            {
                // Only the stamp and the ETag change. The saved body is reused because the store
                // keeps no body of its own.
                snapshot.FetchedAtMs = _fetchedAtMs;
                snapshot.ETag = _etag;
            }

            BypassListCache.Save(snapshot);
        }

        private static bool SameSites(IList<string> a, IList<string> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        private static string LogVersion(string version)
        {
            return string.IsNullOrEmpty(version) ? "-" : BypassList.TelemetryVersion(version);
        }
    }
}
