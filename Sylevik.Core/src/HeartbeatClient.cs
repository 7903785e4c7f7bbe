using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// The heartbeat ("pulse"): POST /app/v1/heartbeat with the connection snapshot, every nextS
    /// seconds the server names. Its answer carries what the program follows from the server:
    /// update flag, notices, subscription notices, broadcasts, support gate, revisions of the
    /// subscription, quest, bypass list and IP ranges, the trial offer, the debug log grant and
    /// the core log levers. Each part goes to its callback; callbacks run on the beat's thread.
    /// While WaitWanted says so, the beat asks the server to hold the answer until something
    /// changes; such answers only add to what is known.
    /// </summary>
    public sealed class HeartbeatClient
    {
        public const int DefaultIntervalS = 60;
        public const int MinIntervalS = 15;
        public const int MaxIntervalS = 600;
        public const int WaitSeconds = 25;
        public const int KeyPollIntervalMs = 3000;
        public const int KeyPollDurationMs = 120000;

        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly Func<PulseSnapshot> _snapshot;
        private readonly object _sync = new object();
        private readonly object _beatSync = new object();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private volatile bool _running;
        // Each Start begins a new generation; a loop of an older one ends at its next turn.
        private int _generation;
        private string _token;
        private int _intervalS = DefaultIntervalS;
        private int _keyPollUntil;
        private bool _keyPolling;
        // The subscription revision when the key poll began; a different non-zero one ends it.
        private int? _keyPollFrom;
        private int? _questRev;
        private string _bypassRev;
        private string _ipRangesRev;
        private bool _debugHeard;

        public HeartbeatClient(string baseUrl, string appTag, Func<PulseSnapshot> snapshot)
        {
            _baseUrl = (baseUrl ?? "https://backend.example").TrimEnd('/');
            _appTag = appTag ?? string.Empty;
            _snapshot = snapshot;
            Enabled = true;
        }

        public string DeviceId { get; set; }

        /// <summary>With telemetry off the beat still runs, but without node, traffic and key fields.</summary>
        public bool Enabled { get; set; }

        public Action<HeartbeatUpdateFlag> OnUpdateFlag { get; set; }
        public Action<HeartbeatNotices> OnNotices { get; set; }
        public Action<IList<ServiceNotice>> OnServiceNotices { get; set; }
        /// <summary>The broadcasts and whether they came from a regular beat (the full set) or a wait.</summary>
        public Action<IList<BroadcastNotice>, bool> OnBroadcastNotices { get; set; }
        /// <summary>The link check a broadcast button must pass.</summary>
        public Func<string, bool> BroadcastUrlAllowed { get; set; }
        public Action<SupportGate> OnSupportGate { get; set; }
        public Action<int> OnSubscriptionRevision { get; set; }
        public Action<int> OnQuestRevChanged { get; set; }
        public Action<string> OnBypassRev { get; set; }
        public Action<string> OnIpRangesRev { get; set; }
        public Action<bool> OnTrialOffer { get; set; }
        public Action<bool> OnDebugLogChanged { get; set; }
        public Action<CoreLogMode?, int?> OnCoreLogLevers { get; set; }
        public Func<bool> WaitWanted { get; set; }

        /// <summary>Each answer's offer id (null when none), for the promo refresh.</summary>
        public event Action<string> OnOfferId;

        /// <summary>The subscription revision heard last; null before the first answer.</summary>
        public int? SubRev { get; private set; }
        public bool? TrialOffer { get; private set; }
        public bool TrialOfferHeard { get { return TrialOffer.HasValue; } }
        /// <summary>The server's grant for debug log lines; none until the server gives it.</summary>
        public bool DebugLogAllowed { get; private set; }

        /// <summary>A short fingerprint of the access key in use (never the key); empty for none.</summary>
        public static string AccessKeyFingerprint(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            return Sylevik.Core.DeviceId.Hash(key.Trim()).Substring(0, 16);
        }

        public void SetEnabled(bool enabled)
        {
            Enabled = enabled;
        }

        public void SetClientToken(string token)
        {
            lock (_sync) _token = string.IsNullOrEmpty(token) ? null : token;
        }

        public void Start()
        {
            lock (_sync)
            {
                if (_running) { _wake.Set(); return; }
                _running = true;
                int generation = ++_generation;
                new Thread(() => Loop(generation)) { IsBackground = true, Name = "heartbeat" }.Start();
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _running = false;
                _keyPolling = false;
            }
            _wake.Set();
        }

        /// <summary>Beats faster for a while, so a key issued after a payment or trial is seen soon.</summary>
        public void StartKeyPoll(string reason)
        {
            lock (_sync)
            {
                _keyPolling = true;
                _keyPollUntil = unchecked(Environment.TickCount + KeyPollDurationMs);
                _keyPollFrom = SubRev;
            }
            CoreLog.Write("heartbeat key_poll reason=" + (reason ?? "-"));
            _wake.Set();
        }

        /// <summary>One beat now, on the caller's thread; errors are logged, not thrown.</summary>
        public void Beat()
        {
            bool wait = false;
            Func<bool> wanted = WaitWanted;
            try { wait = wanted != null && wanted(); } catch (Exception) { }
            BeatOnce(wait);
        }

        private void Loop(int generation)
        {
            while (_running && generation == Volatile.Read(ref _generation))
            {
                Beat();
                int delayMs;
                lock (_sync)
                {
                    if (_keyPolling && unchecked(Environment.TickCount - _keyPollUntil) >= 0) _keyPolling = false;
                    delayMs = _keyPolling ? KeyPollIntervalMs : _intervalS * 1000;
                }
                _wake.WaitOne(delayMs);
            }
        }

        private void BeatOnce(bool wait)
        {
            // Beats never overlap: a kick during a beat waits for it and then asks again.
            lock (_beatSync)
            {
                string token;
                lock (_sync) token = _token;
                string body;
                try { body = BuildBody(_snapshot == null ? null : _snapshot(), Enabled); }
                catch (Exception ex)
                {
                    CoreLog.Write("heartbeat snapshot_fail " + ex.GetType().Name);
                    return;
                }
                string reply;
                try { reply = Post(body, token, wait); }
                catch (WebException ex)
                {
                    HttpWebResponse resp = ex.Response as HttpWebResponse;
                    if (resp != null) resp.Close();
                    CoreLog.Write("heartbeat fail " + (resp != null ? "http_" + ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture) : ex.Status.ToString()));
                    return;
                }
                catch (Exception ex)
                {
                    CoreLog.Write("heartbeat fail " + ex.GetType().Name);
                    return;
                }
                try { HandleReply(reply, !wait); }
                catch (Exception ex) { CoreLog.Write("heartbeat reply_fail " + ex.GetType().Name); }
            }
        }

        internal static string BuildBody(PulseSnapshot s, bool full)
        {
            s = s ?? new PulseSnapshot();
            Dictionary<string, object> obj = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "state", s.State == PulseState.Connected ? "connected" : s.State == PulseState.Connecting ? "connecting" : "idle" },
                { "sinceS", (double)Math.Max(0, s.SinceSeconds) },
                { "uptimeS", (double)Math.Max(0, s.UptimeSeconds) },
                { "launchSeq", (double)s.LaunchSeq },
            };
            if (full)
            {
                obj["node"] = s.Node;
                obj["upBytes"] = (double)s.SessionUpBytes;
                obj["downBytes"] = (double)s.SessionDownBytes;
                obj["keySource"] = s.KeySource == KeySource.Server ? "server" : s.KeySource == KeySource.Manual ? "manual" : "none";
                obj["keyFp"] = s.KeyFingerprint ?? string.Empty;
            }
            return Json.Serialize(obj);
        }

        private string Post(string body, string token, bool wait)
        {
            string url = _baseUrl + "/app/v1/heartbeat" + (wait ? "?wait=" + WaitSeconds.ToString(CultureInfo.InvariantCulture) : string.Empty);
            HttpWebRequest req = ApiHttp.CreateRequest(url);
            req.Method = "POST";
            int timeout = (wait ? WaitSeconds + 15 : 20) * 1000;
            req.Timeout = timeout;
            req.ReadWriteTimeout = timeout;
            req.Accept = "application/json";
            req.ContentType = "application/json";
            req.UserAgent = _appTag;
            string device = DeviceId;
            if (!string.IsNullOrEmpty(device)) req.Headers["x-hwid"] = device;
            if (!string.IsNullOrEmpty(_appTag)) req.Headers["X-Ion-App"] = _appTag;
            DeviceInfoHeaders.Apply(req);
            if (!string.IsNullOrEmpty(token)) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            req.ContentLength = bytes.Length;
            using (Stream stream = req.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (HttpWebResponse resp = ApiHttp.GetResponse(req))
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>Hands each part of an answer to its callback; a full beat's broadcasts are the whole set.</summary>
        internal void HandleReply(string reply, bool fullBeat)
        {
            Dictionary<string, object> obj = Json.ParseObject(reply);
            int? next = Json.GetNullableInt(obj, "nextS");
            if (next.HasValue) lock (_sync) _intervalS = Math.Max(MinIntervalS, Math.Min(MaxIntervalS, next.Value));

            int? subRev = Json.GetNullableInt(obj, "subRev");
            if (subRev.HasValue)
            {
                int? before = SubRev;
                SubRev = subRev;
                // The key the poll waits for is out once a non-zero revision other than the one
                // at its start is heard.
                lock (_sync)
                    if (_keyPolling && subRev.Value != 0 && subRev != _keyPollFrom) _keyPolling = false;
                // The first number is the baseline; a change (the key issued, a payment settled)
                // is what the program acts on.
                if (before.HasValue && before.Value != subRev.Value) Call(OnSubscriptionRevision, subRev.Value);
            }
            int? questRev = Json.GetNullableInt(obj, "questRev");
            if (questRev.HasValue)
            {
                int? before = _questRev;
                _questRev = questRev;
                if (before.HasValue && before.Value != questRev.Value) Call(OnQuestRevChanged, questRev.Value);
            }
            string bypassRev = Json.GetScalarString(obj, "bypassRev");
            if (bypassRev != null && !string.Equals(bypassRev, _bypassRev, StringComparison.Ordinal))
            {
                _bypassRev = bypassRev;
                Call(OnBypassRev, bypassRev);
            }
            string ipRangesRev = Json.GetScalarString(obj, "ipRangesRev");
            if (ipRangesRev != null && !string.Equals(ipRangesRev, _ipRangesRev, StringComparison.Ordinal))
            {
                _ipRangesRev = ipRangesRev;
                Call(OnIpRangesRev, ipRangesRev);
            }
            bool? trialOffer = Json.GetNullableBool(obj, "trialOffer");
            if (trialOffer.HasValue && trialOffer != TrialOffer)
            {
                // The first word and each change go on; a repeat of the same word does not.
                TrialOffer = trialOffer;
                Call(OnTrialOffer, trialOffer.Value);
            }
            bool? debugLog = Json.GetNullableBool(obj, "debugLog");
            if (debugLog.HasValue && (!_debugHeard || debugLog.Value != DebugLogAllowed))
            {
                _debugHeard = true;
                DebugLogAllowed = debugLog.Value;
                Call(OnDebugLogChanged, debugLog.Value);
            }
            Dictionary<string, object> coreLog = Json.GetObject(obj, "coreLog");
            if (coreLog != null)
            {
                object mode, rate;
                coreLog.TryGetValue("mode", out mode);
                coreLog.TryGetValue("rate", out rate);
                Action<CoreLogMode?, int?> levers = OnCoreLogLevers;
                if (levers != null) Guard(() => levers(CoreLogLevers.ParseMode(mode), CoreLogLevers.ParseRate(rate)));
            }
            Dictionary<string, object> update = Json.GetObject(obj, "update");
            if (update != null && !string.IsNullOrEmpty(Json.GetString(update, "version")))
                Call(OnUpdateFlag, new HeartbeatUpdateFlag { Version = Json.GetString(update, "version"), Mandatory = Json.GetBool(update, "mandatory", false) });
            Dictionary<string, object> notices = Json.GetObject(obj, "notices");
            if (notices != null)
            {
                Call(OnNotices, new HeartbeatNotices
                {
                    SupportUnread = Json.GetNullableInt(notices, "supportUnread"),
                    SupportLastMessageId = Json.GetNullableInt(notices, "supportLastMessageId"),
                    SupportPreview = Json.GetString(notices, "supportPreview"),
                    OfferPending = Json.GetBool(notices, "offerPending", false),
                    OfferCampaignId = Json.GetString(notices, "offerCampaignId"),
                });
            }
            List<object> serviceNotices = List(obj, "serviceNotices");
            if (serviceNotices != null)
            {
                List<ServiceNotice> list = new List<ServiceNotice>();
                foreach (object element in serviceNotices)
                {
                    ServiceNotice n = ServiceNotices.Parse(element);
                    if (n != null) list.Add(n);
                }
                if (list.Count > 0) Call(OnServiceNotices, (IList<ServiceNotice>)list);
            }
            List<object> broadcasts = List(obj, "broadcasts");
            if (broadcasts != null)
            {
                List<BroadcastNotice> list = new List<BroadcastNotice>();
                foreach (object element in broadcasts)
                {
                    BroadcastNotice n = BroadcastNotice.ParseElement(element, BroadcastUrlAllowed);
                    if (n != null) list.Add(n);
                }
                Action<IList<BroadcastNotice>, bool> onBroadcasts = OnBroadcastNotices;
                if (onBroadcasts != null) Guard(() => onBroadcasts(list, fullBeat));
            }
            Dictionary<string, object> gate = Json.GetObject(obj, "supportGate");
            if (gate != null)
                Call(OnSupportGate, SupportGate.Parse(new Dictionary<string, object>(StringComparer.Ordinal) { { "gate", gate } }));
            Action<string> offerId = OnOfferId;
            if (offerId != null) Guard(() => offerId(Json.GetString(obj, "offerId")));
        }

        private static List<object> List(Dictionary<string, object> obj, string key)
        {
            object raw;
            return obj.TryGetValue(key, out raw) ? raw as List<object> : null;
        }

        private static void Call<T>(Action<T> callback, T value)
        {
            if (callback != null) Guard(() => callback(value));
        }

        // One failing callback must not cost the others their part of the answer.
        private static void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) { CoreLog.Write("heartbeat callback_fail " + ex.GetType().Name); }
        }
    }
}
