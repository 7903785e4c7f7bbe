using System;
using System.Globalization;
using System.Threading;
using Sylevik.Core;

namespace Sylevik.App.Bypass
{
    // Live IP ranges for the bypass server list: ETag-revalidated fetches, a pulse-driven refresh when a
    // new revision is announced, TTL-driven staleness checks, ranges cached on disk and reused across
    // launches, and a failure backoff so a dead endpoint costs one GET at a time.
    public sealed class IpRangesStore
    {
        // Tick interval while the app runs.
        public const int TickIntervalMs = 60000;
        // Random delay before acting on a new pulse revision.
        public const int PulseJitterMaxMs = 900000;
        // Grace before one retry when a pulse revision is still ahead of the live list.
        public const int MismatchRetryMs = 900000;
        // Failure backoff: base and ceiling.
        public const int BackoffBaseMs = 30000;
        public const int BackoffMaxMs = 1800000;
        // Maximum server-provided wait after HTTP 429.
        public const int RetryAfterMaxS = 1800;
        // Outcome sources for the log line.
        public const string SourcePulse = "пульс";
        public const string SourceTtl = "ttl";
        public const string SourceStart = "старт";
        // Why the bypass runs without the server list.
        public const string OffServerListOff = "server_list_off";
        public const string OffNoList = "no_list";
        public const string OffUnbound = "unbound";
        public const string OffCoreRejected = "core_rejected";

        private readonly Func<string, IpRangesFetchResult> _fetch;
        private readonly IpRangesCache _cache;
        private readonly Func<long> _now;
        private readonly Func<int, int> _jitter;
        private readonly Action<Action> _queue;
        private readonly Action<string> _log;
        private readonly object _sync = new object();
        private readonly ManualResetEvent _firstOutcome = new ManualResetEvent(false);

        private IpRangesSnapshot _ranges;
        private string _etag;
        private long _fetchedAtMs;
        private int _failures;
        private long _nextAttemptMs;
        private bool _busy;
        private bool _started;
        private string _pendingRev;
        private long _pendingDueMs;
        // Suppress a pulse revision the list it triggered could not confirm (one delayed retry).
        private string _quietRev;
        private long _quietUntilMs;
        private string _mismatchRetryRev;
        // A rejected body is not an error: its ETag is revalidated instead of the live list's, and its
        // version is ignored on the pulse channel until a different list is accepted.
        private string _rejectedEtag;
        private string _rejectedListVersion;
        // Version the core refused to compile, so the bypass falls back to the built-in list for it.
        private string _rejectedVersion;
        // First-session gate: set when a fetch starts with no list in hand and released by its outcome,
        // whatever it is. When the outcome is already known, the session does not wait.
        private bool _firstRequested;
        private bool _firstOutcomeKnown;

        public IpRangesStore(IpRangesApi api, IpRangesCache cache)
            : this(api == null ? (Func<string, IpRangesFetchResult>)null : api.Fetch, cache, null, null, null, null)
        {
        }

        // now/jitter/queue/log: clock, jitter, work scheduling, diagnostics; null picks the defaults.
        internal IpRangesStore(Func<string, IpRangesFetchResult> fetch, IpRangesCache cache,
            Func<long> now, Func<int, int> jitter, Action<Action> queue, Action<string> log)
        {
            _fetch = fetch;
            _cache = cache;
            _now = now ?? (Func<long>)BypassListCache.NowMs;
            // Random is not thread-safe, so the default jitter locks it; Next(0, max + 1) includes
            // max, so jitter(900000) yields 0..900000.
            Random random = new Random();
            _jitter = jitter ?? delegate(int max) { lock (random) { return random.Next(0, max + 1); } };
            _queue = queue ?? delegate(Action work) { System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o) { work(); }); };
            _log = log ?? (Action<string>)AppLog.Write;
            // Runs before Start, so Current can already hold the cached list before the first tick
            // or network answer.
            if (_cache != null) LoadFromCache();
        }

        // Live list, null until one is available.
        public IpRangesSnapshot Current
        {
            get { lock (_sync) return _ranges; }
        }

        // Active list version, empty until one is available.
        public string Version
        {
            get
            {
                IpRangesSnapshot ranges = Current;
                return ranges == null ? string.Empty : ranges.Version;
            }
        }

        // The first-session list fetch is still pending — the only state a session waits on.
        public bool FirstListPending
        {
            // False once any list is in hand, once an outcome is known, or when there is no fetch
            // delegate, so callers never block on a fetch that cannot happen.
            get { lock (_sync) return _fetch != null && _firstRequested && !_firstOutcomeKnown && _ranges == null; }
        }

        // Wait until the first-session list fetch resolves or the bound passes, returning whether a
        // list is in hand. When nothing is pending, the answer is immediate.
        public bool WaitForFirstList(int timeoutMs)
        {
            if (!FirstListPending) return Current != null;
            // A negative bound would mean an infinite wait to WaitOne, so it is clamped to 0 (no
            // wait).
            _firstOutcome.WaitOne(timeoutMs < 0 ? 0 : timeoutMs);
            return Current != null;
        }

        internal bool Busy { get { lock (_sync) return _busy; } }
        internal string PendingRev { get { lock (_sync) return _pendingRev; } }
        internal long PendingDueMs { get { lock (_sync) return _pendingDueMs; } }
        internal long NextAttemptMs { get { lock (_sync) return _nextAttemptMs; } }

        // Allow ticks and run the first availability check.
        public void Start()
        {
            // Ticks before Start return early; setting the flag first lets this Tick act.
            lock (_sync) _started = true;
            Tick();
        }

        // A new list revision arrived on the pulse channel; fetch on the next tick after a random delay, and never within
        // the quiet window after a fetch that could not confirm the same revision.
        public void OnServerRevision(string rev)
        {
            if (string.IsNullOrEmpty(rev)) return;
            lock (_sync)
            {
                // The announced revision is already live: drop any pending pulse instead of
                // re-fetching.
                if (_ranges != null && string.Equals(rev, _ranges.Version, StringComparison.Ordinal))
                {
                    _pendingRev = null;
                    return;
                }
                // A repeated announcement keeps its original due time rather than drawing new
                // jitter.
                if (string.Equals(rev, _pendingRev, StringComparison.Ordinal)) return;
                // A version the core already rejected cannot become applicable by re-fetching.
                if (_rejectedListVersion != null && string.Equals(rev, _rejectedListVersion, StringComparison.Ordinal)) return;
                long now = _now();
                if (string.Equals(rev, _quietRev, StringComparison.Ordinal) && now < _quietUntilMs) return;
                _pendingRev = rev;
                // Due time is now plus 0..900000 ms, e.g. now = 1000 gives a due time between 1000
                // and 901000.
                _pendingDueMs = now + _jitter(PulseJitterMaxMs);
            }
            // Acts at once only when the jitter drew a due time already reached; otherwise the
            // periodic tick picks it up.
            Tick();
        }

        public void Tick()
        {
            if (_fetch == null) return;
            string source;
            string pulseRev = null;
            lock (_sync)
            {
                // Only one fetch runs at a time; _busy is claimed under the same lock as the
                // decision and cleared only in Worker's finally.
                if (_busy || !_started) return;
                long now = _now();
                // The backoff gate also holds back pulse fetches.
                if (now < _nextAttemptMs) return;
                // A due pulse takes priority over start and TTL checks.
                if (_pendingRev != null && now >= _pendingDueMs)
                {
                    source = SourcePulse;
                    pulseRev = _pendingRev;
                }
                else if (_ranges == null && _fetchedAtMs == 0)
                {
                    source = SourceStart;
                }
                else if (IsStale(now))
                {
                    // A stale check with no list (after a 204 or a rejected body) is still logged
                    // as a start.
                    source = _ranges == null ? SourceStart : SourceTtl;
                }
                else return;
                _busy = true;
                // The first-session gate opens only when the fetch starts without a list.
                if (_ranges == null && !_firstOutcomeKnown) _firstRequested = true;
            }
            // The fetch runs outside the lock on the queued worker.
            _queue(delegate { Worker(source, pulseRev); });
        }

        // The bypass core refused to compile the live list (verdict rejected): remember the version so a
        // session without one falls back to the built-in list instead of waiting.
        public void MarkRejected(string version)
        {
            lock (_sync) _rejectedVersion = version;
        }

        // The routing for a new connection: the live list, or the reason the built-in fallback is used.
        public IpRangesSnapshot ForSession(bool serverListEnabled, out string offReason)
        {
            lock (_sync)
            {
                if (!serverListEnabled) { offReason = OffServerListOff; return null; }
                if (_ranges == null) { offReason = OffNoList; return null; }
                // A rejection blocks only the version it named; once a different version goes live
                // the server list is used again.
                if (_rejectedVersion != null && string.Equals(_rejectedVersion, _ranges.Version, StringComparison.Ordinal))
                {
                    offReason = OffCoreRejected;
                    return null;
                }
                offReason = null;
                return _ranges;
            }
        }

        private void Worker(string source, string pulseRev)
        {
            try
            {
                string etag;
                // While a rejected body is cached server-side, revalidate against its ETag so an
                // unchanged rejected list answers 304 instead of being re-downloaded.
                lock (_sync) etag = _rejectedEtag ?? _etag;
                // A null result from the fetch delegate is handled as a failed fetch.
                IpRangesFetchResult result = _fetch(etag) ?? new IpRangesFetchResult
                {
                    Status = IpRangesFetchStatus.Failed,
                    Error = "null"
                };
                switch (result.Status)
                {
                    case IpRangesFetchStatus.Fresh:
                        Apply(result.Body, result.ETag, source, pulseRev);
                        break;
                    case IpRangesFetchStatus.NotModified:
                        NotModified(result.ETag, pulseRev);
                        break;
                    // A 204 counts as a completed check: failures reset and the fetch time is
                    // stamped, so the next attempt waits for staleness (21600 s while no list is
                    // held).
                    case IpRangesFetchStatus.NoContent:
                        _log("ipranges fetch failed: no_content (204)");
                        lock (_sync)
                        {
                            _failures = 0;
                            _fetchedAtMs = _now();
                            _nextAttemptMs = 0;
                            ConsumePulseLocked(pulseRev);
                        }
                        break;
                    case IpRangesFetchStatus.RateLimited:
                        _log("ipranges fetch failed: " + (result.Error ?? "rate_limited (429)"));
                        lock (_sync)
                        {
                            int retryAfter = result.RetryAfterS;
                            // Retry-After is honoured up to 1800 s without raising the failure
                            // count, e.g. 3600 gives 1,800,000 ms; zero or absent falls back to
                            // normal backoff.
                            if (retryAfter > 0) _nextAttemptMs = _now() + Math.Min(retryAfter, RetryAfterMaxS) * 1000L;
                            else NoteFailureLocked();
                        }
                        break;
                    default:
                        _log("ipranges fetch failed: " + (result.Error ?? "unknown"));
                        lock (_sync) NoteFailureLocked();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the exception type is logged.
                _log("ipranges fetch failed: " + ex.GetType().Name);
                lock (_sync) NoteFailureLocked();
            }
            finally
            {
                // The gate is released after any outcome, including exceptions; Set runs outside
                // the lock.
                bool release = false;
                lock (_sync)
                {
                    _busy = false;
                    if (_firstRequested && !_firstOutcomeKnown)
                    {
                        _firstOutcomeKnown = true;
                        release = true;
                    }
                }
                if (release) _firstOutcome.Set();
            }
        }

        internal void Apply(string body, string etag, string source, string pulseRev = null)
        {
            IpRangesParseResult parse = IpRanges.Parse(body);
            // A body that is not JSON counts as a failure with backoff, unlike a rejected list.
            if (parse.NotJson)
            {
                _log("ipranges fetch failed: not_json");
                lock (_sync) NoteFailureLocked();
                return;
            }
            // A rejected list is a completed check, not a failure: the live list stays, and the
            // next try waits for staleness or a new pulse.
            if (parse.Verdict == IpRangesVerdict.Reject)
            {
                _log("ipranges rejected: reason=" + parse.Reason + " version=" + LogVersion(parse.Version));
                lock (_sync)
                {
                    long now = _now();
                    _failures = 0;
                    _fetchedAtMs = now;
                    _nextAttemptMs = 0;
                    // An empty ETag is stored as null so the worker falls back to the live list's
                    // ETag.
                    _rejectedEtag = string.IsNullOrEmpty(etag) ? null : etag;
                    _rejectedListVersion = parse.Version;
                    // A pending pulse for the rejected version cannot succeed, so it is dropped.
                    if (_pendingRev != null && parse.Version != null && string.Equals(_pendingRev, parse.Version, StringComparison.Ordinal))
                        _pendingRev = null;
                    NotePulseMismatchLocked(pulseRev, parse.Version, now, !string.Equals(pulseRev, parse.Version, StringComparison.Ordinal));
                }
                return;
            }

            IpRangesSnapshot snapshot = parse.Ranges;
            string mismatch = null;
            long fetchedAt;
            lock (_sync)
            {
                long now = _now();
                _ranges = snapshot;
                _etag = etag;
                // Accepting a list clears the rejection state, so the rejected version may be
                // announced again.
                _rejectedEtag = null;
                _rejectedListVersion = null;
                _fetchedAtMs = now;
                fetchedAt = now;
                _failures = 0;
                _nextAttemptMs = 0;
                if (pulseRev != null && !string.Equals(pulseRev, snapshot.Version, StringComparison.Ordinal))
                    mismatch = pulseRev;
                // Clears a pending pulse that this fetch satisfied, whatever the fetch source.
                if (string.Equals(_pendingRev, snapshot.Version, StringComparison.Ordinal)) _pendingRev = null;
                NotePulseMismatchLocked(pulseRev, snapshot.Version, now, true);
            }
            // The raw body is cached so a restore re-parses it; a failed save is only logged and
            // the new list stays live.
            if (_cache != null)
            {
                IpRangesCacheEntry entry = new IpRangesCacheEntry
                {
                    Body = body,
                    ETag = etag,
                    FetchedAtMs = fetchedAt
                };
                string error = _cache.Save(entry);
                if (error != null) _log("ipranges write failed: " + error);
            }
            _log("ipranges updated: version=" + snapshot.Version +
                 " v4=" + snapshot.V4.Count.ToString(CultureInfo.InvariantCulture) +
                 " v6=" + snapshot.V6Count.ToString(CultureInfo.InvariantCulture) +
                 " dropped=" + parse.DroppedTotal.ToString(CultureInfo.InvariantCulture) +
                 " source=" + source +
                 (mismatch == null ? string.Empty : " pulse=" + mismatch));
        }

        private void NotModified(string etag, string pulseRev)
        {
            string version;
            long now;
            lock (_sync)
            {
                now = _now();
                _failures = 0;
                _nextAttemptMs = 0;
                _fetchedAtMs = now;
                // While a rejected ETag is being revalidated, a 304 refers to the rejected body,
                // so the live list's ETag is kept.
                if (_rejectedEtag == null && !string.IsNullOrEmpty(etag)) _etag = etag;
                version = _ranges == null ? null : _ranges.Version;
                if (string.Equals(_pendingRev, version, StringComparison.Ordinal)) _pendingRev = null;
                // A 304 means the server still serves the live list, so the pulse is compared
                // against the live version.
                NotePulseMismatchLocked(pulseRev, version, now, true);
            }
            _log("ipranges not modified: version=" + LogVersion(version));
            if (_cache == null) return;
            // Refresh the cached timestamp and ETag so the TTL after a restart counts from this
            // confirmation.
            IpRangesCacheEntry entry = _cache.Load();
            if (entry != null)
            {
                entry.FetchedAtMs = now;
                lock (_sync) entry.ETag = _etag;
                string error = _cache.Save(entry);
                if (error != null) _log("ipranges write failed: " + error);
            }
        }

        // Restore the last good list before the network's first answer.
        private void LoadFromCache()
        {
            IpRangesCacheEntry entry;
            // An unreadable cache is handled as no cache.
            try { entry = _cache.Load(); }
            catch (Exception) { entry = null; }
            if (entry == null) return;
            IpRangesParseResult parse = IpRanges.Parse(entry.Body);
            // A cached body that no longer parses as valid is deleted so it is not re-parsed on
            // every launch.
            if (parse.Verdict != IpRangesVerdict.Accept)
            {
                _cache.Delete();
                return;
            }
            lock (_sync)
            {
                _ranges = parse.Ranges;
                _etag = entry.ETag;
                // The fetch time comes from disk so the TTL spans launches; 0 makes the first tick
                // fetch.
                _fetchedAtMs = entry.FetchedAtMs;
            }
            // Clamped to 0 when the clock is behind the stored time.
            long age = (_now() - entry.FetchedAtMs) / 1000;
            if (age < 0) age = 0;
            _log("ipranges restored: version=" + parse.Ranges.Version +
                 " v4=" + parse.Ranges.V4.Count.ToString(CultureInfo.InvariantCulture) +
                 " v6=" + parse.Ranges.V6Count.ToString(CultureInfo.InvariantCulture) +
                 " age=" + age.ToString(CultureInfo.InvariantCulture) + "s");
        }

        private bool IsStale(long nowMs)
        {
            // An unknown time or a time in the future (clock set back) counts as stale.
            if (_fetchedAtMs <= 0 || _fetchedAtMs > nowMs) return true;
            // With no list the TTL is 21600 s; e.g. with a TTL of 3600 s fetched at T, the list is
            // stale from T + 3,600,000 ms.
            int ttlSeconds = _ranges == null ? 21600 : _ranges.TtlSeconds;
            return nowMs - _fetchedAtMs >= ttlSeconds * 1000L;
        }

        private void ConsumePulseLocked(string pulseRev)
        {
            // Clears only when the pending revision is still the one fetched for; a newer
            // announcement that arrived during the fetch survives.
            if (pulseRev != null && string.Equals(_pendingRev, pulseRev, StringComparison.Ordinal))
                _pendingRev = null;
        }

        // Classify whether the list a pulse announced has now arrived.
        private void NotePulseMismatchLocked(string pulseRev, string gotVersion, long nowMs, bool retry)
        {
            if (pulseRev == null) return;
            ConsumePulseLocked(pulseRev);
            if (string.Equals(pulseRev, gotVersion, StringComparison.Ordinal))
            {
                _quietRev = null;
                _mismatchRetryRev = null;
                return;
            }
            // The revision stays suppressed on the pulse channel for 900000 ms.
            _quietRev = pulseRev;
            _quietUntilMs = nowMs + MismatchRetryMs;
            // At most one delayed retry per revision, and none while another pulse is already
            // pending.
            if (!retry || _pendingRev != null || string.Equals(_mismatchRetryRev, pulseRev, StringComparison.Ordinal))
                return;
            _mismatchRetryRev = pulseRev;
            _pendingRev = pulseRev;
            // The retry is due 15 to 30 minutes later: 900000 ms plus 0..900000 ms of jitter.
            _pendingDueMs = nowMs + MismatchRetryMs + _jitter(PulseJitterMaxMs);
        }

        private void NoteFailureLocked()
        {
            // Capped at 8; the delay already stops growing at the sixth failure.
            _failures = _failures >= 8 ? 8 : _failures + 1;
            _nextAttemptMs = _now() + BackoffMs(_failures);
        }

        public static long BackoffMs(int failures)
        {
            if (failures <= 0) return 0;
            // 30000 shifted by at most 6 stays within int: 1 failure gives 30 s, 2 give 60 s, 6
            // give 960 s, 7 give 1920 s, capped to 1800 s.
            long doubled = BackoffBaseMs << Math.Min(failures - 1, 6);
            return doubled > BackoffMaxMs ? BackoffMaxMs : doubled;
        }

        internal static string LogVersion(string version)
        {
            return string.IsNullOrEmpty(version) ? "none" : version;
        }
    }
}
