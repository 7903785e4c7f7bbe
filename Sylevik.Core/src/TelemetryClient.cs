using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Sylevik.Core
{
    /// <summary>
    /// The telemetry sender. Track and Enqueue only queue in memory; a background worker moves the
    /// queue into the bound outbox (the owner's folder on disk) and uploads it in batches of event
    /// lines (POST /app/v1/telemetry, one JSON object a line). Until an owner lane is bound the
    /// events wait in memory: they are adopted by the lane that is bound next, except that the
    /// anonymous lane adopts them only once that is allowed. Nothing here throws into a caller.
    /// </summary>
    public sealed class TelemetryClient : IDisposable
    {
        public const int BatchSize = 100;
        public const int MemoryLimit = 1000;
        public const int IntervalMs = 30000;
        // This much waiting counts as a backlog, so bulk senders (the core log) hold back.
        public const int BacklogEvents = 300;
        public const long BacklogBytes = 262144;
        public const string AnonymousScope = "anonymous";

        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly object _sync = new object();
        private readonly List<TelemetryStoredEvent> _memory = new List<TelemetryStoredEvent>();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly Thread _worker;
        private volatile bool _disposed;
        private volatile bool _enabled;
        private ITelemetryOutbox _outbox;
        private string _scope;
        private string _token;
        private bool _suspended;
        private bool _anonymousAdoption;
        private string _consentEpoch;
        private string _debugEpoch = string.Empty;
        private long _seq;
        private long _memoryDropped;
        private int _sendRound;
        private int _doneRound;
        private string _lastSend = "none";

        public TelemetryClient(string baseUrl, string deviceId, string appTag)
        {
            _baseUrl = (baseUrl ?? "https://service.example").TrimEnd('/');
            DeviceId = deviceId;
            _appTag = appTag ?? string.Empty;
            Enabled = true;
            DebugLogAllowed = true;
            Send = HttpSend;
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "telemetry" };
            _worker.Start();
        }

        internal TelemetrySend Send;
        internal Func<DateTime> Now = () => DateTime.UtcNow;

        /// <summary>Off: nothing is kept or sent, and what the outbox held is dropped.</summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                lock (_sync)
                {
                    if (_enabled == value) return;
                    _enabled = value;
                    if (!value) _memory.Clear();
                    // The bound outbox follows at once, so turning reports back on is not lost
                    // until its next configuration.
                    Reconfigure(false);
                }
            }
        }

        public string DeviceId { get; set; }

        /// <summary>Debug log lines (app_log) are kept and sent only while this is true.</summary>
        public bool DebugLogAllowed { get; set; }

        /// <summary>Events waiting to go out, in memory and in the outbox.</summary>
        public int PendingCount
        {
            get
            {
                lock (_sync)
                {
                    int stored = 0;
                    ITelemetryOutbox outbox = _outbox;
                    if (outbox != null && !_suspended)
                    {
                        try { stored = outbox.Load().Count; } catch (Exception) { }
                    }
                    return _memory.Count + stored;
                }
            }
        }

        public bool BulkBacklogged
        {
            get
            {
                ITelemetryOutbox outbox;
                lock (_sync)
                {
                    if (_memory.Count >= BacklogEvents) return true;
                    outbox = _suspended ? null : _outbox;
                }
                // Asked for every core log line, so only the outbox's cheap counters are read.
                return outbox != null && (outbox.OccupiedBytes >= BacklogBytes || outbox.PauseUntilUtc > Now());
            }
        }

        /// <summary>One line for the local log describing the lane and queue.</summary>
        public string DiagnosticsStatus
        {
            get
            {
                ITelemetryOutbox outbox;
                string owner;
                lock (_sync)
                {
                    outbox = _suspended ? null : _outbox;
                    owner = _suspended ? "suspended"
                        : _scope == null ? "none"
                        : _scope == AnonymousScope ? "anonymous" : "account";
                }
                StringBuilder sb = new StringBuilder();
                sb.Append("enabled=").Append(Enabled ? "1" : "0");
                sb.Append(" debug=").Append(DebugLogAllowed ? "1" : "0");
                sb.Append(" owner=").Append(owner);
                sb.Append(" pending=").Append(PendingCount.ToString(CultureInfo.InvariantCulture));
                if (outbox != null)
                {
                    sb.Append(" bytes=").Append(outbox.OccupiedBytes.ToString(CultureInfo.InvariantCulture));
                    sb.Append(" dropped=").Append(outbox.DropCounts.ToString().Replace(' ', ','));
                    if (outbox.PauseUntilUtc > Now())
                        sb.Append(" paused_until=").Append(outbox.PauseUntilUtc.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
                }
                sb.Append(" memory_dropped=").Append(Interlocked.Read(ref _memoryDropped).ToString(CultureInfo.InvariantCulture));
                sb.Append(" last_send=").Append(_lastSend);
                return sb.ToString();
            }
        }

        public void Track(string type, string level, string message = null, IDictionary<string, string> data = null, string detail = null)
        {
            TelemetryStoredEvent ev = new TelemetryStoredEvent(type, level, message, data) { Detail = detail };
            Enqueue(ev);
        }

        /// <summary>A log line the user asked to send from the support chat; not bound to the debug grant.</summary>
        public void TrackManualLog(string line)
        {
            Enqueue(new TelemetryStoredEvent(TelemetryEventTypes.AppLog, "info", line,
                new Dictionary<string, string> { { "manual", "1" } }), true);
        }

        public void Enqueue(TelemetryStoredEvent ev)
        {
            Enqueue(ev, false);
        }

        private void Enqueue(TelemetryStoredEvent ev, bool manual)
        {
            if (ev == null || _disposed || !Enabled || string.IsNullOrEmpty(ev.Type)) return;
            try
            {
                lock (_sync)
                {
                    if (ev.IsDebugLog && !manual)
                    {
                        if (!DebugLogAllowed) return;
                        ev.DebugEpoch = _debugEpoch ?? string.Empty;
                    }
                    if (string.IsNullOrEmpty(ev.Id)) ev.Id = Guid.NewGuid().ToString("D");
                    if (ev.TimestampUtc == default(DateTime)) ev.TimestampUtc = Now();
                    if (string.IsNullOrEmpty(ev.Level)) ev.Level = "info";
                    ev.Seq = ++_seq;
                    if (ev.IsDebugLog) ev.Tier = WireTier.Routine;
                    else if (ev.Level == "error") ev.Tier = WireTier.Failure;
                    if (ev.Level == "error" && ev.DropClass == TelemetryDropClass.Ordinary) ev.DropClass = TelemetryDropClass.Critical;
                    // The memory queue is bounded like the outbox: the oldest ordinary event goes.
                    if (_memory.Count >= MemoryLimit)
                    {
                        int victim = _memory.FindIndex(e => e.DropClass != TelemetryDropClass.Critical);
                        _memory.RemoveAt(victim < 0 ? 0 : victim);
                        Interlocked.Increment(ref _memoryDropped);
                    }
                    _memory.Add(ev);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Asks the worker to send now; returns at once.</summary>
        public void Flush()
        {
            if (_disposed) return;
            lock (_sync) _sendRound++;
            _wake.Set();
        }

        /// <summary>Asks for a send and waits until it has run, for at most timeoutMs.</summary>
        public void FlushBlocking(int timeoutMs)
        {
            if (_disposed) return;
            int round;
            lock (_sync) round = ++_sendRound;
            _wake.Set();
            int started = Environment.TickCount;
            lock (_sync)
            {
                while (_doneRound < round)
                {
                    int left = timeoutMs - unchecked(Environment.TickCount - started);
                    if (left <= 0 || _disposed) return;
                    Monitor.Wait(_sync, left);
                }
            }
        }

        /// <summary>Writes the memory queue into the bound outbox, waiting at most timeoutMs.</summary>
        public void PersistPending(int timeoutMs)
        {
            // On the calling thread: at exit the thread pool may be too busy to run it in time.
            try { Persist(Math.Max(0, timeoutMs)); }
            catch (Exception) { }
        }

        public Task SetClientToken(string token)
        {
            lock (_sync) _token = string.IsNullOrEmpty(token) ? null : token;
            return Done();
        }

        /// <summary>Sets the token and the owner lane it belongs to; a null owner suspends the lane.</summary>
        public Task SetClientToken(string token, string ownerScope)
        {
            lock (_sync)
            {
                _token = string.IsNullOrEmpty(token) ? null : token;
                if (!string.Equals(_scope, ownerScope, StringComparison.Ordinal))
                {
                    _scope = ownerScope;
                    // Storage of the new owner is bound by InitializeStorageAsync.
                    _outbox = null;
                }
                _suspended = ownerScope == null;
            }
            return Done();
        }

        /// <summary>Binds the outbox for an owner lane and sends what it holds.</summary>
        public Task InitializeStorageAsync(ITelemetryOutbox outbox, string scope, bool invalidate = false)
        {
            if (outbox == null) return Done();
            return Task.Run(() =>
            {
                lock (_sync)
                {
                    if (scope == null)
                    {
                        _suspended = true;
                        _outbox = null;
                        return;
                    }
                    bool ok = outbox.Configure(scope, Enabled, DebugLogAllowed, invalidate, _debugEpoch, _consentEpoch);
                    _scope = scope;
                    _outbox = ok ? outbox : null;
                    _suspended = !ok;
                }
                Persist();
                Flush();
            });
        }

        /// <summary>The owner is unknown: nothing is stored or sent until a lane is bound again.</summary>
        public void SuspendContext()
        {
            lock (_sync)
            {
                _suspended = true;
                _outbox = null;
            }
        }

        public void AllowAnonymousAdoption()
        {
            lock (_sync) _anonymousAdoption = true;
        }

        /// <summary>Events of a signed-out account must not land in the anonymous lane.</summary>
        public void ForbidAnonymousAdoption()
        {
            lock (_sync) _anonymousAdoption = false;
        }

        /// <summary>A new consent epoch withdraws every event stored under the former one.</summary>
        public Task ApplyConsentEpoch(string epoch)
        {
            return Task.Run(() =>
            {
                lock (_sync)
                {
                    bool changed = _consentEpoch != null && !string.Equals(_consentEpoch, epoch ?? string.Empty, StringComparison.Ordinal);
                    _consentEpoch = epoch ?? string.Empty;
                    if (changed) _memory.Clear();
                    Reconfigure(false);
                }
            });
        }

        /// <summary>Withdrawing the debug grant (or a new debug epoch) drops the debug lines not yet sent.</summary>
        public Task ApplyDebugPolicy(bool allowed, string epoch)
        {
            return Task.Run(() =>
            {
                lock (_sync)
                {
                    DebugLogAllowed = allowed;
                    string next = epoch ?? string.Empty;
                    bool epochChanged = !string.Equals(_debugEpoch, next, StringComparison.Ordinal);
                    _debugEpoch = next;
                    if (!allowed || epochChanged) _memory.RemoveAll(e => e.UnderDebugGrant);
                    Reconfigure(false);
                }
            });
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _wake.Set();
            lock (_sync) Monitor.PulseAll(_sync);
        }

        // Caller holds _sync.
        private void Reconfigure(bool invalidate)
        {
            if (_outbox == null || _scope == null || _suspended) return;
            try
            {
                if (!_outbox.Configure(_scope, Enabled, DebugLogAllowed, invalidate, _debugEpoch, _consentEpoch))
                {
                    _outbox = null;
                    _suspended = true;
                }
            }
            catch (Exception)
            {
                _outbox = null;
                _suspended = true;
            }
        }

        // Moves the memory queue into the bound outbox. Anonymous adoption of events recorded
        // before the lane was known needs the explicit allowance.
        private void Persist()
        {
            Persist(Timeout.Infinite);
        }

        private void Persist(int waitMs)
        {
            if (!Monitor.TryEnter(_sync, waitMs)) return;
            try
            {
                ITelemetryOutbox outbox = _outbox;
                if (outbox == null || _suspended || _memory.Count == 0) return;
                if (_scope == AnonymousScope && !_anonymousAdoption)
                {
                    _memoryDropped += _memory.Count;
                    _memory.Clear();
                    _anonymousAdoption = true;
                    return;
                }
                foreach (TelemetryStoredEvent ev in _memory)
                {
                    try { outbox.Append(ev); }
                    catch (Exception) { }
                }
                _memory.Clear();
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }

        private void WorkerLoop()
        {
            while (!_disposed)
            {
                _wake.WaitOne(IntervalMs);
                if (_disposed) break;
                int round;
                lock (_sync) round = _sendRound;
                try
                {
                    Persist();
                    SendStored();
                }
                catch (Exception)
                {
                }
                lock (_sync)
                {
                    if (_doneRound < round) _doneRound = round;
                    Monitor.PulseAll(_sync);
                }
            }
        }

        // Uploads the outbox in batches until it is empty, paused or a batch fails.
        private void SendStored()
        {
            while (!_disposed && Enabled)
            {
                ITelemetryOutbox outbox;
                string token;
                lock (_sync)
                {
                    outbox = _suspended ? null : _outbox;
                    token = _token;
                }
                if (outbox == null || outbox.PauseUntilUtc > Now()) return;
                IList<TelemetryStoredEvent> stored = outbox.Load();
                if (stored.Count == 0) return;
                List<string> ids = new List<string>();
                StringBuilder body = new StringBuilder();
                for (int i = 0; i < stored.Count && ids.Count < BatchSize; i++)
                {
                    ids.Add(stored[i].Id);
                    body.Append(stored[i].ToJson()).Append('\n');
                }
                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(DeviceId)) headers["x-hwid"] = DeviceId;
                if (!string.IsNullOrEmpty(_appTag)) headers["X-Ion-App"] = _appTag;
                if (!string.IsNullOrEmpty(token)) headers["Authorization"] = "Bearer " + token;
                TelemetrySendResult result;
                try { result = Send(_baseUrl + "/app/v1/telemetry", headers, body.ToString(), CancellationToken.None); }
                catch (Exception ex) { result = new TelemetrySendResult { Error = ex.GetType().Name }; }
                if (result == null) result = new TelemetrySendResult { Error = "no result" };
                _lastSend = result.Delivered ? "ok" : result.StatusCode > 0
                    ? "http_" + result.StatusCode.ToString(CultureInfo.InvariantCulture) : (result.Error ?? "network");
                if (result.Delivered)
                {
                    outbox.Acknowledge(ids);
                    continue;
                }
                if (result.RateLimited)
                {
                    outbox.SavePause(Now().AddSeconds(Math.Max(1, result.RetryAfterSeconds ?? 60)));
                    return;
                }
                // A batch the server refuses as such is dropped, or it would block the queue.
                if (result.Rejected) outbox.Discard(ids, TelemetryDropReason.Invalid);
                return;
            }
        }

        private TelemetrySendResult HttpSend(string endpoint, IDictionary<string, string> headers, string body, CancellationToken cancellation)
        {
            HttpWebRequest req = ApiHttp.CreateRequest(endpoint);
            req.Method = "POST";
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            req.Accept = "application/json";
            req.UserAgent = _appTag;
            req.ContentType = "application/x-ndjson";
            foreach (KeyValuePair<string, string> pair in headers) req.Headers[pair.Key] = pair.Value;
            DeviceInfoHeaders.Apply(req);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            req.ContentLength = bytes.Length;
            try
            {
                using (Stream stream = req.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                using (HttpWebResponse resp = ApiHttp.GetResponse(req))
                    return new TelemetrySendResult { StatusCode = (int)resp.StatusCode };
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp == null) return new TelemetrySendResult { Error = ex.Status.ToString() };
                using (resp)
                {
                    int retry;
                    int? retryAfter = int.TryParse(resp.Headers["Retry-After"], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out retry) ? retry : (int?)null;
                    return new TelemetrySendResult { StatusCode = (int)resp.StatusCode, RetryAfterSeconds = retryAfter };
                }
            }
        }

        private static Task Done()
        {
            return Task.FromResult(0);
        }
    }
}
