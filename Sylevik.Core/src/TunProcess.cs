using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// Owns at most one running tunnel helper (sylevik-tun.exe). The helper creates the tunnel
    /// adapter and relays its traffic into the core's local SOCKS port; routes are attached by
    /// <see cref="NetworkRoutes"/> once the adapter is up. Output lines go to the tun log and to
    /// <see cref="OutputLine"/>. The constructor does nothing, so MainForm may hold one as a
    /// field.
    /// </summary>
    public sealed partial class TunProcess : IDisposable
    {
        public const string TunExeName = "sylevik-tun.exe";
        public const int AdapterPollMs = 250;
        public const int OrphanForceWaitMs = 1500;

        private readonly object _sync = new object();
        private Process _process;
        private StreamWriter _log;
        private bool _stopRequested;
        private long _runId;
        private int _ownerEpoch;
        private int? _lastExitCode;
        private int _runningSocksPort;
        private string _runningDirectSignature;
        private string _lastStopOutcome = "none";

        /// <summary>
        /// Raised after the helper exits; the flag says whether the exit was asked for.
        /// </summary>
        public event Action<bool> Exited;

        /// <summary>
        /// Raised before <see cref="Exited"/> for the same exit, outside the lock.
        /// </summary>
        public event Action<ProcessExitSnapshot> ExitedDetailed;

        /// <summary>
        /// Each output line of the helper, on a reader thread.
        /// </summary>
        public event Action<string> OutputLine;

        /// <summary>
        /// What the next start will run with; made by BeginStart and checked by PrepareStart.
        /// </summary>
        public sealed class Preparation
        {
            internal string ExePath;
            internal string ConfigText;
            internal int SocksPort;
            internal string DirectSignature;
        }

        public long RunId { get { lock (_sync) return _runId; } }

        public bool IsRunning
        {
            get { lock (_sync) return _process != null && !HasExited(_process); }
        }

        public int? ProcessId
        {
            get
            {
                lock (_sync)
                {
                    if (_process == null) return null;
                    try { return _process.Id; }
                    catch (InvalidOperationException) { return null; }
                }
            }
        }

        public int? LastExitCode { get { lock (_sync) return _lastExitCode; } }

        /// <summary>
        /// The SOCKS port the running helper relays into; 0 when none runs.
        /// </summary>
        public int RunningSocksPort { get { lock (_sync) return IsRunningLocked() ? _runningSocksPort : 0; } }

        /// <summary>
        /// The direct rules the running helper was started with, as TunDirectRules.Signature().
        /// </summary>
        public string RunningDirectSignature { get { lock (_sync) return IsRunningLocked() ? _runningDirectSignature : null; } }

        /// <summary>
        /// How the last Stop ended: "not_running", "graceful", "forced" or "stuck".
        /// </summary>
        public string LastStopOutcome { get { lock (_sync) return _lastStopOutcome; } }

        public void SetOwnerEpoch(int epoch)
        {
            lock (_sync) _ownerEpoch = epoch;
        }

        /// <summary>
        /// Marks the coming exit as requested, so it is not reported as a failure.
        /// </summary>
        public void MarkStopping()
        {
            lock (_sync) _stopRequested = true;
        }

        /// <summary>
        /// Starts the helper without a SOCKS relay: the adapter alone, as the warmup needs.
        /// </summary>
        public void Start(string exePath, string logPath)
        {
            Start(exePath, logPath, 0);
        }

        public void Start(string exePath, string logPath, int socksPort)
        {
            Preparation prep = BeginStart(exePath, socksPort, TunDirectRules.None);
            StartPrepared(logPath, prep);
        }

        /// <summary>
        /// Works out the helper's configuration; nothing is started yet.
        /// </summary>
        public Preparation BeginStart(string exePath, int socksPort, TunDirectRules direct)
        {
            if (string.IsNullOrEmpty(exePath)) throw new ArgumentNullException("exePath");
            direct = direct ?? TunDirectRules.None;
            return new Preparation
            {
                ExePath = exePath,
                ConfigText = BuildConfig(socksPort, direct),
                SocksPort = socksPort,
                DirectSignature = direct.Signature(),
            };
        }

        /// <summary>
        /// Clears what would stop a new helper from creating its adapter: a helper of ours that
        /// is still running, and owned orphans of an earlier run. False when the attempt went
        /// stale meanwhile.
        /// </summary>
        public bool PrepareStart(Preparation prep, Func<bool> isStale)
        {
            if (prep == null) return false;
            if (isStale != null && isStale()) return false;
            if (IsRunning) Stop(OrphanForceWaitMs, 0);
            StopOwnedOrphans(prep.ExePath, OrphanForceWaitMs, 0);
            return isStale == null || !isStale();
        }

        public void StartPrepared(string logPath, Preparation prep)
        {
            if (prep == null) throw new ArgumentNullException("prep");
            lock (_sync)
            {
                if (IsRunningLocked()) throw new InvalidOperationException("Tunnel helper is already running");
                string configPath = ConfigPathFor(logPath);
                string dir = Path.GetDirectoryName(configPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(configPath, prep.ConfigText, new UTF8Encoding(false));
                CloseLogLocked();
                _log = OpenLog(logPath);
                _stopRequested = false;
                _lastExitCode = null;
                _runId++;
                var process = new Process
                {
                    StartInfo = XrayProcess.RedirectedStartInfo(prep.ExePath, "run -c \"" + configPath + "\""),
                    EnableRaisingEvents = true,
                };
                process.Exited += OnProcessExited;
                process.OutputDataReceived += OnData;
                process.ErrorDataReceived += OnData;
                process.Start();
                _process = process;
                _runningSocksPort = prep.SocksPort;
                _runningDirectSignature = prep.DirectSignature;
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
        }

        /// <summary>
        /// Waits until an adapter of ours is up with an IPv4 index. False on timeout or when the
        /// helper exited first.
        /// </summary>
        public bool WaitForAdapter(int timeoutMs, out int interfaceIndex)
        {
            return WaitForAdapter(timeoutMs, out interfaceIndex, null, null);
        }

        /// <summary>
        /// As above; isStale ends the wait early, and commit, when given, runs the hand-over of
        /// the found index so a superseded attempt cannot take it.
        /// </summary>
        public bool WaitForAdapter(int timeoutMs, out int interfaceIndex, Func<bool> isStale, Func<Action, bool> commit)
        {
            interfaceIndex = 0;
            int started = Environment.TickCount;
            while (true)
            {
                if (isStale != null && isStale()) return false;
                int found = FindOwnedAdapterIndex();
                if (found > 0)
                {
                    if (commit != null)
                    {
                        int taken = 0;
                        if (!commit(() => taken = found)) return false;
                        found = taken;
                    }
                    interfaceIndex = found;
                    return true;
                }
                if (!IsRunning) return false;
                if (Environment.TickCount - started >= timeoutMs) return false;
                Thread.Sleep(AdapterPollMs);
            }
        }

        /// <summary>
        /// Asks the helper to end, waits up to gracefulMs, then kills it and waits up to
        /// forceWaitMs.
        /// </summary>
        public void Stop(int forceWaitMs, int gracefulMs)
        {
            Process p;
            lock (_sync)
            {
                p = _process;
                _stopRequested = true;
            }
            string outcome;
            if (p == null || HasExited(p)) outcome = "not_running";
            else if (gracefulMs > 0 && AskToEnd(p) && p.WaitForExit(gracefulMs)) outcome = "graceful";
            else
            {
                try { p.Kill(); }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
                outcome = WaitQuietly(p, forceWaitMs) ? "forced" : "stuck";
            }
            lock (_sync) _lastStopOutcome = outcome;
        }

        /// <summary>
        /// Writes a session mark into the tun log, so a tail read later starts from this session's
        /// own lines.
        /// </summary>
        public static void MarkSession(string logPath)
        {
            if (string.IsNullOrEmpty(logPath)) return;
            File.AppendAllText(logPath, "time=\"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                + "\" level=info msg=\"session reuse\"" + Environment.NewLine, new UTF8Encoding(false));
        }

        public static string ReadLogTail(string logPath, int maxChars)
        {
            return XrayProcess.ReadLogTail(logPath, maxChars);
        }

        public static bool KillOrphans()
        {
            return StopOwnedOrphans(null).Changed;
        }

        public static TunOrphanStopResult StopOwnedOrphans(string expectedExecutablePath)
        {
            return StopOwnedOrphans(expectedExecutablePath, OrphanForceWaitMs, 0);
        }

        /// <summary>
        /// Stops helpers of ours left by a crash, each first asked to end within gracefulMs so it
        /// can take its adapter down itself, then removes any adapter left when no helper
        /// survives. An adapter cleanup that fails is reported, not thrown.
        /// </summary>
        public static TunOrphanStopResult StopOwnedOrphans(string expectedExecutablePath, int forceWaitMs, int gracefulMs)
        {
            var result = new TunOrphanStopResult();
            Action<Process> graceful = null;
            if (gracefulMs > 0) graceful = p => { if (AskToEnd(p)) p.WaitForExit(gracefulMs); };
            OwnedProcessSweep.StopInto(result, TunExeName, expectedExecutablePath, graceful, forceWaitMs);
            if (result.InventoryFailed) result.NameFallbackKilled = XrayProcess.KillByImageName(TunExeName);
            try { result.AdapterCleanup = LegacyTunOwnership.CleanupOrphaned(AnyTunProcessAlive()); }
            catch (Exception) { result.AdapterCleanup = null; }
            return result;
        }

        public static bool AnyTunProcessAlive()
        {
            return CountByImageName(TunExeName) > 0;
        }

        public void Dispose()
        {
            Stop(5000, 0);
            lock (_sync) CloseLogLocked();
        }

        // ---- internals ----

        /// <summary>
        /// The helper's configuration: a TUN inbound on our adapter, the core's SOCKS port as the
        /// default outbound, and the direct rules' processes leaving through the physical
        /// interface. Routes stay ours (auto_route off).
        /// </summary>
        internal static string BuildConfig(int socksPort, TunDirectRules direct)
        {
            var sb = new StringBuilder();
            sb.Append("{\"log\":{\"level\":\"info\",\"timestamp\":true},");
            sb.Append("\"inbounds\":[{\"type\":\"tun\",\"tag\":\"tun-in\",\"interface_name\":\"")
              .Append(Brand).Append(AdapterNameSuffix)
              .Append("\",\"inet4_address\":\"172.19.0.1/30\",\"mtu\":1500,\"auto_route\":false,\"stack\":\"gvisor\",\"sniff\":true}],");
            sb.Append("\"outbounds\":[");
            if (socksPort > 0)
                sb.Append("{\"type\":\"socks\",\"tag\":\"proxy\",\"server\":\"127.0.0.1\",\"server_port\":")
                  .Append(socksPort.ToString(CultureInfo.InvariantCulture)).Append("},");
            sb.Append("{\"type\":\"direct\",\"tag\":\"direct\"");
            string bind = direct.Active ? InterfaceNameOf(direct.InterfaceIndex) : null;
            if (bind != null) sb.Append(",\"bind_interface\":").Append(Json.Quote(bind));
            sb.Append("}],\"route\":{\"rules\":[");
            if (direct.Active && direct.ProcessNames.Count > 0)
            {
                sb.Append("{\"process_name\":[");
                for (int i = 0; i < direct.ProcessNames.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(Json.Quote(direct.ProcessNames[i]));
                }
                sb.Append("],\"outbound\":\"direct\"}");
            }
            sb.Append("],\"final\":\"").Append(socksPort > 0 ? "proxy" : "direct").Append("\"}}");
            return sb.ToString();
        }

        private static string InterfaceNameOf(int index)
        {
            foreach (AdapterCandidate c in CollectCandidates())
                if (c.Ipv4Index == index) return c.Name;
            return null;
        }

        private static string ConfigPathFor(string logPath)
        {
            string dir = Path.GetDirectoryName(logPath ?? string.Empty);
            // The config lives beside the logs' folder, in the app's data folder.
            string parent = string.IsNullOrEmpty(dir) ? null : Path.GetDirectoryName(dir);
            return Path.Combine(string.IsNullOrEmpty(parent) ? Path.GetTempPath() : parent, "tun-config.json");
        }

        private static int FindOwnedAdapterIndex()
        {
            foreach (AdapterCandidate c in CollectCandidates())
                if (IsOwnedAdapterName(c.Name, Brand) && c.Status == OperationalStatus.Up && c.Ipv4Index > 0)
                    return c.Ipv4Index;
            return 0;
        }

        private static StreamWriter OpenLog(string logPath)
        {
            if (string.IsNullOrEmpty(logPath)) return null;
            try
            {
                string dir = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var stream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                return new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private void OnData(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null) return;
            lock (_sync)
            {
                // Lines of an earlier run that arrive late are not written into this run's log.
                if (ReferenceEquals(sender, _process) && _log != null)
                {
                    try { _log.WriteLine(e.Data); }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                }
            }
            Action<string> handler = OutputLine;
            if (handler == null) return;
            try { handler(e.Data); }
            catch (Exception) { }
        }

        private void OnProcessExited(object sender, EventArgs e)
        {
            ProcessExitSnapshot snapshot;
            bool requested;
            lock (_sync)
            {
                if (!ReferenceEquals(sender, _process)) return;
                try { _lastExitCode = ((Process)sender).ExitCode; }
                catch (InvalidOperationException) { _lastExitCode = null; }
                requested = _stopRequested;
                snapshot = new ProcessExitSnapshot(_runId, _ownerEpoch, requested, _lastExitCode, null);
                _process = null;
                _runningSocksPort = 0;
                _runningDirectSignature = null;
            }
            Action<ProcessExitSnapshot> detailed = ExitedDetailed;
            if (detailed != null) detailed(snapshot);
            Action<bool> handler = Exited;
            if (handler != null) handler(requested);
        }

        private bool IsRunningLocked()
        {
            return _process != null && !HasExited(_process);
        }

        private void CloseLogLocked()
        {
            if (_log == null) return;
            try { _log.Dispose(); }
            catch (IOException) { }
            _log = null;
        }

        private static bool HasExited(Process p)
        {
            try { return p.HasExited; }
            catch (InvalidOperationException) { return true; }
        }

        private static bool WaitQuietly(Process p, int ms)
        {
            try { return p.WaitForExit(Math.Max(0, ms)); }
            catch (InvalidOperationException) { return true; }
        }

        /// <summary>
        /// A polite end request (taskkill without /F). The helper has no window, so this may be
        /// refused; the caller then kills it.
        /// </summary>
        private static bool AskToEnd(Process p)
        {
            try
            {
                using (var tk = Process.Start(new ProcessStartInfo("taskkill.exe",
                    "/PID " + p.Id.ToString(CultureInfo.InvariantCulture))
                    { UseShellExecute = false, CreateNoWindow = true }))
                {
                    return tk != null && tk.WaitForExit(2000) && tk.ExitCode == 0;
                }
            }
            catch (Win32Exception) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        private static int CountByImageName(string imageName)
        {
            string name = Path.GetFileNameWithoutExtension(imageName);
            Process[] found = Process.GetProcessesByName(name);
            foreach (Process p in found) p.Dispose();
            return found.Length;
        }
    }
}
