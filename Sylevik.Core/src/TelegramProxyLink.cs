/*
 * Builds and checks loopback Telegram SOCKS links and formats the outcome of adding one, and
 * remembers which forwarder port the own @proxy link uses across restarts. TelegramProxyRestore
 * picks the startup port from ITelegramProxyMemory: a saved port in the forwarder range, or else
 * the forwarder's first port during a short run of probe starts. It keeps a remembered port only
 * after an opened or open_failed link result, or after the first SOCKS request on a probe port.
 * Every memory read or write is wrapped, so a storage failure costs at most the remembered port
 * and is logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>Builds ONLY a loopback Telegram tg://socks link.</summary>
    public static class TelegramProxyLink
    {
        public const string Scheme = "tg";
        public const string Server = "127.0.0.1";
        public const string ResultOpened = "opened";
        public const string ResultNoTelegram = "no_telegram";
        public const string ResultOpenFailed = "open_failed";
        public const string ResultListenerDown = "listener_down";
        private const string Prefix = Scheme + "://";
        /// <summary>
        /// Upper bound for IsAccepted; longer strings are refused before any parsing.
        /// </summary>
        private const int MaxLength = 256;
        public const int ConnectWaitMs = 60000;
        public const int ConnectPollMs = 250;

        /// <summary>Builds the link: fixed loopback address plus a numeric port.</summary>
        public static string Build(int port)
        {
            if (port <= 0 || port > ushort.MaxValue) throw new ArgumentOutOfRangeException("port");
            return Prefix + "socks?server=" + Server + "&port=" + port.ToString(CultureInfo.InvariantCulture);
        }

        public static bool IsAccepted(string url)
        {
            if (string.IsNullOrEmpty(url) || url.Length > MaxLength) return false;
            if (!url.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
            foreach (char c in url)
            {
                // Rejects control chars and anything above '~', so the link cannot carry non-ASCII
                // text or characters that could break out of a quoted argument.
                if (c < 0x20 || c == '"' || c == '\'' || c == ' ' || c > 0x7E) return false;
            }
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            return string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Event fields describing the outcome of adding the proxy link.</summary>
        public static Dictionary<string, string> EventData(
            string result, int port, bool autostart, bool autoconnect,
            bool autostartFailed, bool connectedFirst, bool vpnConnected)
        {
            // Ordinal keys; the values mirror LogLine exactly: null result becomes empty, a
            // negative port becomes 0, and each flag is "1" or "0".
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "result", result ?? string.Empty },
                { "port", (port < 0 ? 0 : port).ToString(CultureInfo.InvariantCulture) },
                { "autostart", autostart ? "1" : "0" },
                { "autoconnect", autoconnect ? "1" : "0" },
                { "autostart_failed", autostartFailed ? "1" : "0" },
                { "connected_first", connectedFirst ? "1" : "0" },
                { "vpn_connected", vpnConnected ? "1" : "0" },
            };
        }

        /// <summary>
        /// Same fields and encoding as EventData, as one space-separated key=value line starting
        /// with "tg_proxy_add".
        /// </summary>
        public static string LogLine(
            string result, int port, bool autostart, bool autoconnect,
            bool autostartFailed, bool connectedFirst, bool vpnConnected)
        {
            return "tg_proxy_add result=" + (result ?? string.Empty)
                + " port=" + (port < 0 ? 0 : port).ToString(CultureInfo.InvariantCulture)
                + " autostart=" + (autostart ? "1" : "0")
                + " autoconnect=" + (autoconnect ? "1" : "0")
                + " autostart_failed=" + (autostartFailed ? "1" : "0")
                + " connected_first=" + (connectedFirst ? "1" : "0")
                + " vpn_connected=" + (vpnConnected ? "1" : "0");
        }
    }

    /// <summary>Keeps one own @proxy port across restarts and retries only a dead own listener.</summary>
    public sealed class TelegramProxyRestore
    {
        public const string SourceClick = "click";
        public const string SourceStartup = "startup";
        public const string SourceRestore = "restore";
        public const string SourceProbe = "probe";
        public const int ProbeStarts = 5;
        /// <summary>
        /// Persistent store for the remembered port, the probe counter and whether Telegram was
        /// seen; required, so the constructor rejects null.
        /// </summary>
        private readonly ITelegramProxyMemory _memory;
        /// <summary>
        /// Optional log sink; Log swallows its exceptions.
        /// </summary>
        private readonly Action<string> _log;
        /// <summary>
        /// Port chosen by PortForStartup; stays 0 when nothing was chosen, which keeps NoteStartup
        /// from arming a retry.
        /// </summary>
        private int _port;
        private string _source;
        /// <summary>
        /// Set by NoteStartup and consumed once by TakeRetry.
        /// </summary>
        private bool _retryArmed;
        /// <summary>
        /// 1 while a probe port is waiting for its first SOCKS request; an int so
        /// Interlocked.Exchange can clear it exactly once.
        /// </summary>
        private int _probing;

        public TelegramProxyRestore(ITelegramProxyMemory memory, Action<string> log)
        {
            if (memory == null) throw new ArgumentNullException("memory");
            _memory = memory;
            _log = log;
        }

        public string StartupSource
        {
            // Before PortForStartup picks a port this reports "startup"; afterwards it is
            // "startup" or "probe".
            get { return _source ?? SourceStartup; }
        }

        /// <summary>Reuses only a port from the forwarder's own candidate range.</summary>
        public static bool IsRestorablePort(int port)
        {
            // With BasePort 21080 and PortCount 10 this accepts 21080 to 21089 only.
            return port >= TelegramSocksForwarder.BasePort
                && port < TelegramSocksForwarder.BasePort + TelegramSocksForwarder.PortCount;
        }

        /// <summary>Only a small result set proves this port came from our real @proxy action.</summary>
        public static bool ShouldRemember(string result)
        {
            // Ordinal match, so null or any other result string never causes a port to be
            // remembered.
            return string.Equals(result, TelegramProxyLink.ResultOpened, StringComparison.Ordinal)
                || string.Equals(result, TelegramProxyLink.ResultOpenFailed, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the port to bind at startup, or 0 to let the forwarder scan its candidates: a
        /// failed memory read gives 0, a stored 0 falls through to the probe path, and an
        /// out-of-range stored port is logged and skipped.
        /// </summary>
        public int PortForStartup()
        {
            int saved;
            try { saved = _memory.Port; }
            catch (Exception error)
            {
                Log("tg_proxy_memory_fail op=read " + error.GetType().Name);
                return 0;
            }
            if (saved == 0) return PortForProbe();
            if (!IsRestorablePort(saved))
            {
                Log("tg_proxy_restore_skip bad_port=" + saved.ToString(CultureInfo.InvariantCulture));
                return 0;
            }
            _port = saved;
            _source = SourceStartup;
            return saved;
        }

        /// <summary>
        /// A negative ProbeLeft means the counter was never written; it is then seeded with 5 if
        /// Telegram has been seen, else 0. Example: unset and seen gives 5, then 4 is written and
        /// 21080 is returned; a stored 1 writes 0 but still probes this one time.
        /// </summary>
        private int PortForProbe()
        {
            int left;
            bool present;
            try
            {
                left = _memory.ProbeLeft;
                present = left >= 0;
                if (!present) left = _memory.TelegramSeen ? ProbeStarts : 0;
            }
            catch (Exception error)
            {
                Log("tg_proxy_memory_fail op=read " + error.GetType().Name);
                return 0;
            }
            if (left <= 0)
            {
                // Persists the zero only when the counter was absent, so later startups stop
                // consulting TelegramSeen.
                if (!present) TryWriteProbeLeft(0);
                return 0;
            }
            // Clamps an oversized stored counter to ProbeStarts before spending one start, e.g. 9
            // becomes 4.
            left = Math.Min(left, ProbeStarts) - 1;
            // The decrement must be saved before probing; if it cannot be, the probe is skipped so
            // a failing store cannot grant endless probes.
            if (!TryWriteProbeLeft(left)) return 0;
            _port = TelegramSocksForwarder.BasePort;
            _source = SourceProbe;
            Thread.VolatileWrite(ref _probing, 1);
            Log("tg_proxy_probe left=" + left.ToString(CultureInfo.InvariantCulture));
            return _port;
        }

        private bool TryWriteProbeLeft(int left)
        {
            try
            {
                _memory.ProbeLeft = left;
                return true;
            }
            catch (Exception error)
            {
                Log("tg_proxy_memory_fail op=write " + error.GetType().Name);
                return false;
            }
        }

        /// <summary>First valid SOCKS request on the one probe port makes that port the memory.</summary>
        public void NoteProbeHit(int port)
        {
            // One-shot: only the first hit after a probe start clears the flag and may write, and
            // only for a port in the forwarder range.
            if (Interlocked.Exchange(ref _probing, 0) == 0 || !IsRestorablePort(port)) return;
            // An already remembered port wins over the probe; a failed read is ignored and the
            // write below is still attempted.
            try { if (_memory.Port != 0) return; }
            catch (Exception) { }
            try
            {
                _memory.Port = port;
                Log("tg_proxy_remember port=" + port.ToString(CultureInfo.InvariantCulture) + " source=probe");
            }
            catch (Exception error) { Log("tg_proxy_memory_fail op=write " + error.GetType().Name); }
        }

        public void NoteStartup(TelegramListenResult result)
        {
            // Busy may be a remembered listener that outlived a quit mode, or an
            // older instance recovering now; neither case justifies a port hunt.
            _retryArmed = _port > 0 && result == TelegramListenResult.Busy;
        }

        /// <summary>
        /// Returns the chosen port once, only if the retry was armed and the listener is still
        /// down; every later call returns 0.
        /// </summary>
        public int TakeRetry(bool listening)
        {
            if (!_retryArmed) return 0;
            _retryArmed = false;
            // A healthy listener is kept; its sessions follow the live core port instead.
            return listening ? 0 : _port;
        }

        /// <summary>Remembers the port after the proxy link was opened or its opening was attempted.</summary>
        public void NoteAddResult(string result, int port)
        {
            // Skips results that do not prove a real link attempt and ports outside 21080 to
            // 21089.
            if (!ShouldRemember(result) || !IsRestorablePort(port)) return;
            // Avoids rewriting an unchanged port; a failed read is ignored so the write is still
            // tried.
            try { if (_memory.Port == port) return; } catch (Exception) { }
            try
            {
                _memory.Port = port;
                Log("tg_proxy_remember port=" + port.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception error) { Log("tg_proxy_memory_fail op=write " + error.GetType().Name); }
        }

        private void Log(string line)
        {
            // Copies the delegate once so a concurrent change cannot null it between check and
            // call.
            Action<string> write = _log;
            if (write == null) return;
            try { write(line); }
            catch (Exception) { }
        }
    }
}
