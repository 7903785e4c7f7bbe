using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sylevik.Core
{
    /// <summary>
    /// The in-process push path of the app log: each line the log writes with a wire copy is
    /// cleaned of secrets and handed to telemetry, while the heartbeat allows it. Lines are budgeted
    /// per minute, with a much smaller budget while a reconnect loop runs, so a loop cannot flood
    /// the upload. Best effort: nothing here ever throws into the log writer.
    /// </summary>
    public static class AppLogStream
    {
        public const int WindowMs = 60000;
        public const int LinesPerMinute = 240;
        public const int LoopLinesPerMinute = 30;
        // A burst of pushed lines asks the uploader to send them instead of waiting for its timer.
        public const int FlushEveryLines = 50;

        private static readonly object Sync = new object();
        private static Action<string> _sink;
        private static Func<bool> _allowed;
        private static Action _flush;
        private static bool _loopThrottle;
        private static bool _windowOpen;
        private static int _windowStart;
        private static int _sentInWindow;
        private static int _dropped;
        private static int _sinceFlush;
        [ThreadStatic] private static bool _publishing;

        private static readonly Regex ProxyLink = new Regex(
            @"\b(?:vless|vmess|trojan|ss|hysteria2|hy2|tuic)://\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Email = new Regex(
            @"[\w.+\-]+@[\w\-]+(?:\.[\w\-]+)+", RegexOptions.Compiled);
        private static readonly Regex Uuid = new Regex(
            @"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b", RegexOptions.Compiled);
        private static readonly Regex Bearer = new Regex(
            @"\bBearer\s+\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex SecretParam = new Regex(
            @"\b(token|access_token|key|pbk|sid|password|pass|secret|sig|code|uuid)=[^&\s""]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex LongToken = new Regex(
            @"[A-Za-z0-9_\-+/]{40,}={0,2}", RegexOptions.Compiled);

        public static void Configure(Action<string> sink, Func<bool> allowed, Action flush)
        {
            lock (Sync)
            {
                _sink = sink;
                _allowed = allowed;
                _flush = flush;
            }
        }

        /// <summary>While a reconnect loop runs, the per-minute budget drops to LoopLinesPerMinute.</summary>
        public static void SetLoopThrottle(bool on)
        {
            lock (Sync) _loopThrottle = on;
        }

        /// <summary>Pushes one wire line. Null means the line is for the local log only.</summary>
        public static void Publish(string wire)
        {
            if (wire == null || _publishing) return;
            // The sink may log itself; the flag keeps that from coming back here.
            _publishing = true;
            try
            {
                Action<string> sink;
                Func<bool> allowed;
                Action flush = null;
                string dropReport;
                lock (Sync)
                {
                    sink = _sink;
                    allowed = _allowed;
                    if (sink == null) return;
                }
                if (allowed != null && !allowed()) return;
                lock (Sync)
                {
                    if (!Admit(Environment.TickCount, out dropReport)) return;
                    if (++_sinceFlush >= FlushEveryLines)
                    {
                        _sinceFlush = 0;
                        flush = _flush;
                    }
                }
                if (dropReport != null) sink(dropReport);
                sink(SanitizeForWire(wire));
                if (flush != null) flush();
            }
            catch (Exception)
            {
            }
            finally
            {
                _publishing = false;
            }
        }

        /// <summary>
        /// Sends lines the user asked for (the log tail from the support chat): cleaned like every
        /// wire line but outside the per-minute budget. Returns how many were handed on.
        /// </summary>
        public static int PublishManual(List<string> lines, Action<string> send)
        {
            if (lines == null || send == null) return 0;
            int sent = 0;
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line)) continue;
                send(SanitizeForWire(line));
                sent++;
            }
            return sent;
        }

        /// <summary>Masks links, account ids, addresses of mail, tokens and user folders.</summary>
        public static string SanitizeForWire(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            string s = ProxyLink.Replace(text, "<link>");
            s = Bearer.Replace(s, "Bearer <token>");
            s = SecretParam.Replace(s, m => m.Groups[1].Value + "=<redacted>");
            s = Email.Replace(s, "<email>");
            s = Uuid.Replace(s, "<uuid>");
            s = LongToken.Replace(s, "<secret>");
            return CoreDestinationMasker.MaskUserProfilePath(s);
        }

        // Caller holds Sync.
        private static bool Admit(int now, out string dropReport)
        {
            dropReport = null;
            if (!_windowOpen || unchecked(now - _windowStart) >= WindowMs || unchecked(now - _windowStart) < 0)
            {
                if (_dropped > 0)
                    dropReport = "app_log_dropped n=" + _dropped.ToString(CultureInfo.InvariantCulture)
                        + " win_s=" + (WindowMs / 1000).ToString(CultureInfo.InvariantCulture);
                _windowOpen = true;
                _windowStart = now;
                _sentInWindow = 0;
                _dropped = 0;
            }
            int budget = _loopThrottle ? LoopLinesPerMinute : LinesPerMinute;
            if (_sentInWindow >= budget)
            {
                _dropped++;
                return false;
            }
            _sentInWindow++;
            return true;
        }

        internal static void Reset()
        {
            lock (Sync)
            {
                _sink = null;
                _allowed = null;
                _flush = null;
                _loopThrottle = false;
                _windowOpen = false;
                _sentInWindow = 0;
                _dropped = 0;
                _sinceFlush = 0;
            }
        }
    }
}
