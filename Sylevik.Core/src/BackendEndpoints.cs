using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The switcher between the backend's hosts. Every API address on a built-in host is sent to
    /// <see cref="ActiveHost"/> (<see cref="ApiHttp.CreateRequest"/>). Repeated failures to reach
    /// the active host move to the next one; while a fallback is active the primary is probed now
    /// and then (<see cref="ShouldProbePrimary"/>, <see cref="ApiHttp.ProbePrimaryEndpoint"/>) and
    /// taken back as soon as it answers. The chosen host is handed to <see cref="Persist"/>, and
    /// <see cref="Restore"/> takes it back at the next start.
    /// </summary>
    public sealed class BackendEndpoints
    {
        /// <summary>The backend's hosts, primary first. The clients' own default host is the fallback.</summary>
        public static readonly ReadOnlyCollection<string> BuiltInHosts =
            new ReadOnlyCollection<string>(new[] { "backend.example", "sylevik.example" });

        /// <summary>Failures in a row on the active host before the next host is taken.</summary>
        public const int FailuresBeforeSwitch = 2;

        /// <summary>How often the primary is probed while a fallback is active.</summary>
        public const int PrimaryProbeIntervalMs = 5 * 60 * 1000;

        public static BackendEndpoints Instance { get; } = new BackendEndpoints();

        private readonly object _sync = new object();
        private int _activeIndex;
        private int _failures;
        private DateTime _lastProbeUtc = DateTime.MinValue;

        /// <summary>Log line sink (the App hands in AppLog.Write).</summary>
        public Action<string> Log { get; set; }

        /// <summary>Called with the host after every switch, to save it.</summary>
        public Action<string> Persist { get; set; }

        /// <summary>Telemetry sink: event type and its data.</summary>
        public Action<string, Dictionary<string, string>> Telemetry { get; set; }

        /// <summary>Index of the active host in <see cref="BuiltInHosts"/>; 0 is the primary.</summary>
        public int ActiveIndex { get { lock (_sync) return _activeIndex; } }

        public string ActiveHost { get { return BuiltInHosts[ActiveIndex]; } }

        /// <summary>Index of a built-in host; -1 for any other host.</summary>
        public static int IndexOf(string host)
        {
            if (string.IsNullOrEmpty(host)) return -1;
            for (int i = 0; i < BuiltInHosts.Count; i++)
            {
                if (string.Equals(BuiltInHosts[i], host.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>Takes back the saved host. An empty or unknown host leaves the primary.</summary>
        public void Restore(string savedHost)
        {
            int index = IndexOf(savedHost);
            if (index < 0)
            {
                if (!string.IsNullOrEmpty(savedHost)) Write("backend restore ignored: unknown host");
                return;
            }
            lock (_sync)
            {
                _activeIndex = index;
                _failures = 0;
            }
            if (index != 0) Write("backend restore host#" + index.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Notes that <paramref name="host"/> could not be reached. Only failures of the active
        /// host count; after <see cref="FailuresBeforeSwitch"/> in a row the next host is taken.
        /// </summary>
        public void NoteFailure(string host, string reason)
        {
            int from, to;
            lock (_sync)
            {
                if (IndexOf(host) != _activeIndex) return;
                _failures++;
                if (_failures < FailuresBeforeSwitch) return;
                from = _activeIndex;
                to = (_activeIndex + 1) % BuiltInHosts.Count;
                _activeIndex = to;
                _failures = 0;
            }
            Switched(from, to, reason);
        }

        /// <summary>An answer came from <paramref name="host"/>: its failure count starts again.</summary>
        public void NoteSuccess(string host)
        {
            lock (_sync)
            {
                if (IndexOf(host) == _activeIndex) _failures = 0;
            }
        }

        /// <summary>A fallback is active and the last probe of the primary is long enough ago.</summary>
        public bool ShouldProbePrimary()
        {
            lock (_sync)
            {
                return _activeIndex != 0 && (DateTime.UtcNow - _lastProbeUtc).TotalMilliseconds >= PrimaryProbeIntervalMs;
            }
        }

        /// <summary>Records a probe of the primary; an answer switches back to it.</summary>
        public void NotePrimaryProbe(bool answered)
        {
            int from;
            lock (_sync)
            {
                _lastProbeUtc = DateTime.UtcNow;
                if (!answered || _activeIndex == 0) return;
                from = _activeIndex;
                _activeIndex = 0;
                _failures = 0;
            }
            Switched(from, 0, "primary_back");
        }

        /// <summary>Replaces every built-in host name in <paramref name="text"/> by <c>host#N</c>, for logs.</summary>
        public static string RedactHosts(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            for (int i = 0; i < BuiltInHosts.Count; i++)
            {
                string host = BuiltInHosts[i];
                int at;
                while ((at = text.IndexOf(host, StringComparison.OrdinalIgnoreCase)) >= 0)
                    text = text.Substring(0, at) + "host#" + i.ToString(CultureInfo.InvariantCulture) + text.Substring(at + host.Length);
            }
            return text;
        }

        private void Switched(int from, int to, string reason)
        {
            string fromText = from.ToString(CultureInfo.InvariantCulture);
            string toText = to.ToString(CultureInfo.InvariantCulture);
            Write("backend switch host#" + fromText + " -> host#" + toText + " reason=" + (reason ?? "unknown"));
            try { Persist?.Invoke(BuiltInHosts[to]); }
            catch (Exception ex) { Write("backend persist failed " + ex.GetType().Name); }
            try
            {
                Telemetry?.Invoke("backend_switch", new Dictionary<string, string>
                {
                    { "from", fromText },
                    { "to", toText },
                    { "reason", reason ?? "unknown" },
                });
            }
            catch (Exception) { }
        }

        private void Write(string line)
        {
            try { Log?.Invoke(line); }
            catch (Exception) { }
        }
    }
}
