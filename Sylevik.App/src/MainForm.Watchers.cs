using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Sylevik.Core;
using Sylevik.App.Ui;
using WinIcon = Sylevik.App.Ui.LineIcons.Glyph;

namespace Sylevik.App {
  /// <summary>The app's main window: state, the Connect/Disconnect logic, tray and log.</summary>
  public sealed partial class MainForm : Form, IMessageFilter, ITrayHost {

    // The network came back after a suspend/resume or an adapter change. A healthy tunnel is left
    // alone (the OS session was never really lost), an unhealthy one is recovered.
    private void HandleResumeTrigger(ResumeTrigger trigger) {
      if (_demo) return;
      if (SessionEndingNow()) {
        // Raised by the socket churn of an in-progress log-off, not by a real network recovery.
        AppLog.Write("resume_skipped trigger=" + trigger + " reason=session_ending");
        return;
      }

      // A connect is parked waiting for the internet: when a real uplink comes back, nudge its
      // re-check now instead of leaving it to its own timer. No uplink - keep waiting.
      if (_noInternetWaiting && _state == ConnectionState.Error
        && trigger == ResumeTrigger.NetworkChanged && UplinkAvailability.IsRealUplinkUp()) {
        NudgeNoInternetWait();
        return;
      }

      // A reconnect wait is parked: a data path coming back is news, nudge it now instead of
      // waiting out more retries. A nudge that cannot run yet (the wait's timer is not running)
      // is remembered (_reconnectNudgePending) instead of dropped.
      if (_reconnecting && _reconnectWaiting && _reconnectTimer != null
        && trigger == ResumeTrigger.NetworkChanged && UplinkAvailability.IsRealUplinkUp()) {
        if (_reconnectTimer.Enabled) NudgeReconnectWait();
        else {
          _reconnectNudgePending = true;
          AppLog.Write("auto_reconnect_nudge_pending");
        }
        return;
      }

      // On a system resume an idle TUN session is stopped, and an attached one is marked suspect.
      if (trigger == ResumeTrigger.PowerResume) {
        ResetFastCheck(false); // health resumes with a fresh fast run on wake
        // The idle/attached check runs later on the cleanup queue and reads the TUN state there,
        // not now.
        ObserveCleanup(QueueCleanup(() => {
          _tunResumedSinceDetach = true;
          // A TUN session being connected is left running even when idle.
          if (_tunState == TunSessionState.IdleProven && _tun.IsRunning && _state != ConnectionState.Connecting) {
            AppLog.Write("tun_resume_idle_stop");
            StopTunnel(TunStopReasonResume);
          } else if (_tunState == TunSessionState.Attached) {
            MarkTunSuspectFrom(TunSuspectSource.PowerResume, "power_resume");
          }
        }));
      }

      // A resume that lands mid-connect can leave the attempt stalled on the resumed network.
      // Cancel the stuck attempt now (epoch bump strands its in-flight continuation) and restart
      // it on the resumed network.
      if (trigger == ResumeTrigger.PowerResume && _state == ConnectionState.Connecting) {
        AppLog.Write("resume_restart_connecting");
        AdvanceConnectEpoch(false);
        // Stopping the parked reconnect timer keeps it from firing alongside the fresh attempt.
        if (_reconnectTimer != null) _reconnectTimer.Stop();
        SetState(ConnectionState.Disconnected, "Отключено");
        BeginConnect("auto");
        return;
      }

      var kind = CurrentSessionKind();
      // True for every non-TUN session, so only a TUN session can report a dead transport here.
      var tunTransportAlive = _activeMode != ConnectionMode.FullTunnel || _tun.IsRunning;
      var action = ResumePolicy.Decide(kind, trigger, _core.IsRunning, tunTransportAlive,
        UplinkAvailability.IsRealUplinkUp());
      if (action == ResumeAction.Nothing) return;   // healthy system session - nothing to do

      AppLog.Write("resume_policy " + trigger + " -> " + action);
      if (action == ResumeAction.Recheck) {
        StartHealthProbe();
        return;
      }
      // The flag passed is false only for a system resume.
      BeginAutoReconnect(trigger != ResumeTrigger.PowerResume);
      // The wait a dead session falls into is nudged right away once the uplink is back,
      // instead of waiting for the next poll.
      if (trigger == ResumeTrigger.NetworkChanged && _reconnectPersist && _reconnectWaiting
        && _reconnectTimer != null && _reconnectTimer.Enabled && UplinkAvailability.IsRealUplinkUp()) {
        NudgeReconnectWait();
      }
    }

    /// <summary>One scheduled guard tick, serialized with the other connection operations.</summary>
    private async void ProxyGuardTick() {
      // Overlapping timer ticks are dropped while one is queued or running. The flag is cleared in
      // the finally block.
      if (_demo || _sessionEnding) return;
      if (_proxyGuardBusy) return;
      _proxyGuardBusy = true;
      // Only ProxyGuardTickCore sets this, when no proxy of ours is set. A tick that is dropped as
      // stale or fails stays non-calm.
      _proxyGuardSawCalm = false;
      // Captured before queuing behind other operations, so a connect that advances the epoch
      // meanwhile makes this tick a no-op.
      var epoch = _connectEpoch;
      try {
        // Serialized with restore/drop/connect: the decision re-reads state under the lock, and
        // a connect that moved on while this tick queued behind it makes the tick stale.
        int owner = _connectionOperations.Owner;
        await _connectionOperations.RunAsync(owner, () => {
          if (_connectEpoch != epoch || _teardownActive) return;
          ProxyGuardTickCore(epoch);
        }, true);
      } catch (Exception ex) {
        // Never let a guard fault climb into the timer callback.
        AppLog.Write("proxy_guard_fail " + ex.GetType().Name);
      } finally {
        _proxyGuardBusy = false;
      }
      // Runs after every tick that got past the busy check, including failed and stale ones, so
      // the timer can still stand down.
      RestProxyGuardIfQuiet();
    }

    /// <summary>Starts the guard timer if it is not running yet. Resets the calm count, so a watch
    /// that had stood down wakes up again.</summary>
    private void ArmProxyGuard(string why) {
      // Reset before the early return, so an already running guard also starts its calm count
      // over.
      _proxyGuardCalmTicks = 0;
      if (_demo || _proxyGuardTimer == null || _proxyGuardTimer.Enabled) return;
      _proxyGuardTimer.Start();
      AppLog.Write("proxy_guard_on why=" + why);
    }

    /// <summary>Arms the proxy guard from the start of a connection.</summary>
    /// <param name="trace">who from the launch pipeline called - for the log line</param>
    internal void WatchProxyFromStart(string trace) {
      ArmProxyGuard("start:" + trace);
    }

    private void RestProxyGuardIfQuiet() {
      if (_proxyGuardTimer == null) return;
      // The calm count grows only over back-to-back calm ticks. Any tick that did not set
      // _proxyGuardSawCalm, including a stale, faulted or skipped one, drops it to 0. Example:
      // calm, calm, calm gives 3; one busy tick in between gives 0.
      _proxyGuardCalmTicks = _proxyGuardSawCalm ? _proxyGuardCalmTicks + 1 : 0;
      var stillNeeded = _state == ConnectionState.Connected && _activeMode == ConnectionMode.BrowserOnly;
      // A stale trace on disk forces one more look, once the session is otherwise gone.
      bool traceOnDisk;
      // If the trace cannot be read, it counts as present, which keeps the guard watching rather
      // than resting it early.
      try { traceOnDisk = _systemProxy.HasTraceOnDisk; } catch (Exception) { traceOnDisk = true; }
      if (ProxyGuardPolicy.ShouldKeepWatching(stillNeeded, traceOnDisk, _proxyGuardCalmTicks)) return;
      _proxyGuardTimer.Stop();
      AppLog.Write("proxy_guard_rest calm=" + _proxyGuardCalmTicks.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>One guard look. Returns quietly whenever the proxy is still genuinely needed by a
    /// live session; on the dead-port symptom it pulls the settings down and tells the user once.
    /// A late UI update for a previous connection is discarded by the epoch.</summary>
    private void ProxyGuardTickCore(int epoch) {
      // A connection that is still coming up or going down legitimately holds a dead proxy reading.
      if (_state == ConnectionState.Connecting || _state == ConnectionState.Disconnecting) {
        ResetProxyGuardSeries();
        return;
      }

      SystemProxyState prox;
      // A failed read breaks the stuck streak rather than extending it.
      try { prox = _systemProxy.ReadState(); } catch (Exception ex) {
        AppLog.Write("proxy_guard_read_fail " + ex.GetType().Name + ": " + ex.Message);
        ResetProxyGuardSeries();
        return;
      }

      // No proxy of ours is set (off, cleared already, or someone else's): nothing for the guard
      // to do, and no streak to carry over.
      if (prox.Enable == 0 || !prox.Ours) { ResetProxyGuardSeries(); _proxyGuardSawCalm = true; return; }

      var listening = SystemProxy.IsPortListening(prox.Port);
      if (!ProxyRepairPolicy.ShouldTurnOff(prox.Enable, prox.Server, listening, _core.IsRunning)) {
        ResetProxyGuardSeries();
        return;
      }

      // The streak is read before this tick's increment, so the log, forced-repair and warning
      // policies all judge by the count of earlier stuck ticks. The first stuck tick sees 0.
      var streak = _proxyGuardStuck;
      var firstOfSeries = ProxyGuardPolicy.ShouldLog(streak);
      // The symptom itself plus the streak context. prox.Describe() carries the registry and the
      // WinHTTP lines.
      if (firstOfSeries)
        AppLog.Write("proxy_guard " + prox.Describe() + " listener=нет"
          + (streak > 0 ? " stuck=" + streak.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""));
      var disabled = RestoreSystemProxy("guard");
      // Repair further only what is still stuck: our proxy still set on a port nobody listens on.
      var snapshot = ReadProxyStateSafely();
      // A failed re-read counts as resolved, the same as proxy off, not ours, or a listener now
      // present.
      if (snapshot == null || snapshot.Enable == 0 || !snapshot.Ours || SystemProxy.IsPortListening(snapshot.Port)) {
        // Resolved for now: drop the series, and tell the user only while the app is idle.
        ResetProxyGuardSeries();
        // The notice goes out only if this tick actually disabled something while idle. The state
        // is checked again on the UI thread because it may have changed since.
        if (disabled && _state == ConnectionState.Disconnected) {
          // The epoch-tagged UI call drops the update once a newer connection has taken over.
          OnCurrentUi(epoch, () => {
            if (_state == ConnectionState.Disconnected)
              SetState(ConnectionState.Disconnected, "Отключено. Старые настройки прокси сняты — интернет работает");
          });
        }
        return;
      }

      // Hard repair: force the LAN settings to direct when the policy says the ordinary restore
      // did not take.
      string note = null;
      if (ProxyGuardPolicy.ShouldForceWinInet(streak, snapshot.ConnectionsKnown, snapshot.ConnectionsProxyOn,
          ProxyRepairPolicy.IsOurProxy(snapshot.ConnectionsServer))) {
        var forced = _systemProxy.ForceLanDirect(ref note);
        AppLog.Write("proxy_guard_hard how=" + note + " ok=" + (forced ? "1" : "0"));
      }
      // The streak grows only when the symptom survives the ordinary restore. Every resolved path
      // goes through ResetProxyGuardSeries instead.
      _proxyGuardStuck = streak + 1;
      if (firstOfSeries)
        AppLog.Write("proxy_guard_stuck n=" + _proxyGuardStuck.ToString(System.Globalization.CultureInfo.InvariantCulture)
          + " restore=" + (disabled ? "ok" : "blocked")
          + " ключи=" + snapshot.RegistryEnable.ToString(System.Globalization.CultureInfo.InvariantCulture)
          + " подключения=" + (snapshot.ConnectionsKnown ? (snapshot.ConnectionsProxyOn ? "вкл" : "выкл") : "?"));
      // _proxyGuardWarned is per series and cleared by ResetProxyGuardSeries. _proxyStuckWarned is
      // not cleared there, so a later series does not repeat WarnProxyStuck.
      if (ProxyGuardPolicy.ShouldWarnUser(streak) && !_proxyGuardWarned) {
        _proxyGuardWarned = true;
        if (!_proxyStuckWarned) { _proxyStuckWarned = true; WarnProxyStuck(); }
      }
    }

    /// <summary>A connection resolved: forget the series, so a later stop is logged fresh.</summary>
    private void ResetProxyGuardSeries() {
      _proxyGuardStuck = 0;
      _proxyGuardWarned = false;
    }

    /// <summary>The user's manual repair, for the case the app stops with its network settings still
    /// overridden. It routes through the same idempotent recovery the cleanup uses and says
    /// what actually changed.</summary>
    private async void RepairNetwork() {
      if (_demo) return;
      AppLog.Write("repair_network requested by user");
      // Closed against the current epoch before it is advanced, so the record belongs to the
      // session being torn down.
      CloseSelfHealWithoutSeries("cancelled", _connectEpoch, _activeMode,
        "repair network requested before a decision");
      // Bumping the epoch strands continuations of the previous connection. repairEpoch later
      // tells whether this repair was itself superseded.
      var repairEpoch = AdvanceConnectEpoch(false);
      CancelAutoReconnect();
      SetState(ConnectionState.Disconnecting, "Возвращаем сетевые настройки…");
      NetworkRepairOutcome result;
      try {
        // Runs serialized with connect and guard work. The core step reports success only if the
        // core is really no longer running.
        result = await _connectionOperations.RunAsync(_connectionOperations.Owner, () => NetworkRepairRunner.Run(
          () => StopTunnel(TunStopReasonRepair, false, 0),
          () => { StopCore(); return !_core.IsRunning; },
          () => RestoreSystemProxy(TunStopReasonRepair),
          failure => AppLog.Write("repair_network_phase_fail " + failure)), null, true);
      } catch (Exception ex) {
        AppLog.Write("repair_network_fail " + ex.GetType().Name);
        // A thrown repair reads as failure, and the notice falls back to the generic "could not
        // verify" text.
        result = null;
      }
      // Disposed mid-await or superseded: nothing to update.
      if (IsDisposed || Disposing || IsStale(repairEpoch)) return;

      var ok = result != null && result.Success;
      AppLog.Write("repair_network_result " + (result == null ? "unknown" : result.Summary()));
      // Clear the session fact, not just the strings: a fact left at its last value would keep
      // arguing the app is connected.
      _nodeName = null;
      _sessionDialAddress = null;
      _sessionOwnedProbeAllowed = true;
      _modeFallbackReason = null;
      _modeFallbackDiagnosis = null;
      _modeCaveat = null;
      // Settle the mode line on the selection, not the session's last proven fact - the repair
      // just tore that session down.
      _activeMode = _selectedMode;
      // The state is set before the counters and mode line are refreshed, so they read the
      // disconnected state.
      SetState(ConnectionState.Disconnected,
        ok ? "Отключено. Сетевые настройки возвращены"
           : "Отключено. Сетевые настройки вернуть не удалось");
      UpdateCounters();
      UpdateModeLine();
      if (ok) {
        ShowNotice(WinIcon.CircleCheck, GlyphTone.Success,
          "Сетевые настройки возвращены",
          "Прокси снят, маршруты и адреса DNS восстановлены. Если страницы"
          + " всё равно не открываются, закройте и откройте браузер заново — он мог запомнить прежние настройки.");
      } else {
        // Name what failed: the per-item flags say which part could not be restored; the log
        // holds the details.
        var detail = result == null
          ? "Не удалось проверить результат восстановления."
          : ((!result.RoutesRestored ? "Не удалось вернуть маршруты или адреса DNS. " : "")
           + (!result.ProxyRestored ? "Не удалось вернуть настройки прокси. " : "")
           + (!result.CoreStopped || !result.TunnelStopped ? "Не удалось остановить компоненты подключения." : ""));
        ShowNotice(WinIcon.TriangleAlert, GlyphTone.Warn,
          "Сеть вернуть не удалось", detail.Trim()
          + " Подробности записаны в журнал. Можно повторить «Починить сеть».");
      }
    }

    // The connected tick: each watch below runs on its own pool thread behind its own busy flag,
    // and the periodic probe catches a session that died after connect.
    private void HealthTick() {
      if (_demo || _state != ConnectionState.Connected) return;
      // A dead core, or a dead TUN in TUN mode, is left to other paths, and these watches are
      // skipped.
      if (!_core.IsRunning || (_activeMode == ConnectionMode.FullTunnel && !_tun.IsRunning)) return;
      // Browser bypass of the system proxy.
      StartBrowserWatch();
      // Browser extensions that hold the browser's proxy setting.
      StartBrowserExtensionCheck();

      // Torrent ports not covered by the tunnel.
      StartTorrentPortWatch();

      // Network-change detection: does the tunnel still egress through the session's uplink
      // adapter (a local route query, no probe traffic).
      StartUplinkWatch();

      // Runs last, after the local-only watches have been queued.
      StartHealthProbe();
    }

    /// <summary>Local-only uplink verdict, run on a pool thread. A change reconnects the session.</summary>
    private void StartUplinkWatch() {
      // An index of 0 or below means no uplink was recorded for the session, and the watch is
      // skipped.
      if (_uplinkWatchBusy || _activeMode != ConnectionMode.FullTunnel || _sessionUplinkIndex <= 0) return;
      _uplinkWatchBusy = true;
      // Index and address are captured together on the UI thread, so the worker judges one
      // consistent pair.
      var index = _sessionUplinkIndex;
      var address = _sessionUplinkAddress;
      ThreadPool.QueueUserWorkItem(_ => UplinkWatchWorker(index, address));
    }

    private void UplinkWatchWorker(int index, string address) {
      string reason;
      try {
        reason = UplinkWatch.Verdict(index, address, CollectUplinkNics());
      } catch (Exception ex) {
        // Collection failures read as healthy: where interfaces cannot be enumerated,
        // firing an invented reconnect would be the stranger harm.
        reason = null;
        AppLog.Write("uplink_watch_fail " + ex.GetType().Name);
      }
      OnUi(delegate {
        // Cleared before any early return, so the next tick can start a new watch.
        _uplinkWatchBusy = false;
        // A result for an uplink the session no longer uses is ignored.
        if (reason == null || _state != ConnectionState.Connected || _activeMode != ConnectionMode.FullTunnel
          || _sessionUplinkIndex != index) return;
        // Throttles uplink reconnects to one per 60 s. TickCount subtraction stays correct across
        // the int wrap for gaps under about 24.8 days. Example: last reconnect at tick 1,000,000
        // and now 1,045,000 gives 45,000, which is under 60,000, so the change is dropped.
        if (Environment.TickCount - _uplinkReconnectTick < 60000) return;
        _uplinkReconnectTick = Environment.TickCount;
        AppLog.Write("uplink_changed reason=" + reason
          + " if=" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", reconnecting");
        // The ordinary reconnect pipeline.
        BeginConnect("auto");
      });
    }

    /// <summary>Live snapshot of the non-loopback adapters for the uplink watch. A failure of
    /// the enumeration itself propagates to the caller.</summary>
    private static IList<UplinkNic> CollectUplinkNics() {
      var result = new List<UplinkNic>();
      foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
        int index;
        IPInterfaceProperties props;
        try {
          props = nic.GetIPProperties();
          index = props.GetIPv4Properties().Index;
        } catch (NetworkInformationException) {
          continue;                                       // the interface vanished mid-scan
        } catch (PlatformNotSupportedException) {
          continue;
        }
        var ipv4 = new List<string>();
        foreach (var ua in props.UnicastAddresses) {
          // Only IPv4 addresses are compared by the verdict.
          if (ua.Address.AddressFamily == AddressFamily.InterNetwork) ipv4.Add(ua.Address.ToString());
        }
        var hasGateway = false;
        foreach (var gw in props.GatewayAddresses) {
          var gateway = gw.Address;
          if (gateway.AddressFamily == AddressFamily.InterNetwork && !IPAddress.Any.Equals(gateway)) {
            hasGateway = true;
            break;
          }
        }
        result.Add(new UplinkNic(index, nic.OperationalStatus == OperationalStatus.Up, ipv4, hasGateway,
          // The adapter our own tunnel created must never be read as a network change.
          TunProcess.IsOwnedAdapterName(nic.Name, "Sylevik")));
      }
      return result;
    }

    /// <summary>The first browser extension check of a connection; later checks are rechecks.</summary>
    private void StartBrowserExtensionCheck() {
      if (_browserExtBusy || _browserExtFirstDone) return;
      // Set before the probe starts, so each connection gets only one first check.
      _browserExtFirstDone = true;
      // A tick that finds the app no longer connected is recorded as such.
      var considered = _state == ConnectionState.Connected
        ? BrowserCheckSource.Session
        : BrowserCheckSource.TickWhileStopping;
      BeginBrowserExtensionProbe(considered, false, BrowserRecheckSource.Auto);
    }

    /// <summary>One recheck while the watch window is open.</summary>
    private void TryBrowserExtRecheck(BrowserRecheckSource source) {
      if (_demo || _browserExtBusy || !_browserExtWatching || _state != ConnectionState.Connected) return;
      // After the first probe, further rechecks are paced by BrowserRecheckPolicy.
      if (_browserExtProbed && !BrowserRecheckPolicy.ShouldProbe(
          source, Environment.TickCount - _browserExtProbeTick, _browserExtProbeMs, BrowserExtHurryOn())) return;
      BeginBrowserExtensionProbe(BrowserCheckSource.Recheck, true, source);
    }

    /// <summary>The armed tick of an open window: hurries on a recent browser-side event, keeps
    /// the long baseline otherwise - see BrowserRecheckPolicy.</summary>
    private void BrowserExtRecheckTick() {
      var hurry = BrowserExtHurryOn();
      if (_browserExtTimer != null) {
        var wanted = BrowserRecheckPolicy.TimerIntervalMs(hurry);
        if (_browserExtTimer.Interval != wanted) _browserExtTimer.Interval = wanted;
      }
      TryBrowserExtRecheck(BrowserRecheckPolicy.TickSource(hurry));
    }

    private bool BrowserExtHurryOn() {
      return _browserExtHurry && BrowserRecheckPolicy.HurryStillOn(
        Environment.TickCount - _browserExtHurryTick);
    }

    /// <summary>A browser-side event arrived: hurry the recheck tick if a window still watches.</summary>
    private void StartBrowserExtHurry() {
      _browserExtHurry = true;
      _browserExtHurryTick = Environment.TickCount;
      SyncBrowserExtWatch();
    }

    /// <summary>Single owner of the recheck timer: a watch is needed only while connected, while
    /// a holder has been found and while a fix has not been proven yet - a connection that never
    /// needed the fix stops right there and costs no repeat probes. Starting the timer is
    /// arming the window, so every new connection gets a fresh one.</summary>
    private void SyncBrowserExtWatch() {
      if (_browserExtTimer == null) return;
      if (_demo || _state != ConnectionState.Connected || _browserExtFixedShown
        || _browserExt == null || !_browserExt.Any) {
        if (_browserExtTimer.Enabled) _browserExtTimer.Stop();
        _browserExtWatching = false;
        _browserExtHurry = false;
        return;
      }
      if (!_browserExtWatching) {
        _browserExtWatching = true;
        // The shown tick is set only when a window opens, so later syncs do not restart its clock.
        _browserExtShownTick = Environment.TickCount;
      }
      var wanted = BrowserRecheckPolicy.TimerIntervalMs(BrowserExtHurryOn());
      if (_browserExtTimer.Interval != wanted) _browserExtTimer.Interval = wanted;
      if (!_browserExtTimer.Enabled) _browserExtTimer.Start();
    }

    /// <summary>Re-arm the rechecks for a new connection attempt.</summary>
    private void ResetBrowserExtSchedule() {
      _browserExtProbed = false;
      _browserExtProbeMs = 0;
      _browserExtHurry = false;
      _browserExtWatching = false;
      _browserExtFixedShown = false;
      if (_browserExtDoneTimer != null) _browserExtDoneTimer.Stop();
      SyncBrowserExtWatch();   // disconnect path: both timers go quiet
    }

    /// <summary>The "settings are handled" message appears only after the fix works. It holds
    /// until the done timer fires and then goes away on its own.</summary>
    private void ShowBrowserExtFixed() {
      _browserExtFixedShown = true;
      if (_browserExtDoneTimer == null) return;
      // Stop before Start restarts the full interval when the message is shown again.
      _browserExtDoneTimer.Stop();
      _browserExtDoneTimer.Start();
    }

    private void OnBrowserExtDoneTimer() {
      if (_browserExtDoneTimer != null) _browserExtDoneTimer.Stop();
      _browserExtFixedShown = false;
      UpdateModeLine();
    }

    private void BeginBrowserExtensionProbe(BrowserCheckSource source, bool recheck, BrowserRecheckSource reason) {
      // Both flags and the tick are set on the UI thread before queuing, so a recheck that arrives
      // meanwhile sees the probe as busy.
      _browserExtBusy = true;
      _browserExtProbed = true;
      _browserExtProbeTick = Environment.TickCount;
      ThreadPool.QueueUserWorkItem(_ => BrowserExtensionWorker(source, recheck, reason));
    }

    // Any failure inside the worker still leaves a printable verdict.
    private void BrowserExtensionWorker(BrowserCheckSource source, bool recheck, BrowserRecheckSource reason) {
      var started = Environment.TickCount;
      BrowserExtensionVerdict verdict = null;
      try {
        verdict = BrowserExtensionPolicy.Decide(
          BrowserExtensionScan.Read(),
          BrowserProxyPolicy.Read());
      } catch (Exception ex) {
        AppLog.Write("browser_ext_fail " + ex.GetType().Name);
        // A failed scan still produces a verdict, with an Unknown holder and a Crashed reason.
        verdict = new BrowserExtensionVerdict { Holder = BrowserProxyHolder.Unknown, Why = BrowserCheckWhy.Crashed };
      }
      verdict.Source = source;
      var captured = verdict;
      var elapsedMs = Environment.TickCount - started;
      OnUi(delegate {
        _browserExtBusy = false;
        // A negative elapsed value, seen when TickCount wraps, is stored as 0.
        _browserExtProbeMs = elapsedMs < 0 ? 0 : elapsedMs;
        if (captured == null) return;
        var prior = _browserExt;
        // A first probe uses a default decision with Keep false, so its verdict always replaces
        // the stored one.
        var decision = recheck ? BrowserRecheckPolicy.Judge(prior, captured) : new BrowserRecheckDecision();
        var keep = decision.Keep;
        if (!keep) _browserExt = captured;
        // The first probe always logs and reports. Later rechecks do so only when the holder
        // changes.
        if (!recheck) {
          LogBrowserExtVerdict(captured);
          ReportBrowserExtensions(captured);
          UpdateModeLine();
          return;
        }
        var cleared = decision.Cleared;
        // One recheck row per repeat key; repeats are gated by WriteGated.
        WriteGated("browser_ext_recheck",
          BrowserRecheckPolicy.RepeatKey(reason, cleared, captured.Unread.Count, decision.Why),
          BrowserRecheckPolicy.WireLine(reason, cleared, _browserExtProbeMs, captured.Unread.Count, decision.Why));
        if (!keep && (prior == null || prior.Holder != captured.Holder)) {
          LogBrowserExtVerdict(captured);
          ReportBrowserExtensions(captured);
        }
        // The fix is proven while the window is open: show the message.
        if (cleared && _browserExtWatching) {
          AppLog.Write(BrowserRecheckPolicy.ClearedLine(Environment.TickCount - _browserExtShownTick));
          ShowBrowserExtFixed();
        }
        UpdateModeLine();
      });
    }

    private static void LogBrowserExtVerdict(BrowserExtensionVerdict verdict) {
      AppLog.Write(BrowserExtensionPolicy.WireLine(verdict));
      foreach (var line in BrowserExtensionPolicy.UnreadLines(verdict)) AppLog.Write(line);
    }

    /// <summary>One telemetry event per holder per day; a changed holder is reported at once.</summary>
    private void ReportBrowserExtensions(BrowserExtensionVerdict verdict) {
      try {
        var holder = BrowserExtensionPolicy.HolderWord(verdict == null ? BrowserProxyHolder.Unknown : verdict.Holder);
        var firstReport = !string.Equals(holder, AppSettings.BrowserExtLastHolder, StringComparison.Ordinal);
        var last = AppSettings.BrowserExtReportedAtUtc;
        var now = DateTime.UtcNow;
        // A report goes out once per 24 h per holder. Same holder reported 20 h ago: skipped. 25 h
        // ago: sent. If the clock moved back past the stored time, now >= last fails, so the
        // report is sent and the stamp reset instead of being held off.
        if (!firstReport && last.HasValue && now - last.Value < TimeSpan.FromHours(24d) && now >= last.Value) return;
        _telemetry.Enqueue(BrowserExtensionPolicy.Event(verdict));
        // The stamp and holder are stored only after the event is queued, so a failed enqueue is
        // tried again next time.
        AppSettings.BrowserExtReportedAtUtc = now;
        AppSettings.BrowserExtLastHolder = holder;
      } catch (Exception ex) {
        AppLog.Write("browser_ext_report_fail " + ex.GetType().Name);
      }
    }

    /// <summary>One TCP-table read per connected tick, for system proxy sessions only. The
    /// successive-tick requirement lives in BrowserProxyWatch, because a single snapshot can be a
    /// momentary burst.</summary>
    private void StartBrowserWatch() {
      if (_browserWatchBusy || _activeMode != ConnectionMode.BrowserOnly) return;
      _browserWatchBusy = true;
      ThreadPool.QueueUserWorkItem(_ => BrowserWatchWorker());
    }

    // A read that throws must still hand the UI a result, or the watch looks frozen.
    private void BrowserWatchWorker() {
      BrowserProxySample captured = null;
      try {
        // A failed read leaves captured null, and Observe is handed that null.
        captured = BrowserProxyWatch.Summarize(TcpTable.Established(), TcpTable.ProcessNames(), _sessionPorts.Http);
      } catch (Exception ex) {
        AppLog.Write("browser_watch_fail " + ex.GetType().Name + ": " + ex.Message);
      }
      OnUi(delegate {
        _browserWatchBusy = false;
        if (_state != ConnectionState.Connected || _activeMode != ConnectionMode.BrowserOnly) return;
        var next = _browserWatch.Observe(captured);
        if (next == BrowserProxyVerdict.Bypassing) {
          // Latched until a Healthy verdict clears it.
          if (_browserBypass) return;       // latched: one log line and one menu refresh per episode
          AppLog.Write("browser_bypass " + BrowserProxyWatch.Describe(captured, _browserWatch.Streak));
          _browserBypass = true;
          UpdateModeLine();
        } else if (next == BrowserProxyVerdict.Fine && _browserBypass) {
          AppLog.Write("browser_bypass cleared");
          _browserBypass = false;
          UpdateModeLine();
        }
      });
    }

    /// <summary>The torrent port scan of the connected tick, for TUN sessions only, serialized by
    /// _torrentWatchBusy like the other watches.</summary>
    private void StartTorrentPortWatch() {
      if (_torrentWatchBusy || _activeMode != ConnectionMode.FullTunnel) return;
      // Once reported, the session stops scanning for torrent ports.
      if (_torrentWatch.Announced) return; // already reported for the session: nothing left to watch
      _torrentWatchBusy = true;
      ThreadPool.QueueUserWorkItem(_ => TorrentPortWatchWorker());
    }

    private void TorrentPortWatchWorker() {
      var ports = CollectTorrentPorts();
      OnUi(delegate {
        _torrentWatchBusy = false;
        if (_state != ConnectionState.Connected || _activeMode != ConnectionMode.FullTunnel) return;
        var fresh = _torrentWatch.Observe(ports);
        // Only fresh ports are reported, and TakeReport decides whether this session may still
        // report.
        if (fresh > 0 && _torrentWatch.TakeReport()) {
          AppLog.Write("torrent_ports_uncovered fresh=" + fresh.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " known=" + _torrentWatch.KnownCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
          _telemetry.Enqueue(TorrentPortWatch.UncoveredEvent(fresh, _torrentWatch.KnownCount));
        }
      });
    }

    private static IList<int> CollectTorrentPorts() {
      try {
        return TorrentPortScan.CollectPorts(
          TcpTable.ListeningTcp(), TcpTable.ListeningUdp(), TcpTable.ProcessNames());
      } catch (Exception ex) {
        AppLog.Write("torrent_ports_fail " + ex.GetType().Name);
        return null; // unreadable is a verdict: nothing learned, nothing remembered
      }
    }

    private void StartHealthProbe() {
      if (_healthProbes.Busy || _state != ConnectionState.Connected) return;
      var prof = _activeProfile;
      if (prof == null) return;
      // Full Tunnel probes the resolved server address (see _sessionDialAddress) when there is
      // one; otherwise the profile's host is probed.
      var fullTunnel = _activeMode == ConnectionMode.FullTunnel;
      // Falls back to the profile host when no resolved dial address is recorded or the mode is
      // not TUN.
      var host = fullTunnel && !string.IsNullOrEmpty(_sessionDialAddress) ? _sessionDialAddress : prof.Host;
      var port = prof.Port;
      // Begin can decline to start a probe, for example while one is in flight. Nothing is queued
      // then.
      var probe = _healthProbes.Begin(_connectEpoch, host, port, fullTunnel, _sessionPorts.Http, _sessionOwnedProbeAllowed);
      if (probe != null) {
        // The start tick of the probe is what a new self-heal record is stamped with.
        _healthProbeStartedTick = Environment.TickCount;
        ThreadPool.QueueUserWorkItem(_ => HealthProbeWorker(probe));
      }
    }

    private void HealthProbeWorker(SessionHealthProbe probe) {
      // TCP to the node first, then HTTP: TUN through the tunnel, System Proxy through our proxy.
      var host = probe.Host;
      var port = probe.Port;
      var fullTunnel = probe.FullTunnel;
      // The TCP reach to the node is capped at 5000 ms.
      var verdict = ConnectVerifier.HealthTick(() => NetProbes.Tcp(host, port, 5000),
        timeoutMs => fullTunnel
          ? NetProbes.Http204ViaTunnel(timeoutMs, probe.OwnedProbeAllowed)
          : NetProbes.Http204ViaProxy("127.0.0.1:" + probe.ProxyPort, timeoutMs, true), null);
      OnUi(delegate {
        // Complete discards a result from an older epoch or one arriving after the session left
        // Connected.
        if (!_healthProbes.Complete(probe, _connectEpoch, _state == ConnectionState.Connected)) return;
        if (verdict == HealthTickVerdict.Ok) {
          // Back to the long cadence if the fast one was running.
          if (_healthFailures > 0 && _healthTimer != null) { _healthTimer.Stop(); _healthTimer.Interval = 30000; _healthTimer.Start(); }
          _healthFailures = 0;
          _tunTunnelHealthFails = 0;
          if (_selfHeal != null && !_selfHeal.Decided)
            DropSelfHeal("path answered again after " + _selfHeal.Checks + " failed check(s)");
          return;
        }
        _healthFailures++;
        if (_selfHeal == null) _selfHeal = NewSelfHeal(
          SelfHealStage.FromVerdict(verdict), _healthProbeStartedTick, _activeProfile);
        _selfHeal.NoteFailedCheck(SelfHealStage.FromVerdict(verdict));
        // How many failures in a row it takes before recovery depends on the verdict.
        var needed = ResumePolicy.FailuresBeforeReconnect(verdict);
        AppLog.Write("health_check_fail " + _healthFailures + "/" + needed + " stage="
          + (verdict == HealthTickVerdict.TunnelFail ? "tunnel" : "tcp") + " node=" + host);
        // Not enough failures yet: re-check on the fast cadence while the session looks broken.
        if (_healthFailures < needed) {
          // Fast 5 s cadence while failures are below the threshold. Example: with 3 needed,
          // failures 1 and 2 re-check at 5 s and the third starts recovery. Stop/Start restarts
          // the full interval.
          if (_healthTimer != null) { _healthTimer.Stop(); _healthTimer.Interval = 5000; _healthTimer.Start(); }
          return;
        }
        // Reset before recovery, so the session that follows counts failures from zero.
        _healthFailures = 0;
        // A TUN connection whose tunnel layer itself fails counts toward marking the tunnel suspect.
        if (verdict == HealthTickVerdict.TunnelFail && _activeMode == ConnectionMode.FullTunnel) {
          // Counts threshold crossings, not single failed probes. A healthy verdict resets it.
          _tunTunnelHealthFails++;
          if (TunSuspectPolicy.HealthCheckMakesSuspect(verdict, _tunTunnelHealthFails))
            MarkTunSuspect("health_check_tunnel");
        }
        // Committed to a behavior change: the self-heal record is decided now.
        if (_selfHeal != null) _selfHeal.Decide();
        NoteHealthEntryFailure();
        // Recovery goes through the same resume policy with the Health trigger, so it is never
        // treated as a system resume.
        HandleResumeTrigger(ResumeTrigger.HealthCheckFailed);
      });
    }
  }
}
