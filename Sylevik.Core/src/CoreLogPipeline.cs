using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Carries core and tunnel output lines to telemetry under the core log levers: lines that
    /// name programs or the user's own connections are dropped, destinations are masked (unless the
    /// mode is full), link secrets are always blanked, repeats are collapsed and the rest is
    /// budgeted per minute, keeping room for warnings. Ordinary lines wait while telemetry is
    /// backlogged. In stats mode only counts leave, at the end of each run.
    /// </summary>
    public sealed class CoreLogPipeline
    {
        private readonly Action<string> _wire;
        private readonly Func<bool> _debugAllowed;
        private readonly Func<bool> _backlogged;
        private readonly Func<int> _now;
        private readonly object _sync = new object();
        private CoreLogRateLimiter _limiter = new CoreLogRateLimiter(CoreLogLevers.RateDefault);
        private CoreLogRepeatCollapser _collapser = new CoreLogRepeatCollapser();
        private CoreDestinationMasker _masker = new CoreDestinationMasker();
        private List<string> _secrets = new List<string>();
        private CoreLogRunContext _next;
        private CoreLogRunContext _context;
        private long _runId;
        private bool _runOpen;
        private int _lines;
        private int _warnings;
        private int _sent;

        public CoreLogPipeline(Action<string> wire, Func<bool> debugAllowed, Func<bool> backlogged, Func<int> now)
        {
            _wire = wire ?? (line => { });
            _debugAllowed = debugAllowed ?? (() => false);
            _backlogged = backlogged ?? (() => false);
            _now = now ?? (() => Environment.TickCount);
        }

        /// <summary>The context of the run about to start; it takes effect with the run's first line.</summary>
        public void PrepareRun(CoreLogRunContext context)
        {
            lock (_sync) _next = context;
        }

        public void OnXrayLine(long runId, string line)
        {
            lock (_sync)
            {
                // Lines of an older run arriving late are not mixed into the current one.
                if (runId < _runId) return;
                if (runId > _runId || !_runOpen) OpenRun(runId);
                Handle(line, CoreLogSource.Xray);
            }
        }

        public void OnTunLine(string line)
        {
            lock (_sync)
            {
                if (!_runOpen) OpenRun(_runId);
                Handle(line, CoreLogSource.Tun);
            }
        }

        /// <summary>Sends the reports of windows that have closed (drops, collapsed repeats).</summary>
        public void Tick()
        {
            List<string> reports;
            lock (_sync) reports = TakeReports(false);
            Send(reports);
        }

        /// <summary>Closes the run: open windows are reported and, in stats mode, the counts go out.</summary>
        public void EndRun(long runId)
        {
            List<string> reports;
            lock (_sync)
            {
                if (runId != _runId || !_runOpen) return;
                reports = TakeReports(true);
                CoreLogMode mode = CoreLogLevers.Mode;
                if (CoreLogLevers.SendsStats(mode) && _debugAllowed())
                {
                    reports.Add("core_log_stats lines=" + _lines.ToString(CultureInfo.InvariantCulture)
                        + " warn=" + _warnings.ToString(CultureInfo.InvariantCulture)
                        + " sent=" + _sent.ToString(CultureInfo.InvariantCulture)
                        + " mode=" + CoreLogLevers.WireName(mode)
                        + (_context != null && !string.IsNullOrEmpty(_context.Variant) ? " variant=" + _context.Variant : string.Empty));
                }
                _runOpen = false;
            }
            Send(reports);
        }

        // Caller holds _sync.
        private void OpenRun(long runId)
        {
            _runId = runId;
            _runOpen = true;
            _context = _next;
            _next = null;
            _lines = 0;
            _warnings = 0;
            _sent = 0;
            _limiter = new CoreLogRateLimiter(CoreLogLevers.RatePerMinute);
            _collapser = new CoreLogRepeatCollapser();
            _masker = new CoreDestinationMasker(_context == null ? null : _context.KeepHosts, _context == null ? null : _context.KeepIps);
            _secrets = new List<string>();
            if (_context != null && _context.Secrets != null)
                foreach (string s in _context.Secrets)
                    if (!string.IsNullOrEmpty(s) && s.Length >= 4) _secrets.Add(s);
        }

        // Caller holds _sync.
        private void Handle(string raw, CoreLogSource source)
        {
            CoreLogLine line = CoreLogLine.Parse(raw, source);
            if (line == null) return;
            _lines++;
            if (line.IsWarnOrWorse) _warnings++;
            CoreLogMode mode = CoreLogLevers.Mode;
            if (mode == CoreLogMode.Off || mode == CoreLogMode.Stats || !_debugAllowed()) return;
            string text = line.Text;
            // Lines about the user's programs and own connections never leave the machine.
            if (CoreLogLineFilters.IsProgramInventoryText(text) || CoreLogLineFilters.IsSourceOnlyConnectionText(text)
                || CoreLogLineFilters.IsHttpProxyRequestText(text)) return;
            int now = _now();
            if (!_collapser.Admit(CoreLogRepeatCollapser.KindOf(line), now)) return;
            bool severe = line.IsWarnOrWorse;
            if (!severe && _backlogged())
            {
                _limiter.HoldBack(now);
                return;
            }
            _limiter.PerMinute = CoreLogLevers.RatePerMinute;
            if (!_limiter.Admit(now, severe)) return;
            foreach (string secret in _secrets) text = text.Replace(secret, "<secret>");
            text = mode == CoreLogMode.Full ? CoreDestinationMasker.MaskUserProfilePath(text) : _masker.Mask(text);
            _sent++;
            _wire("core_log " + (source == CoreLogSource.Tun ? "tun" : "xray") + " " + line.Level + " " + text);
        }

        // Caller holds _sync.
        private List<string> TakeReports(bool flush)
        {
            int now = _now();
            List<string> reports = new List<string>(_collapser.TakeReports(now, flush));
            string dropped = _limiter.TakeDropReport(now, flush);
            if (dropped != null) reports.Add(dropped);
            return reports;
        }

        private void Send(List<string> lines)
        {
            foreach (string line in lines)
            {
                try { _wire(line); }
                catch (Exception) { }
            }
        }
    }
}
