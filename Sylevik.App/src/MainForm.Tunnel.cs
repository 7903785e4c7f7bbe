/*
 * Connects and tears down the whole-machine tunnel and restarts the proxy core. Each state change
 * for a connect attempt goes through RunConnectOperation or PublishIfCurrent under that attempt's
 * epoch, so a superseded attempt stops changing shared state. StartTunnelAdapter asks
 * TunReusePolicy, through BuildTunReuseInput, whether an idle sing-box process can be reused;
 * otherwise CreateTunnelAdapter spawns one and waits for its adapter before routes are attached.
 * Fields such as _tunState, _tunSuspect, _tunDetachedTick and _tunStopping carry the tunnel
 * lifecycle across connect, detach and stop. DetachTunnelCore keeps a cleanly detached process as
 * an idle spare, while StopTunnelCore stops the process and then restores routes even if the stop
 * throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// The main window. It shows the connection state, drives the tunnel
    /// adapter lifecycle and rolls back routes before the core, so a dead
    /// proxy can never black-hole the network.
    /// </summary>
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// Builds the user-facing diagnosis for a blocked proxy, logs it and sends one tracked
        /// failure event. It returns the ProxyCapability.Describe result unchanged, so the caller
        /// shows exactly what was logged and tracked.
        /// </summary>
        private TunnelDiagnosis ExplainProxyTrouble(ProxyBlockReason reason,
            ProxyBlockReason hint, string applied, TunnelDiagnosis modeBlocker)
        {
            // Reuse the tunnel decision when a caller has one. A second
            // plan for the same event could say a different thing.
            TunnelDiagnosis blocker;
            if (modeBlocker != null) blocker = modeBlocker;
            else
            {
                // With no caller decision, the tunnel gate is refreshed here. If the refresh
                // throws, blocker stays null and Describe still runs, so an environment probe
                // failure never hides the proxy diagnosis.
                try { blocker = TunnelGate.Refresh(false); }
                catch (Exception ex)
                {
                    AppLog.Write("proxy_block_env_fail " + ex.GetType().Name);
                    blocker = null;
                }
            }
            var diagnosis = ProxyCapability.Describe(reason, blocker);
            AppLog.Write("proxy_blocked_explained " + diagnosis.Code
                + " fix=" + diagnosis.Fix);
            // The modeBlock property is "none" both when no blocker was obtained and when the
            // tunnel mode is available, so only a real tunnel blocker reports its reason.
            _telemetry.Track("connect_fail", "error", "proxy blocked: "
                + diagnosis.Code, new Dictionary<string, string>
                {
                    { "proxyBlock", reason.ToString() },
                    { "proxyHint", hint.ToString() },
                    { "proxyApply", applied },
                    { "modeBlock", blocker == null || blocker.Available
                        ? "none" : blocker.Reason.ToString() },
                    { "arch", AppSettings.Arch },
                });
            // Flushed at once because this runs on a connect failure, where the app may close or
            // retry before a later batch would be sent.
            _telemetry.Flush();
            return diagnosis;
        }

        /// <summary>Read the Windows proxy for diagnostics and repair. A
        /// restricted or policy-locked registry entry must not turn an
        /// already understood connection outcome into a generic read fault.</summary>
        private SystemProxyState ReadProxyStateSafely()
        {
            // A null result means the state could not be read, and every caller must treat null as
            // unknown rather than as "no proxy".
            try { return _systemProxy.ReadState(); }
            catch (Exception ex)
            {
                AppLog.Write("proxy_state_read_fail " + ex.GetType().Name
                    + ": " + ex.Message);
                return null;
            }
        }

        private static bool IsElevated()
        {
            // EnvironmentReport owns the Win32 token check and reports
            // unreadable as false.
            return EnvironmentReport.IsElevated();
        }

        /// <summary>Attach the reused or newly created adapter.</summary>
        private bool StartTunnelAdapter(TunnelPlan plan, int epoch)
        {
            // Ordinary entry point: reuse of an idle adapter is allowed on the first try.
            return StartTunnelAdapter(plan, epoch, true);
        }

        /// <param name="allowReuse">False once a reuse was already
        /// refused after a start: the retry must go straight to a fresh
        /// adapter, or a half-dead tunnel loops on the same reuse.</param>
        private bool StartTunnelAdapter(TunnelPlan plan, int epoch, bool allowReuse)
        {
            // A missing plan is a programming error, not a network outcome, so it throws instead
            // of returning false.
            if (plan == null) throw new InvalidOperationException("tunnel plan is missing");
            // Read before the adapter is created, because CreateTunnelAdapter sets TunAdapterSeen
            // only after a real adapter appears; firstTime picks the longer first-time stage text.
            var firstTime = !AppSettings.TunAdapterSeen;
            SetStatusHint(firstTime ? StageFirstTimeText : StageTunnelText);

            // A false return means this epoch was superseded; the method then returns false
            // without touching the tunnel.
            if (!_connectionOperations.PublishIfCurrent(epoch, () => _connectPhaseForDiag = "tun"))
                return false;

            int tunnelTick = Environment.TickCount;
            var input = BuildTunReuseInput();
            // The policy decides from a snapshot taken now; the snapshot's ProvenInterfaceIndex is
            // what the reuse branch attaches to.
            var reuseVerdict = TunReusePolicy.Decide(input);
            // On the retry after a failed reuse attach, a reuse verdict is replaced by Recreate,
            // so the second pass always spawns a fresh process.
            if (!allowReuse && reuseVerdict.Reuse)
                reuseVerdict = new TunReuseVerdict(TunReuseDecision.Recreate,
                    "retry_after_reuse_fail", input.ProcessAlive);
            // idle_s is whole seconds of idleness, logged only for the IdleProven state; for
            // example IdleMs 45300 logs idle_s=45.
            AppLog.Write("tun_reuse seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                + " " + reuseVerdict.Summary()
                + " state=" + TunStateName(input.State)
                + (input.State == TunSessionState.IdleProven
                    ? " idle_s=" + (input.IdleMs / 1000L).ToString(CultureInfo.InvariantCulture) : ""));

            bool reuse = reuseVerdict.Reuse;
            // The reuse flag and the owner epoch are set inside the epoch guard, so a superseded
            // attempt cannot claim the process for itself.
            if (!RunConnectOperation(epoch, () =>
            {
                _tunReusedThisAttempt = reuse;
                _tun.SetOwnerEpoch(epoch);
            })) return false;
            int interfaceIndex;
            if (reuse)
            {
                // Reuse attaches to the interface index that BuildTunReuseInput proved is owned by
                // this app.
                interfaceIndex = input.ProvenInterfaceIndex;
                AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                    + " phase=tun_process status=reused pid="
                    + (_tun.ProcessId.HasValue
                        ? _tun.ProcessId.Value.ToString(CultureInfo.InvariantCulture) : "?"));
                AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                    + " phase=tun_adapter status=reused if="
                    + interfaceIndex.ToString(CultureInfo.InvariantCulture)
                    + " idle_s=" + (input.IdleMs / 1000L).ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                // Some recreate verdicts require the old process to be stopped first; the reason
                // is mapped to a short logged name and a normal, non-fast stop is used.
                if (reuseVerdict.StopBeforeStart)
                    StopTunProcess(TunStopReasonForRecreate(reuseVerdict.Reason), false, 0);
                // Returns 0 when superseded or when preparation did not go ahead; the stale check
                // below covers the superseded case.
                interfaceIndex = CreateTunnelAdapter(epoch, firstTime, tunnelTick);
            }
            if (IsStale(epoch)) return false;

            // Validate through sing-box only after the session passed the
            // same ownership/timeline guards as any other epoch mutation.
            if (reuse && !RunConnectOperation(epoch, () => TunProcess.MarkSession(TunLogPath)))
                return false;

            // attachTick times only the attach; tunnelTick, taken earlier, gives the total since
            // the tunnel stage began.
            int attachTick = Environment.TickCount;
            AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                + " phase=tun_attach status=start" + (reuse ? " reuse=1" : ""));
            try
            {
                if (!RunConnectOperation(epoch, () =>
                {
                    // Marks an attach in progress for this epoch. Each reset uses CompareExchange
                    // with this epoch, so a newer attempt's marker is never cleared by an older
                    // one.
                    Thread.VolatileWrite(ref _tunAttachSeq, epoch);
                    try
                    {
                        _routes.Attach(interfaceIndex, plan.Epoch, reuse: reuse);
                        // A reused process can die between the ownership proof and the attach;
                        // throwing here sends the attempt into the fresh-adapter retry below
                        // instead of declaring a dead tunnel up.
                        if (reuse && !_tun.IsRunning)
                            throw new IOException("reused tunnel exited during attach");
                        // Attached and _tunnelUp are set only after Attach returned, so a throwing
                        // Attach leaves the state at its previous value.
                        _tunState = TunSessionState.Attached;
                        _tunnelUp = true;
                    }
                    finally { Interlocked.CompareExchange(ref _tunAttachSeq, 0, epoch); }
                })) return false;
            }
            catch (Exception ex)
            {
                // Only a failed reuse on a current epoch is retried. A fresh-adapter failure, or
                // any failure of a superseded attempt, is rethrown to the caller.
                if (reuse && !IsStale(epoch))
                {
                    AppLog.Write("tun_reuse_attach_fail seq="
                        + epoch.ToString(CultureInfo.InvariantCulture) + " "
                        + ex.GetType().Name + ": " + ex.Message);
                    // Cleared here as well as in finally, because the suspect marking and the stop
                    // below run before finally does.
                    Interlocked.CompareExchange(ref _tunAttachSeq, 0, epoch);
                    if (!RunConnectOperation(epoch, () =>
                    {
                        // The process is marked suspect, if the policy agrees, and stopped, so the
                        // next pass's BuildTunReuseInput cannot offer it again.
                        MarkTunSuspectFrom(TunSuspectSource.ReuseAttachFailed, "reuse_attach_fail");
                        StopTunProcess(TunStopReasonSuspect, false, 0);
                    })) return false;
                    // Retry with a fresh adapter; reuse is no longer allowed.
                    return StartTunnelAdapter(plan, epoch, false);
                }
                // Rethrown unchanged so the caller still sees the original exception type, such as
                // TunAdapterTimeoutException from the create path.
                throw;
            }
            finally
            {
                Interlocked.CompareExchange(ref _tunAttachSeq, 0, epoch);
            }
            // detail carries the per-step timings that the route attach recorded.
            AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                + " phase=tun_attach status=ok elapsed_ms="
                + (Environment.TickCount - attachTick).ToString(CultureInfo.InvariantCulture)
                + " total_ms=" + (Environment.TickCount - tunnelTick).ToString(CultureInfo.InvariantCulture)
                + (reuse ? " reuse=1" : "") + " detail={" + _routes.LastAttachTimings + "}");

            // An attached tunnel is no longer idle.
            OnCurrentUi(epoch, () => StopTunIdleTimer());

            // Partial DNS/IPv6 coverage is logged but does not fail a
            // working tunnel.
            foreach (var w in _routes.Warnings) AppLog.Write("tun_warning " + w);
            // Reaching here means routes are attached and _tunState is Attached for this epoch.
            return true;
        }

        /// <summary>Create the sing-box adapter and bounded-wait for it.
        /// Returns 0 if superseded. Recreate path.</summary>
        private int CreateTunnelAdapter(int epoch, bool firstTime, int startTick)
        {
            // Create path: spawn sing-box, wait up to adapterWaitMs for its adapter, then mark it
            // IdleProven. Each step returns 0 as soon as the epoch is superseded.
            AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                + " phase=tun_process status=start");
            // The null after the lambda is the value used when the epoch is no longer current, so
            // a superseded attempt gets a null preparation and returns 0 below.
            var preparation = RunConnectOperation(epoch, () =>
            {
                _tunState = TunSessionState.Starting;
                return _tun.BeginStart(TunExePath, _sessionPorts.Socks, _attemptDirectRules);
            }, null);
            // PrepareStart receives a staleness check, so it can stop preparing as soon as a newer
            // attempt takes over.
            if (preparation == null || !_tun.PrepareStart(preparation, () => IsStale(epoch)))
                return 0;
            if (!RunConnectOperation(epoch,
                () => _tun.StartPrepared(TunLogPath, preparation))) return 0;
            // Counted from the tunnel stage start, not from BeginStart, so spawn_ms includes any
            // stop done in StartTunnelAdapter beforehand.
            int spawnMs = Environment.TickCount - startTick;
            AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                + " phase=tun_process status=ok elapsed_ms="
                + spawnMs.ToString(CultureInfo.InvariantCulture));

            int waitTick = Environment.TickCount;
            int interfaceIndex;
            // Upper bound on the adapter wait, in milliseconds; the timeout exception below
            // reports it together with the time actually waited.
            int adapterWaitMs = 60000;
            AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                + " phase=tun_adapter status=start first=" + (firstTime ? "yes" : "no"));
            // Give the wait a voice while the first-time adapter setup may
            // still be running.
            bool ok;
            // The timer is created only when the hint may need to change. A null resource is legal
            // in using. The period is Infinite, so it fires once after 10000 ms, and
            // disposing it ends the hint once the wait returns.
            using (AdapterWaitHintPolicy.NeedsSwitch(firstTime)
                ? new System.Threading.Timer(delegate
                {
                    // A late callback of a superseded attempt does nothing, and HintAt decides
                    // from the elapsed wait whether the long-wait text is due.
                    if (IsStale(epoch)) return;
                    if (AdapterWaitHintPolicy.HintAt(
                        Environment.TickCount - waitTick, firstTime)
                        == AdapterWaitHint.LongWait)
                        OnCurrentUi(epoch, () => SetStatusHint(
                            "Windows создаёт сетевое подключение — иногда это занимает до минуты"));
                }, null, 10000, System.Threading.Timeout.Infinite)
                : null)
            {
                // The staleness check lets the wait end early. Each commit the wait makes runs
                // through RunConnectOperation, so it is applied only while this epoch is current.
                ok = _tun.WaitForAdapter(adapterWaitMs, out interfaceIndex,
                    () => IsStale(epoch),
                    commit => RunConnectOperation(epoch, commit));
            }
            // Checked before the failure branch so a superseded attempt returns 0 instead of
            // throwing a timeout that belongs to no current attempt.
            if (IsStale(epoch)) return 0;
            if (!ok)
            {
                int waited = Environment.TickCount - waitTick;
                // Sampled after the wait; a live process means the adapter is only slow, a dead
                // one means setup failed.
                bool alive = _tun.IsRunning;
                AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                    + " phase=tun_adapter status=fail elapsed_ms="
                    + waited.ToString(CultureInfo.InvariantCulture) + " process="
                    + (alive ? "alive" : "dead"));
                // Distinct type so the caller can keep the first-time
                // recognition window: a timeout with a live process is a
                // slow wizard, not a network fault.
                if (alive) throw new TunAdapterTimeoutException(waited, adapterWaitMs);
                throw new IOException("adapter did not appear");
            }
            AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                + " phase=tun_adapter status=ok elapsed_ms="
                + (Environment.TickCount - waitTick).ToString(CultureInfo.InvariantCulture) + " if="
                + interfaceIndex.ToString(CultureInfo.InvariantCulture));
            // The new adapter is idle and proven until attach moves it to Attached. Clearing the
            // suspect flag also resets _tunResumedSinceDetach.
            if (!RunConnectOperation(epoch, () =>
            {
                _tunState = TunSessionState.IdleProven;
                ClearTunSuspect(TunStopReasonRecreate);
            })) return 0;

            // Only a real adapter counts as "seen" — a failed first
            // attempt deserves the same recognition window again.
            if (firstTime)
            {
                // A failed save is only logged; the adapter exists, so the connect goes on and the
                // next run simply gets the first-time window again.
                try { AppSettings.TunAdapterSeen = true; }
                catch (Exception ex)
                {
                    AppLog.Write("tun_adapter_seen_save_fail " + ex.GetType().Name
                        + ": " + ex.Message);
                }
            }
            return interfaceIndex;
        }

        /// <summary>Snapshot of what the shared TunReusePolicy needs.
        /// Reuse is TUN-only by construction: nothing here depends on the
        /// connection mode.</summary>
        private TunReuseInput BuildTunReuseInput()
        {
            // IdleMs counts from the last detach; it is only meaningful for the IdleProven state,
            // which is the only state for which it is logged.
            var input = new TunReuseInput
            {
                State = _tunState,
                ProcessAlive = _tun.IsRunning,
                Suspect = _tunSuspect,
                ResumedSinceDetach = _tunResumedSinceDetach,
                IdleMs = Environment.TickCount - _tunDetachedTick,
                IdleTimeoutMs = TunIdlePolicy.IdleStopMs,
                ProcessSocksPort = _tun.RunningSocksPort,
                WantedSocksPort = _sessionPorts.Socks,
                ProcessDirectSignature = _tun.RunningDirectSignature,
                WantedDirectSignature = _attemptDirectRules.Signature(),
            };
            // Ownership is proven, never assumed. Skip the scan where it
            // cannot matter.
            if (input.State == TunSessionState.IdleProven
                && input.ProcessAlive && !input.Suspect && !input.ResumedSinceDetach)
            {
                // The ownership scan runs only when reuse is possible at all: an idle-proven,
                // live, unsuspected process with no resume since detach. Otherwise
                // ProvenInterfaceIndex keeps its default.
                input.ProvenInterfaceIndex = LegacyTunOwnership.FindProvenOwnedAdapterIndex();
                // AdapterUp is probed only for a found index; with none, the policy sees no proven
                // adapter.
                if (input.ProvenInterfaceIndex > 0)
                    input.AdapterUp = AdapterIsUp(input.ProvenInterfaceIndex);
            }
            return input;
        }

        /// <summary>True when the adapter with this IPv4 index is Up. No
        /// matching adapter counts as not up.</summary>
        private static bool AdapterIsUp(int ipv4Index)
        {
            // The first candidate with a matching IPv4 index decides; Up gives true and any other
            // status gives false.
            foreach (var c in TunProcess.CollectCandidates())
                if (c.Ipv4Index == ipv4Index)
                    return c.Status == System.Net.NetworkInformation.OperationalStatus.Up;
            return false;
        }

        /// <summary>Short, logged name for the process a recreate is about
        /// to stop.</summary>
        private static string TunStopReasonForRecreate(string policyReason)
        {
            // Known policy reasons map to shared stop-reason constants; any other reason keeps its
            // text behind a prefix, so "x" becomes "recreate:x".
            if (policyReason == TunStopReasonSuspect) return TunStopReasonSuspect;
            if (policyReason == "resumed") return TunStopReasonResume;
            if (policyReason == "idle_timeout") return TunStopReasonIdle;
            if (policyReason == "state_starting") return TunStopReasonCancelStarting;
            return "recreate:" + policyReason;
        }

        /// <summary>
        /// Logging names for the session state; any value not listed logs as "none".
        /// </summary>
        private static string TunStateName(TunSessionState state)
        {
            switch (state)
            {
                case TunSessionState.Starting: return "starting";
                case TunSessionState.IdleProven: return "idle_proven";
                case TunSessionState.Attached: return "attached";
                default: return "none";
            }
        }

        /// <summary>
        /// Marking twice is allowed: the log notes already=1 and the reason is overwritten by the
        /// latest source.
        /// </summary>
        private void MarkTunSuspect(string source)
        {
            AppLog.Write("tun_suspect source=" + source
                + " state=" + TunStateName(_tunState)
                + (_tunSuspect ? " already=1" : ""));
            _tunSuspect = true;
            _tunSuspectReason = source;
        }

        private void MarkTunSuspectFrom(TunSuspectSource source, string detail)
        {
            // The policy filters sources, so some failures are logged by the caller but never make
            // the process suspect.
            if (!TunSuspectPolicy.IsSuspect(source)) return;
            MarkTunSuspect(detail);
        }

        private void ClearTunSuspect()
        {
            // Default clear used when ownership has been checked and found good.
            ClearTunSuspect("verified");
        }

        private void ClearTunSuspect(string by)
        {
            // The resume flag is cleared even when the process was not suspect, so a verified or
            // recreated process becomes reusable again.
            _tunResumedSinceDetach = false;
            if (!_tunSuspect) return;
            AppLog.Write("tun_suspect cleared source=" + (_tunSuspectReason ?? "?")
                + " by=" + by);
            _tunSuspect = false;
            _tunSuspectReason = null;
        }

        /// <summary>Update the staging hint, from any thread. The splash
        /// stage text names the real step in progress so a legitimately
        /// long tunnel setup never looks like a hang. Rebuilds the counter
        /// layout because the hint is the counter line's first segment.
        /// Dropped once the attempt is no longer connecting: a stage
        /// callback that loses its race with the operation timeout must
        /// not rewrite a finished splash.</summary>
        private void SetStatusHint(string text)
        {
            // Off the UI thread, the call is marshalled and repeated on the UI thread. When a
            // resource attempt is set, OnCurrentUi ties the update to that attempt, so a
            // superseded attempt cannot change the hint.
            if (InvokeRequired)
            {
                var attempt = _resourceAttempt;
                if (attempt.HasValue)
                    OnCurrentUi(attempt.Value, () => SetStatusHint(text));
                else OnUi(() => SetStatusHint(text));
                return;
            }
            // Only a connecting splash shows stage hints; in any other state the text is dropped
            // and the counters are not rebuilt.
            if (_state != ConnectionState.Connecting) return;
            _statusHint = text;
            UpdateCounters();
        }

        /// <summary>
        /// The IPv6 caveat is checked first, so when both may leak only the IPv6 text is shown;
        /// null means no caveat.
        /// </summary>
        private string DescribeTunnelCaveat()
        {
            if (_routes.Ipv6MayLeak) return "часть сайтов может открываться мимо VPN";
            if (_routes.DnsMayLeak) return "часть запросов может идти мимо VPN";
            return null;
        }

        /// <summary>Browser bypass for the HTTP inbound is immutable. Restart
        /// only the core so sing-box learns the new requesting process path.</summary>
        private void RestartCoreForBrowserOnly(VlessLink active, BypassRules bypass,
            int coreBudgetMs, int epoch)
        {
            // The IP ranges are computed for BrowserOnly mode before the guarded step, and the
            // same list is used for the config and for _coreIpRanges.
            string restartIpRangesLine;
            var restartIpRanges = IpRangesForCoreStart(
                ConnectionMode.BrowserOnly, bypass, null, 0, out restartIpRangesLine);
            if (!RunConnectOperation(epoch, () =>
            {
                // Every step from writing the config to starting the core runs inside one
                // epoch-guarded operation, so a superseded attempt neither rewrites the config nor
                // kills the running core.
                string config = XrayConfigBuilder.BuildOnPorts(active, bypass,
                    ConnectionMode.BrowserOnly, _sessionPorts.Pair, restartIpRanges);
                _coreIpRanges = restartIpRanges;
                WriteIpRangesLine(restartIpRangesLine);
                File.WriteAllText(AppPaths.ConfigPath, config);
                // The old core is stopped before the new one starts, since both would need the
                // same session ports.
                if (_core.IsRunning) StopCore();
                PrepareCoreLogRun(active, null, config);
                try
                {
                    _core.Start(AppPaths.CoreExePath, AppPaths.ConfigPath,
                        AppPaths.CoreLogPath, epoch);
                }
                catch (System.ComponentModel.Win32Exception launch)
                {
                    // A launch failure is recorded for the core start block diagnosis and then
                    // rethrown, so the caller still sees the Win32Exception.
                    CoreStartBlock.MarkCoreRestartSpawn(launch);
                    throw;
                }
            })) return;
            if (!_connectionOperations.PublishIfCurrent(epoch,
                () => _connectPhaseForDiag = "restart_browser_only")) return;
            var report = new LocalPortWaitReport();
            var portWait = WaitForCoreReady(ConnectionMode.BrowserOnly, coreBudgetMs, epoch, report);
            // Any result other than Open fails the restart; Blocked gets its own exception type so
            // callers can tell a loopback block from a core that did not come up.
            if (portWait != LocalPortWait.Open)
            {
                string summary = "core did not open its local port after restart "
                    + CoreReadyReport.ProbeSummary(portWait, report);
                if (portWait == LocalPortWait.Blocked)
                    throw new CoreLoopbackBlockedException(summary);
                throw new IOException(summary);
            }
            AppLog.Write("core_restarted_for_browser_only");
        }

        private LocalPortWait WaitForCoreReady(ConnectionMode mode, int budgetMs, int epoch,
            LocalPortWaitReport report)
        {
            // The port to wait on depends on the mode and the session port pair.
            int port = ConnectionModes.ReadyPort(mode, _sessionPorts.Pair);
            // Only an extended budget gets a timer; it fires once after 30000 ms and shows the
            // budget's hint text if this epoch is still current. Disposing it at the end of the
            // wait cancels the hint.
            using (CoreReadyBudget.IsExtended(budgetMs)
                ? new System.Threading.Timer(delegate
                {
                    if (IsStale(epoch)) return;
                    OnCurrentUi(epoch, () => SetStatusHint(
                        CoreReadyBudget.HintTextFor(budgetMs)));
                }, null, 30000, System.Threading.Timeout.Infinite)
                : null)
                return ConnectionModeController.WaitForLocalPortDetailed(port, budgetMs,
                    () => _core.IsRunning, report, () => _core.AnnouncedStarted);
        }

        /// <summary>One repair after a loopback ownership race: log the
        /// failed wait and the core's tail, then respawn the same config
        /// after a settle pause.</summary>
        private bool RetryStuckCore(int epoch, int n, string connectSource, ConnectionMode mode,
            int coreBudgetMs, VlessLink active, string dialAddress, string config,
            ref LocalPortWait portWait, ref LocalPortWaitReport portReport, ref int spawnMs,
            ref int waitMs)
        {
            // Logs the failed wait and the retry number before anything is replaced, so the log
            // shows why the respawn happened.
            AppLog.Write(CoreReadyRetry.Line(n, connectSource, portWait, waitMs, portReport));
            // Keep the failed process's diagnostic view before the next spawn.
            WriteCoreTailLines(ReadCoreRunTailForWire());
            // The fixed 5000 ms pause gives the previous process time to let go of the loopback
            // port before the same config is spawned again.
            return RespawnCore(epoch, mode, coreBudgetMs, active, dialAddress,
                config, 5000, ref portWait, ref portReport,
                ref spawnMs, ref waitMs);
        }

        /// <summary>Replace core after a loopback race and wait up to the full
        /// budget. A superseded attempt must not launch.</summary>
        /// <param name="pauseMs">Pause after stopping old core, before prepare+spawn.</param>
        private bool RespawnCore(int epoch, ConnectionMode mode, int coreBudgetMs,
            VlessLink active, string dialAddress, string config, int pauseMs,
            ref LocalPortWait portWait, ref LocalPortWaitReport portReport,
            ref int spawnMs, ref int waitMs)
        {
            // A false return from any step means the epoch was superseded; callers must then treat
            // the ref values as not refreshed.
            if (!RunConnectOperation(epoch, () => { if (_core.IsRunning) StopCore(); })) return false;
            // The pause is sliced so staleness is checked between sleeps. It ends after
            // ceil(pauseMs / SleepSliceMs) sleeps and may overshoot by less than one
            // slice.
            for (int elapsed = 0; elapsed < pauseMs; elapsed += SleepSliceMs)
            {
                if (IsStale(epoch)) return false;
                Thread.Sleep(SleepSliceMs);
            }
            // Checked again after the last slice, because the loop's final sleep may end after the
            // epoch changed.
            if (IsStale(epoch)) return false;
            if (!_connectionOperations.PublishIfCurrent(epoch,
                () => _connectPhaseForDiag = "core_start"))
                return false;
            int spawnTick = Environment.TickCount;
            if (!RunConnectOperation(epoch, () =>
            {
                // The config file is rewritten, so the respawn always starts from the same config
                // text as the failed run.
                File.WriteAllText(AppPaths.ConfigPath, config);
                PrepareCoreLogRun(active, dialAddress, config);
                _core.Start(AppPaths.CoreExePath, AppPaths.ConfigPath, AppPaths.CoreLogPath,
                    epoch);
            })) return false;
            // spawnMs is updated as soon as the spawn returns, so a later stale exit can leave a
            // fresh spawnMs beside the old portWait and waitMs.
            spawnMs = Environment.TickCount - spawnTick;
            AppLog.Write("core_start ok pid=" + (_core.Pid.HasValue
                            ? _core.Pid.Value.ToString(CultureInfo.InvariantCulture) : "none")
                        + " seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                        + " spawn_ms=" + spawnMs.ToString(CultureInfo.InvariantCulture));
            if (IsStale(epoch)) return false;
            if (!_connectionOperations.PublishIfCurrent(epoch,
                () => _connectPhaseForDiag = "core_ready"))
                return false;
            int waitTick = Environment.TickCount;
            // A new report for each wait, so the caller never mixes probe details from the
            // previous process with this one.
            portReport = new LocalPortWaitReport();
            portWait = WaitForCoreReady(mode, coreBudgetMs, epoch, portReport);
            waitMs = Environment.TickCount - waitTick;
            return true;
        }

        /// <summary>"On demand" tunnel detach: the whole-machine tunnel goes
        /// down but, after a clean detach, the sing-box process lingers as
        /// an idle spare. An unclean detach stops the process.</summary>
        private void DetachTunnelCore()
        {
            // preState is captured first, because the branches below change _tunState.
            var preState = _tunState;
            // A stop is already underway: leave it alone, or it would race
            // that rollback.
            if (_tunStopping)
            {
                // Only the flags are cleared here; routes and the process belong to the stop that
                // is already running.
                _tunnelUp = false;
                ApiBypassGuard.Session.Armed = false;
                return;
            }
            // A tunnel that is still starting has no clean detach to do, so it is stopped
            // outright.
            if (preState == TunSessionState.Starting)
            {
                StopTunnel(TunStopReasonCancelStarting);
                return;
            }
            bool procAlivePre = _tun.IsRunning;
            // No session state but a live process means a start that had not yet recorded its
            // state; it is stopped the same way.
            if (preState == TunSessionState.None && procAlivePre)
            {
                StopTunnel(TunStopReasonCancelStarting);
                return;
            }
            // No state and no saved route snapshot means nothing was changed, so only the flags
            // are reset.
            if (preState == TunSessionState.None && !_routes.HasPendingSnapshot)
            {
                _tunnelUp = false;
                ApiBypassGuard.Session.Armed = false;
                return;
            }
            int detachTick = Environment.TickCount;
            AppLog.Write("rollback_phase phase=begin source=session fast=no kind=detach");
            _tunnelUp = false;
            // Cleared up front so a later connect does not treat this session as a reuse.
            _tunReusedThisAttempt = false;
            ApiBypassGuard.Session.Armed = false;
            DetachResult detach = null;
            try
            {
                int phase = Environment.TickCount;
                // Detach restores routes and DNS from the snapshot within the route tool timeout;
                // the result says whether it was clean, verified or left an adapter behind.
                detach = _routes.Detach(RouteToolTimeoutMs);
                foreach (var w in detach.Warnings)
                    AppLog.Write("route_restore_warning " + w);
                if (!detach.Restore.Success)
                    AppLog.Write("route_restore_fail " + detach.Restore.ErrorSummary);
                AppLog.Write("tun_detach " + detach.Summary()
                    + " state=" + TunStateName(preState)
                    + " alive=" + (procAlivePre ? "1" : "0"));
                AppLog.Write("rollback_phase phase=routes_dns status="
                    + (detach.Clean ? "ok" : "partial")
                    + " elapsed_ms=" + (Environment.TickCount - phase)
                        .ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                AppLog.Write("route_restore_fail " + ex.GetType().Name + ": " + ex.Message);
                AppLog.Write("rollback_phase phase=routes_dns status=fail error="
                    + ex.GetType().Name);
            }
            AppLog.Write("rollback_phase phase=complete source=session elapsed_ms="
                + (Environment.TickCount - detachTick).ToString(CultureInfo.InvariantCulture));
            // A null result, from a throwing Detach, is handled like an unclean detach.
            if (detach == null || !detach.Clean)
            {
                if (detach != null && detach.Leftover)
                    AppLog.Write("tun_detach_leftover if="
                        + detach.TunInterfaceIndex.ToString(CultureInfo.InvariantCulture)
                        + (detach.LeftoverRetried ? " retried=1" : ""));
                // A process that outlived an unclean detach is never kept as a spare: it is
                // stopped, with a suspect reason when ownership was not verified or an adapter was
                // left over.
                if (_tun.IsRunning)
                {
                    // Unproven ownership means the process cannot be shown
                    // to be ours any more — stop it, but say why.
                    if (detach == null || !detach.Verified)
                    {
                        MarkTunSuspectFrom(TunSuspectSource.DetachUnverified, "detach_unverified");
                        StopTunnel(TunStopReasonSuspect);
                    }
                    else if (detach.Leftover)
                    {
                        MarkTunSuspectFrom(TunSuspectSource.DetachLeftover, "detach_leftover");
                        StopTunnel(TunStopReasonSuspect);
                    }
                    else
                        StopTunnel(TunStopReasonDetachUnclean);
                    return;
                }
                // The process is already gone, so only the state is reset and the network
                // transition is marked.
                _tunState = TunSessionState.None;
                NetworkTransition.Mark(TeardownTransitionMs);
                return;
            }
            if (_tun.IsRunning)
            {
                // A process that was already an idle spare keeps its original detach time, so the
                // idle timeout counts from the first detach and not from this one.
                if (preState != TunSessionState.IdleProven)
                    _tunDetachedTick = Environment.TickCount;
                _tunState = TunSessionState.IdleProven;
                // The idle timer is started on the UI thread; when it expires, the idle spare can
                // be stopped.
                OnUi(() => StartTunIdleTimer());
            }
            else
                _tunState = TunSessionState.None;
            NetworkTransition.Mark(TeardownTransitionMs);
        }

        /// <summary>Stop the tunnel. The fast path removes routes and
        /// force-stops the process without waiting out a graceful sing-box
        /// shutdown. Both stages run even if one throws — a failed process
        /// stop must never skip the route restore.</summary>
        private void StopTunnel(string reason)
        {
            StopTunnel(reason, false);
        }

        private void StopTunnel(string reason, bool fast)
        {
            StopTunnel(reason, fast, 0);
        }

        private TunnelCleanupResult StopTunnelCore(string reason, bool fast, int gracefulMs)
        {
            // Each stage can clear only its own flag in result, so the caller can tell a failed
            // process stop from a failed route restore.
            var result = new TunnelCleanupResult();
            int total = Environment.TickCount;
            AppLog.Write("rollback_phase phase=begin source=session fast="
                + (fast ? "yes" : "no") + " kind=stop");
            _tunnelUp = false;
            ApiBypassGuard.Session.Armed = false;
            try
            {
                int phase = Environment.TickCount;
                // The process is stopped first; a throw is caught and logged so the route restore
                // below still runs.
                StopTunProcess(reason, fast, gracefulMs);
                AppLog.Write("rollback_phase phase=tun_stop status=done elapsed_ms="
                    + (Environment.TickCount - phase).ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                AppLog.Write("tun_stop_fail " + ex.GetType().Name + ": " + ex.Message);
                result.ProcessStopped = false;
                AppLog.Write("rollback_phase phase=tun_stop status=fail error="
                    + ex.GetType().Name);
            }
            try
            {
                int phase = Environment.TickCount;
                // The fast path gives the restore the shorter 2000 ms budget instead of
                // RouteToolTimeoutMs.
                var restore = _routes.RestoreFromBackupIfAny(
                    fast ? 2000 : RouteToolTimeoutMs);
                // Warnings from the restore are logged even when it succeeded.
                foreach (var w in _routes.Warnings)
                    AppLog.Write("route_restore_warning " + w);
                if (!restore.Success)
                {
                    result.RoutesRestored = false;
                    AppLog.Write("route_restore_fail " + restore.ErrorSummary);
                }
                AppLog.Write("rollback_phase phase=routes_dns status="
                    + (restore.Success ? "ok" : "partial") + " elapsed_ms="
                    + (Environment.TickCount - phase).ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                AppLog.Write("route_restore_fail " + ex.GetType().Name + ": " + ex.Message);
                result.RoutesRestored = false;
                AppLog.Write("rollback_phase phase=routes_dns status=fail error="
                    + ex.GetType().Name);
            }
            AppLog.Write("rollback_phase phase=complete source=session elapsed_ms="
                + (Environment.TickCount - total).ToString(CultureInfo.InvariantCulture));
            // Marked whatever the outcome, so the network changes made by this teardown are
            // flagged in either case.
            NetworkTransition.Mark(TeardownTransitionMs);
            // A stop counts as done only if it did not throw and the process is no longer running
            // now.
            result.ProcessStopped = result.ProcessStopped && !_tun.IsRunning;
            return result;
        }

        private void StopTunProcessCore(string reason, bool fast, int gracefulMs)
        {
            var stateBefore = _tunState;
            bool aliveBefore = _tun.IsRunning;
            // A process counts as idle here when it is not attached and no route snapshot is
            // pending; the policy uses that to choose the graceful wait.
            bool idleProven = stateBefore != TunSessionState.Attached
                && !_routes.HasPendingSnapshot;
            // A positive gracefulMs overrides the policy; 0 means use the policy value.
            int graceful = gracefulMs > 0
                ? gracefulMs
                : TunIdlePolicy.GracefulStopMs(fast, idleProven);
            int force = TunIdlePolicy.ForceWaitMs(fast);
            AppLog.Write("tun_stop reason=" + reason
                + " state=" + TunStateName(stateBefore)
                + " alive=" + (aliveBefore ? "1" : "0")
                + " graceful_ms=" + graceful.ToString(CultureInfo.InvariantCulture)
                + (_tunSuspect ? " suspect=" + (_tunSuspectReason ?? "1") : ""));
            // Session state is reset before the stop, so nothing can offer the process for reuse
            // while it is shutting down.
            _tunState = TunSessionState.None;
            _tunReusedThisAttempt = false;
            _tunResumedSinceDetach = false;
            _tunTunnelHealthFails = 0;
            OnUi(() => StopTunIdleTimer());
            int processTick = Environment.TickCount;
            // DetachTunnelCore checks this flag and leaves the teardown alone while it is set;
            // finally clears it even if Stop throws.
            _tunStopping = true;
            try { _tun.Stop(force, graceful); }
            finally { _tunStopping = false; }
            // The logged outcome is the result Stop recorded for this stop.
            AppLog.Write("tun_stop_done reason=" + reason + " outcome="
                + _tun.LastStopOutcome + " elapsed_ms="
                + (Environment.TickCount - processTick)
                    .ToString(CultureInfo.InvariantCulture));
        }

        private void StopIdleTunnelForBrowserOnly()
        {
            // Only an idle spare is stopped, and only when no connection is in progress or up,
            // because that connection may still want to reuse the spare.
            if (_tunState != TunSessionState.IdleProven || !_tun.IsRunning
                || _state == ConnectionState.Connecting || _state == ConnectionState.Connected)
                return;
            ObserveCleanup(QueueCleanup(() =>
            {
                // The same conditions are checked again when the queued cleanup runs, because a
                // connect may have started or the process changed while the job waited.
                if (_tunState == TunSessionState.IdleProven && _tun.IsRunning
                    && _state != ConnectionState.Connecting
                    && _state != ConnectionState.Connected)
                    StopTunnel(TunStopReasonBrowserOnly);
            }));
        }
    }
}
