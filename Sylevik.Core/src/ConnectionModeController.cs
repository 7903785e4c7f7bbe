/*
 * Switches the machine between a full VPN tunnel and a browser-only system-proxy mode, and falls
 * back to the proxy whenever any tunnel step fails. Activate, Deactivate, RestoreLeftovers and the
 * tunnel-exit handler all take one lock. They share the tun process, the route backup, a bypass
 * snapshot file and the mode flags. A tunnel activation waits for the core's local SOCKS port,
 * turns the proxy off, prepares routes, adds host routes that keep chosen sites outside the
 * tunnel, starts the tun process, waits for its adapter and attaches routes to it; teardown undoes
 * this from the snapshot and the route backup. The static port-wait methods connect to a loopback
 * TCP port on background threads, so a connect that hangs cannot hold the caller past its budget.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Sylevik.Core
{
    public sealed class ConnectionModeController : IDisposable
    {
        public const int CoreReadyTimeoutMs = 30000;
        public const int AdapterTimeoutMs = 15000;
        /// <summary>
        /// Wall-clock budget for resolving and adding bypass routes. Once it has passed, the
        /// remaining sites are skipped and the user gets a warning.
        /// </summary>
        public const int BypassStepBudgetMs = 8000;
        /// <summary>
        /// Checked before each site, not before each address, so a site that resolves to several
        /// addresses can push the count past this cap.
        /// </summary>
        public const int MaxBypassRoutes = 128;
        public const string WintunDllName = "wintun.dll";
        public const string BypassSnapshotName = "tunnel-bypass.txt";
        public const int LocalPortProbeTimeoutMs = 5000;
        /// <summary>
        /// Extra time past the caller's timeout after which a wait is reported as hung, e.g. a
        /// 30000 ms timeout is hung at 60000 ms.
        /// </summary>
        public const int LocalPortWaitHungGraceMs = 30000;
        /// <summary>
        /// A probe thread that has not returned within its own timeout plus this grace is treated
        /// as stuck, so 5000 + 5000 = 10000 ms by default.
        /// </summary>
        public const int LocalPortProbeStuckGraceMs = 5000;
        /// <summary>
        /// Used by the confirm probe that runs when a probe is stuck but the core says it has
        /// started; the grace is added to its wait.
        /// </summary>
        public const int LocalPortConfirmProbeTimeoutMs = 3000;
        public const int LocalPortConfirmProbeGraceMs = 1000;

        private readonly string _tunExePath;
        private readonly string _tunLogPath;
        private readonly string _bypassSnapshotPath;
        private readonly SystemProxy _proxy;
        private readonly NetworkRoutes _routes;
        private readonly object _sync = new object();
        private readonly TunProcess _tun = new TunProcess();
        /// <summary>
        /// Volatile so Effective and IsTunnelUp can be read without taking _sync.
        /// </summary>
        private volatile ConnectionMode _effective;
        private volatile bool _tunnelUp;
        private volatile bool _disposed;
        /// <summary>
        /// Set when RestoreLeftovers kills an orphaned tun process, and consumed once by
        /// WaitForOrphanRelease.
        /// </summary>
        private DateTime? _orphanKilledAt;
        private LocalPortPair _ports;

        public ConnectionModeController(string tunExePath, string tunLogPath,
            SystemProxy systemProxy = null, NetworkRoutes routes = null,
            string bypassSnapshotPath = null)
        {
            // An empty string is rejected with ArgumentNullException, the same as null.
            if (string.IsNullOrEmpty(tunExePath)) throw new ArgumentNullException("tunExePath");
            if (string.IsNullOrEmpty(tunLogPath)) throw new ArgumentNullException("tunLogPath");
            _tunExePath = tunExePath;
            _tunLogPath = tunLogPath;
            _proxy = systemProxy ?? new SystemProxy(null);
            _routes = routes ?? new NetworkRoutes(null);
            _bypassSnapshotPath = bypassSnapshotPath ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Sylevik", BypassSnapshotName);
            // Lets an unrequested exit of the tun process tear the tunnel down and raise
            // TunnelLost.
            _tun.Exited += OnTunExited;
            Ports = LocalPortPicker.Default;
        }

        public Action<string> Log { get; set; }

        public LocalPortPair Ports
        {
            get { return _ports; }
            // Null falls back to the default pair, so Ports is never null.
            set { _ports = value ?? LocalPortPicker.Default; }
        }

        /// <summary>
        /// Passed as keepWaiting to every port wait here. Returning false ends the wait as
        /// ProcessGone; null means the wait runs its full timeout.
        /// </summary>
        public Func<bool> CoreIsAlive { get; set; }

        /// <summary>
        /// Raised outside the lock with a fixed message, only after an unrequested tun exit while
        /// the tunnel was up.
        /// </summary>
        public event Action<string> TunnelLost;

        public ConnectionMode Effective { get { return _effective; } }

        public bool IsTunnelUp { get { return _tunnelUp; } }

        /// <summary>
        /// Any requested mode other than FullTunnel is handled as browser-only. The result carries
        /// the requested mode, the mode in effect, a failure text (null on success) and the
        /// collected warnings.
        /// </summary>
        public ModeActivation Activate(ConnectionMode requested, string serverHost,
            BypassRules rules)
        {
            var warnings = new List<string>();
            lock (_sync)
            {
                if (requested == ConnectionMode.FullTunnel)
                {
                    // A tunnel left by a previous full-tunnel activation is torn down first.
                    if (_tunnelUp) TearDownTunnel(warnings);
                    // Returns null on success; otherwise it returns a user-facing reason that
                    // becomes part of the fallback message.
                    string failure = TryActivateTunnel(serverHost, rules, warnings);
                    if (failure == null)
                    {
                        _effective = ConnectionMode.FullTunnel;
                        _tunnelUp = true;
                        Write("mode_active full_tunnel");
                        return new ModeActivation(requested, ConnectionMode.FullTunnel,
                            null, warnings);
                    }
                    Write("mode_fallback " + failure);
                    // Removes whatever the failed attempt left behind, such as bypass routes,
                    // prepared routes or a started process, before the proxy is turned on.
                    TearDownTunnel(warnings);
                    ActivateProxy(rules, warnings);
                    _effective = ConnectionMode.BrowserOnly;
                    return new ModeActivation(requested, ConnectionMode.BrowserOnly,
                        "Включён режим «" + ConnectionModes.Title(ConnectionMode.BrowserOnly) +
                            "»: " + failure, warnings);
                }

                // Always runs, so a tunnel from an earlier activation never stays up next to the
                // proxy.
                TearDownTunnel(warnings);
                ActivateProxy(rules, warnings);
                _effective = ConnectionMode.BrowserOnly;
                Write("mode_active browser_only");
                return new ModeActivation(requested, ConnectionMode.BrowserOnly, null, warnings);
            }
        }

        private string TryActivateTunnel(string serverHost, BypassRules rules, IList<string> warnings)
        {
            // Checks run cheapest first, and each one returns its reason without touching the
            // network configuration.
            if (string.IsNullOrEmpty(serverHost)) return "не известен адрес сервера";
            if (!File.Exists(_tunExePath)) return "рядом с приложением не хватает файлов";
            if (!File.Exists(Path.Combine(
                Path.GetDirectoryName(_tunExePath) ?? string.Empty, WintunDllName)))
                return "не установлен драйвер сетевого адаптера";

            // The tun process is started with Ports.Socks, so the core must already listen there.
            // CoreIsAlive can cut this wait short.
            if (!WaitForLocalPort(Ports.Socks, CoreReadyTimeoutMs, CoreIsAlive))
                return "ядро не успело запуститься";

            try
            {
                // A false result or an exception only adds a warning. The tunnel is still
                // attempted.
                if (_proxy.EnsureOff()) Write("proxy_off_before_tunnel");
                else
                {
                    Write("proxy_off_before_tunnel_failed");
                    warnings.Add("Не удалось выключить системный прокси — страницы в браузере могут не открываться.");
                }
            }
            catch (Exception ex) { warnings.Add("Не удалось выключить системный прокси: " + ex.Message); }

            // TickCount readings are used only for the timing log lines; step is reset after each
            // stage and total spans the whole sequence.
            int total = Environment.TickCount, step = total;
            TunnelPlan plan;
            try { plan = _routes.Prepare(serverHost); }
            catch (NetworkRoutesException ex)
            {
                Write("routes_prepare_fail " + ex.Message);
                return "не удалось настроить маршруты";
            }
            // Picks up warnings that Prepare left in _routes.Warnings, without duplicates.
            CollectWarnings(warnings);

            AddBypassRoutes(rules, plan, warnings);
            Write("tun_timing prepare+bypass " + (Environment.TickCount - step) + " мс"); step = Environment.TickCount;

            // Must come before Start so a freshly killed orphan has time to release its resources.
            WaitForOrphanRelease();
            try { _tun.Start(_tunExePath, _tunLogPath, Ports.Socks); }
            catch (Exception ex)
            {
                Write("tun_start_fail " + ex.GetType().Name + ": " + ex.Message);
                return "не удалось включить этот режим";
            }
            Write("tun_timing core_start " + (Environment.TickCount - step) + " мс"); step = Environment.TickCount;

            int interfaceIndex;
            if (!_tun.WaitForAdapter(AdapterTimeoutMs, out interfaceIndex))
            {
                // The last 2048 log characters go through Shorten, so the log line holds at most
                // the final 300 of them.
                Write("tun_adapter_fail " + Shorten(TunProcess.ReadLogTail(_tunLogPath, 2048)));
                return "не удалось поднять сетевой адаптер";
            }
            Write("tun_timing adapter_ready " + (Environment.TickCount - step) +
                " мс (if=" + interfaceIndex + ")");
            step = Environment.TickCount;

            // Attach gets the epoch from the plan that Prepare returned.
            try { _routes.Attach(interfaceIndex, plan.Epoch); }
            catch (NetworkRoutesException ex)
            {
                Write("routes_attach_fail " + ex.Message);
                return "не удалось направить в VPN весь трафик";
            }
            Write("tun_timing attach " + (Environment.TickCount - step) +
                " мс [" + _routes.LastAttachTimings + "]; всего " + (Environment.TickCount - total) + " мс");
            CollectWarnings(warnings);
            return null;
        }

        /// <summary>
        /// Sleeps out the rest of a 2500 ms window after an orphan kill. For example, a kill 1000
        /// ms ago gives a 1500 ms sleep. The field is cleared first, so only the next activation
        /// waits. If the clock went backwards, left exceeds 2500 and no sleep happens.
        /// </summary>
        private void WaitForOrphanRelease()
        {
            if (_orphanKilledAt == null) return;
            int left = 2500 -
                (int)(DateTime.UtcNow - _orphanKilledAt.Value).TotalMilliseconds;
            _orphanKilledAt = null;
            if (left > 0 && left <= 2500) Thread.Sleep(left);
        }

        /// <summary>
        /// The proxy is enabled even when the core's HTTP port never opened; that case only adds a
        /// warning.
        /// </summary>
        private void ActivateProxy(BypassRules rules, IList<string> warnings)
        {
            if (!WaitForLocalPort(Ports.Http, CoreReadyTimeoutMs, CoreIsAlive))
                warnings.Add("Ядро не открыло локальный порт за отведённое время.");
            try
            {
                _proxy.HttpPort = Ports.Http;
                _proxy.Enable(rules);
            }
            catch (Exception ex)
            {
                warnings.Add("Не удалось включить системный прокси: " + ex.Message);
                Write("proxy_enable_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Tears down any tunnel, then turns the proxy off. Effective is reset to BrowserOnly, and
        /// failures come back as warnings rather than exceptions.
        /// </summary>
        public IList<string> Deactivate()
        {
            var warnings = new List<string>();
            lock (_sync)
            {
                TearDownTunnel(warnings);
                try { _proxy.Disable(); }
                catch (Exception ex) { warnings.Add("Не удалось вернуть системный прокси: " + ex.Message); }
                _effective = ConnectionMode.BrowserOnly;
            }
            return warnings;
        }

        /// <summary>
        /// Kills orphaned tun processes and notes the time so the next tunnel start waits. It then
        /// tears down tunnel state and puts back any proxy settings saved in a backup.
        /// </summary>
        public IList<string> RestoreLeftovers()
        {
            var warnings = new List<string>();
            lock (_sync)
            {
                if (TunProcess.KillOrphans())
                {
                    _orphanKilledAt = DateTime.UtcNow;
                    Write("tun_orphan_killed");
                }
                TearDownTunnel(warnings);
                try { _proxy.RestoreFromBackupIfAny(); }
                catch (Exception ex) { warnings.Add("Не удалось вернуть системный прокси: " + ex.Message); }
            }
            return warnings;
        }

        /// <summary>
        /// _tunnelUp is cleared before stopping. An exit event that reaches OnTunExited after this
        /// teardown then sees false, so it neither tears down again nor raises TunnelLost.
        /// </summary>
        private void TearDownTunnel(IList<string> warnings)
        {
            _tunnelUp = false;
            try { _tun.Stop(5000, 4500); }
            catch (Exception ex) { warnings.Add("Не удалось остановить туннель: " + ex.Message); }
            // Bypass routes are removed before the route backup is restored.
            RemoveBypassRoutes(warnings);
            // An incomplete restore is reported as a warning and a log line; it does not stop the
            // teardown.
            RestoreResult restore = _routes.RestoreFromBackupIfAny();
            CollectWarnings(warnings);
            if (!restore.Success)
            {
                warnings.Add("Сетевые настройки восстановлены не полностью: " +
                    restore.ErrorSummary);
                Write("routes_restore_incomplete " + restore.ErrorSummary);
            }
        }

        /// <summary>
        /// Exits that the controller asked for are ignored. Other exits tear down the tunnel and
        /// drop Effective to BrowserOnly.
        /// </summary>
        private void OnTunExited(bool requested)
        {
            if (requested) return;
            var warnings = new List<string>();
            lock (_sync)
            {
                if (!_tunnelUp) return;
                Write("tun_exited_unexpectedly");
                TearDownTunnel(warnings);
                _effective = ConnectionMode.BrowserOnly;
            }
            // There is no caller to return these warnings to, so they only go to the log, after
            // the lock is released.
            foreach (string w in warnings) Write("teardown_warning " + w);
            Action<string> lost = TunnelLost;
            if (lost != null) lost("Соединение разорвано.");
        }

        /// <summary>
        /// For each site, every usable IPv4 address gets a /32 host route through the physical
        /// default gateway on the physical interface, with metric 1, so that traffic skips the
        /// tunnel. Each address is written to the snapshot before its route is added, so
        /// RemoveBypassRoutes also tries to delete routes whose add failed.
        /// </summary>
        private void AddBypassRoutes(BypassRules rules, TunnelPlan plan, IList<string> warnings)
        {
            IList<string> sites = rules == null ? null : rules.ActiveSitesExceptKept;
            if (sites == null || sites.Count == 0 || plan == null) return;

            DateTime deadline = DateTime.UtcNow.AddMilliseconds(BypassStepBudgetMs);
            var added = new List<string>();
            bool capped = false;
            try
            {
                string dir = Path.GetDirectoryName(_bypassSnapshotPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (var snapshot = new StreamWriter(
                    new FileStream(_bypassSnapshotPath, FileMode.Create, FileAccess.Write, FileShare.Read),
                    Encoding.ASCII))
                {
                    // AutoFlush keeps the file current after each address, so the list on disk
                    // matches the routes added even if the process ends midway.
                    snapshot.AutoFlush = true;
                    foreach (string site in sites)
                    {
                        // Entries that IsZone accepts are skipped here and do not count toward the
                        // cap.
                        if (BypassRules.IsZone(site)) continue;
                        if (added.Count >= MaxBypassRoutes || DateTime.UtcNow >= deadline)
                        { capped = true; break; }
                        IList<string> ips;
                        // A site that fails to resolve is skipped with no warning.
                        try { ips = NetworkRoutes.ResolveServerAddresses(site); }
                        catch (NetworkRoutesException) { continue; }
                        foreach (string ip in ips)
                        {
                            // Skips repeated addresses, the server's own addresses from the plan,
                            // and addresses that IsRoutableBypassAddress rejects.
                            if (added.Contains(ip) || plan.ServerIps.Contains(ip) ||
                                !IsRoutableBypassAddress(ip)) continue;
                            snapshot.WriteLine(ip);
                            try
                            {
                                NetworkRoutes.RunTool("route.exe",
                                    NetworkRoutes.BuildRouteAddArguments(ip, "255.255.255.255",
                                        plan.DefaultRoute.Gateway, 1, plan.PhysicalInterfaceIndex),
                                    AdapterTimeoutMs);
                                added.Add(ip);
                            }
                            catch (NetworkRoutesException ex)
                            { warnings.Add("Сайт «" + site + "» не выведен из туннеля: " + ex.Message); }
                        }
                    }
                }
            }
            catch (IOException ex)
            { warnings.Add("Не удалось сохранить список исключений маршрутизации: " + ex.Message); }
            catch (UnauthorizedAccessException ex)
            { warnings.Add("Не удалось сохранить список исключений маршрутизации: " + ex.Message); }
            // Reported once, after the loop, whichever limit was hit.
            if (capped) warnings.Add("Список «в обход VPN» слишком велик: часть сайтов пойдёт через VPN.");
            Write("bypass_routes " + added.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Deletes the /32 route for each IPv4 line in the snapshot. Other lines are ignored. Each
        /// failed delete becomes a warning, and the file is then deleted anyway.
        /// </summary>
        private void RemoveBypassRoutes(IList<string> warnings)
        {
            string[] lines;
            try { if (!File.Exists(_bypassSnapshotPath)) return; lines = File.ReadAllLines(_bypassSnapshotPath); }
            catch (IOException ex)
            { warnings.Add("Не удалось прочитать список исключений маршрутизации: " + ex.Message); return; }
            foreach (string raw in lines)
            {
                string ip = raw.Trim();
                if (!NetworkRoutes.IsIpv4Literal(ip)) continue;
                try
                {
                    NetworkRoutes.RunTool("route.exe",
                        NetworkRoutes.BuildRouteDeleteArguments(ip, "255.255.255.255"), AdapterTimeoutMs);
                }
                catch (NetworkRoutesException ex)
                { warnings.Add("Маршрут-исключение " + ip + " не удалён: " + ex.Message); }
            }
            try { File.Delete(_bypassSnapshotPath); }
            catch (IOException ex) { warnings.Add("Не удалось удалить список исключений маршрутизации: " + ex.Message); }
            catch (UnauthorizedAccessException ex)
            { warnings.Add("Не удалось удалить список исключений маршрутизации: " + ex.Message); }
        }

        public static bool IsRoutableBypassAddress(string ip)
        {
            if (!NetworkRoutes.IsIpv4Literal(ip)) return false;
            string[] parts = ip.Split('.');
            // Relies on IsIpv4Literal having accepted the text, so the first two parts parse as
            // numbers.
            int a = int.Parse(parts[0], CultureInfo.InvariantCulture);
            int b = int.Parse(parts[1], CultureInfo.InvariantCulture);
            if (a == 0 || a == 127 || a >= 224) return false;
            if (a == 10) return false;
            if (a == 172 && b >= 16 && b <= 31) return false;
            if (a == 192 && b == 168) return false;
            if (a == 169 && b == 254) return false;
            if (a == 100 && b >= 64 && b <= 127) return false;
            return true;
        }

        /// <summary>
        /// Gives the elapsed time at which a wait with this timeout is reported as hung, e.g. 30000
        /// gives 60000.
        /// </summary>
        public static int HungAfterMs(int timeoutMs)
        {
            return timeoutMs + LocalPortWaitHungGraceMs;
        }

        /// <summary>
        /// Unlike the shorter overloads, this one passes coreStarted, which turns on the confirm
        /// probe when a probe gets stuck.
        /// </summary>
        public static LocalPortWait WaitForLocalPortDetailed(int port, int timeoutMs,
            Func<bool> keepWaiting, LocalPortWaitReport report, Func<bool> coreStarted)
        {
            return WaitForLocalPortDetailed(port, timeoutMs, keepWaiting, report,
                LocalPortProbeTimeoutMs, LocalPortWaitHungGraceMs, coreStarted,
                LocalPortProbeTimeoutMs + LocalPortProbeStuckGraceMs, ProbeLoopbackPort);
        }

        public static bool WaitForLocalPort(int port, int timeoutMs, Func<bool> keepWaiting = null)
        {
            return WaitForLocalPortDetailed(port, timeoutMs, keepWaiting) == LocalPortWait.Open;
        }

        public static LocalPortWait WaitForLocalPortDetailed(int port, int timeoutMs,
            Func<bool> keepWaiting = null)
        {
            return WaitForLocalPortDetailed(port, timeoutMs, keepWaiting, null);
        }

        public static LocalPortWait WaitForLocalPortDetailed(int port, int timeoutMs,
            Func<bool> keepWaiting, LocalPortWaitReport report)
        {
            return WaitForLocalPortDetailed(port, timeoutMs, keepWaiting, report,
                LocalPortProbeTimeoutMs, LocalPortWaitHungGraceMs);
        }

        internal static LocalPortWait WaitForLocalPortDetailed(int port, int timeoutMs,
            Func<bool> keepWaiting, LocalPortWaitReport report,
            int probeTimeoutMs, int hungGraceMs)
        {
            return WaitForLocalPortDetailed(port, timeoutMs, keepWaiting, report,
                probeTimeoutMs, hungGraceMs, null, probeTimeoutMs + LocalPortProbeStuckGraceMs,
                ProbeLoopbackPort);
        }

        /// <summary>
        /// Each round runs one probe on a background thread and waits up to stuckAfterMs for it. An
        /// Open result ends the wait at once. Otherwise keepWaiting returning false gives
        /// ProcessGone, and reaching the timeout gives Timeout; rounds are 150 ms apart. With the
        /// defaults and a 30000 ms timeout, probes time out at 5000 ms, are stuck after 10000 ms
        /// and the wait counts as hung at 60000 ms.
        /// </summary>
        internal static LocalPortWait WaitForLocalPortDetailed(int port, int timeoutMs,
            Func<bool> keepWaiting, LocalPortWaitReport report,
            int probeTimeoutMs, int hungGraceMs, Func<bool> coreStarted, int stuckAfterMs,
            Func<int, int, LoopbackProbeOutcome> probe)
        {
            int waitStarted = Environment.TickCount;
            int hungAfterMs = timeoutMs + hungGraceMs;
            var counts = new ProbeCounts();
            while (true)
            {
                var run = PortProbeRun.Start(probe, port, probeTimeoutMs);
                counts.Probes++;
                LoopbackProbeOutcome outcome;
                if (!run.Wait(stuckAfterMs))
                {
                    counts.Stuck++;
                    LocalPortWait verdict;
                    // A true return means the stuck probe finished after all, and its outcome goes
                    // through the normal checks below. A false return carries a final verdict.
                    if (!WaitStuckProbe(run, port, timeoutMs, probeTimeoutMs,
                        keepWaiting, coreStarted, probe, waitStarted, counts, out verdict, out outcome))
                        return Finish(report, verdict, Environment.TickCount - waitStarted, counts,
                            verdict == LocalPortWait.Timeout);
                }
                else
                {
                    outcome = run.Outcome;
                }

                if (outcome == LoopbackProbeOutcome.TimedOut) counts.TimedOut++;
                int elapsed = Environment.TickCount - waitStarted;
                if (outcome == LoopbackProbeOutcome.Open)
                    return Finish(report, LocalPortWait.Open, elapsed, counts, false);

                if (keepWaiting != null && !keepWaiting())
                    return Finish(report, LocalPortWait.ProcessGone, elapsed, counts, false);

                // Checked before the plain timeout because hungAfterMs is never below timeoutMs
                // while the grace is not negative.
                if (elapsed >= hungAfterMs)
                    return Finish(report, LocalPortWait.Timeout, elapsed, counts, true);
                if (elapsed >= timeoutMs)
                    return Finish(report, LocalPortWait.Timeout, elapsed, counts, counts.Stuck > 0);

                Thread.Sleep(150);
            }
        }

        /// <summary>
        /// Polls the stuck probe every 150 ms. If the core reports that it has started, a short
        /// confirm probe settles the verdict as Open or Blocked. Otherwise the wait ends as Timeout
        /// once timeoutMs has passed since the wait began; the hung limit is not used here.
        /// </summary>
        private static bool WaitStuckProbe(PortProbeRun stuck, int port, int timeoutMs,
            int probeTimeoutMs, Func<bool> keepWaiting, Func<bool> coreStarted,
            Func<int, int, LoopbackProbeOutcome> probe, int startTick, ProbeCounts counts,
            out LocalPortWait verdict, out LoopbackProbeOutcome outcome)
        {
            verdict = LocalPortWait.Timeout;
            outcome = LoopbackProbeOutcome.Closed;
            while (true)
            {
                if (stuck.Wait(150))
                {
                    outcome = stuck.Outcome;
                    return true;
                }
                if (keepWaiting != null && !keepWaiting())
                {
                    verdict = LocalPortWait.ProcessGone;
                    return false;
                }
                if (coreStarted != null && coreStarted())
                {
                    // With the default 5000 ms probe timeout, the confirm probe gets 3000 ms and
                    // is waited on for up to 4000 ms.
                    int confirmMs = Math.Min(probeTimeoutMs, LocalPortConfirmProbeTimeoutMs);
                    var confirm = PortProbeRun.Start(probe, port, confirmMs);
                    counts.Probes++;
                    if (confirm.Wait(confirmMs + LocalPortConfirmProbeGraceMs))
                    {
                        LoopbackProbeOutcome confirmed = confirm.Outcome;
                        if (confirmed == LoopbackProbeOutcome.Open)
                        {
                            verdict = LocalPortWait.Open;
                            return false;
                        }
                        if (confirmed == LoopbackProbeOutcome.TimedOut) counts.TimedOut++;
                    }
                    else counts.Stuck++;
                    // Gives the original stuck probe one last non-blocking check before the port
                    // is declared blocked.
                    if (stuck.Wait(0) && stuck.Outcome == LoopbackProbeOutcome.Open)
                    {
                        verdict = LocalPortWait.Open;
                        return false;
                    }
                    // The core reports that it started, yet no probe could confirm the port as
                    // open.
                    verdict = LocalPortWait.Blocked;
                    return false;
                }
                if (Environment.TickCount - startTick >= timeoutMs)
                {
                    verdict = LocalPortWait.Timeout;
                    return false;
                }
            }
        }

        /// <summary>
        /// Copies the verdict and the counters into the report when one is given, then returns the
        /// verdict unchanged.
        /// </summary>
        private static LocalPortWait Finish(LocalPortWaitReport report, LocalPortWait outcome,
            int elapsedMs, ProbeCounts counts, bool hung)
        {
            if (report != null)
            {
                report.Outcome = outcome;
                report.ElapsedMs = elapsedMs;
                report.Probes = counts.Probes;
                report.ProbeTimeouts = counts.TimedOut;
                report.ProbesStuck = counts.Stuck;
                report.Hung = hung;
            }
            return outcome;
        }

        internal static LoopbackProbeOutcome ProbeLoopbackPort(int port, int timeoutMs)
        {
            return ProbeTcpPort(IPAddress.Loopback, port, timeoutMs);
        }

        /// <summary>
        /// Starts an asynchronous connect and waits on the callback's event. When the wait times
        /// out, the client is closed and the event is left open, so a late callback can still set
        /// it. A SocketException or ObjectDisposedException while starting counts as Closed.
        /// </summary>
        internal static LoopbackProbeOutcome ProbeTcpPort(IPAddress address, int port, int timeoutMs)
        {
            var probe = new LoopbackProbe();
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                probe.Client = client;
                client.BeginConnect(address, port, LoopbackProbe.OnConnected, probe);
            }
            catch (SocketException) { CloseQuietly(client); return LoopbackProbeOutcome.Closed; }
            catch (ObjectDisposedException) { CloseQuietly(client); return LoopbackProbeOutcome.Closed; }
            if (!probe.WaitDone(timeoutMs))
            {
                CloseQuietly(client);
                return LoopbackProbeOutcome.TimedOut;
            }
            // The connection only tests reachability, so it is closed at once. The event is
            // disposed only after the callback has signalled.
            CloseQuietly(client);
            probe.Close();
            return probe.Connected ? LoopbackProbeOutcome.Open : LoopbackProbeOutcome.Closed;
        }

        private static void CloseQuietly(TcpClient client)
        {
            if (client == null) return;
            try { client.Close(); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        public string ReadTunLogTail(int maxChars = 16384)
        {
            return TunProcess.ReadLogTail(_tunLogPath, maxChars);
        }

        private void CollectWarnings(IList<string> warnings)
        {
            foreach (string warning in _routes.Warnings)
                if (!warnings.Contains(warning)) warnings.Add(warning);
        }

        /// <summary>
        /// Exceptions from the log callback are swallowed so logging cannot break a mode switch or
        /// a teardown.
        /// </summary>
        private void Write(string message)
        {
            Action<string> log = Log;
            if (log == null) return;
            try { log(message); }
            catch (Exception) { }
        }

        /// <summary>
        /// Folds text onto one line and keeps the last 300 characters. For example, a
        /// 1000-character tail keeps characters 700 to 999.
        /// </summary>
        private static string Shorten(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            string oneLine = text.Replace("\r", string.Empty).Replace('\n', ' ').Trim();
            return oneLine.Length <= 300 ? oneLine : oneLine.Substring(oneLine.Length - 300);
        }

        /// <summary>
        /// The flag is set under the lock, so a second call does nothing. The handler is detached
        /// before the tun process is disposed. Dispose does not call Deactivate, so routes and the
        /// proxy stay as they are.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
            }
            _tun.Exited -= OnTunExited;
            _tun.Dispose();
        }

        internal enum LoopbackProbeOutcome
        {
            Open,
            Closed,
            TimedOut,
        }

        /// <summary>
        /// Counters shared by the wait loop and WaitStuckProbe; both touch them on the caller's
        /// thread.
        /// </summary>
        private sealed class ProbeCounts
        {
            public int Probes;
            public int TimedOut;
            public int Stuck;
        }

        /// <summary>
        /// Runs one probe on its own background thread, so the caller can stop waiting and leave a
        /// hung probe behind without it keeping the process alive. A probe that throws counts as
        /// Closed.
        /// </summary>
        private sealed class PortProbeRun
        {
            private readonly ManualResetEvent _done = new ManualResetEvent(false);
            /// <summary>
            /// Starts as Closed, which is also what a caller reads before the probe has finished.
            /// </summary>
            private volatile int _outcome = (int)LoopbackProbeOutcome.Closed;

            public static PortProbeRun Start(Func<int, int, LoopbackProbeOutcome> probe,
                int port, int timeoutMs)
            {
                var run = new PortProbeRun();
                var thread = new Thread(delegate()
                {
                    LoopbackProbeOutcome outcome = LoopbackProbeOutcome.Closed;
                    try { outcome = probe(port, timeoutMs); }
                    catch (Exception) { }
                    run._outcome = (int)outcome;
                    try { run._done.Set(); }
                    catch (ObjectDisposedException) { }
                });
                thread.IsBackground = true;
                thread.Name = "port-probe";
                thread.Start();
                return run;
            }

            public bool Wait(int timeoutMs)
            {
                // Negative timeouts are clamped to 0, so Wait(0) acts as a non-blocking completion
                // check.
                return _done.WaitOne(Math.Max(0, timeoutMs));
            }

            public LoopbackProbeOutcome Outcome { get { return (LoopbackProbeOutcome)_outcome; } }
        }

        /// <summary>
        /// State shared between ProbeTcpPort and the connect callback, which may run on another
        /// thread.
        /// </summary>
        private sealed class LoopbackProbe
        {
            public TcpClient Client { get; set; }

            private readonly ManualResetEvent _done = new ManualResetEvent(false);
            private volatile bool _connected;

            public bool Connected { get { return _connected; } }

            public bool WaitDone(int timeoutMs)
            {
                return _done.WaitOne(timeoutMs);
            }

            public void Close()
            {
                _done.Close();
            }

            /// <summary>
            /// EndConnect throws when the connection fails, which leaves _connected false.
            /// _connected is set before the event, so a waiter that wakes reads the final value.
            /// </summary>
            public static void OnConnected(IAsyncResult ar)
            {
                var self = ar.AsyncState as LoopbackProbe;
                if (self == null) return;
                try { self.Client.EndConnect(ar); self._connected = true; }
                catch (Exception) { }
                try { self._done.Set(); }
                catch (ObjectDisposedException) { }
            }
        }
    }
}
