/*
 * Runs the auto-reconnect series, window close and app shutdown, the account refresh after a
 * payment, the subscription activation helpers and the stored trial-notice state for the main
 * form. After a lost connection, BeginAutoReconnect arms the reconnect timer, OnReconnectTimer
 * fires each attempt, and ContinueAutoReconnect, which acts only while the state is Error, picks a
 * stop, persist mode or the next backoff delay. These share _reconnecting, _reconnectAttempt, the
 * _selfHeal track, _persistSeries and _loopDetector. Payment refresh runs on a pool thread guarded
 * by _paymentRefreshBusy and drops its results once the account epoch or token changes.
 * ShutdownAsync stops and nulls every timer, so handlers that find a null timer return at once.
 */
using System;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// Starts a reconnect series after the live connection drops. When countsAsLoop is false,
        /// any open self-heal track is dropped and the persist series is reset. When it is true,
        /// the loss feeds loop detection and self-heal reporting. Node, mode, epoch and verdict are
        /// copied before Disconnect so the loop report describes the session that was lost,
        /// whatever teardown does to those fields.
        /// </summary>
        private void BeginAutoReconnect(bool countsAsLoop)
        {
            // A running series is left alone. A null timer means StopTimers has already run during
            // shutdown, so nothing may be scheduled.
            if (_reconnecting || _reconnectTimer == null) return;
            if (SessionEndingNow())
            {
                AppLog.Write("auto_reconnect_skipped reason=session_ending");
                return;
            }
            AppLog.Write("auto_reconnect_start mode=" + _activeMode);
            VlessLink wasNode = _activeProfile;
            ConnectionMode wasMode = _activeMode;
            int wasEpoch = _connectEpoch;
            string wasVerdict = _lastConnectVerdict;
            // With no track, a loop-counting loss opens one at stage core_exit, stamped with the
            // current tick, and decides it. An existing undecided track is moved to core_exit and
            // decided. A decided track is left as it is.
            if (!countsAsLoop)
                DropSelfHeal("resume after sleep or panic restart");
            else if (_selfHeal == null)
            {
                _selfHeal = NewSelfHeal("core_exit", Environment.TickCount, wasNode);
                _selfHeal.Decide();
            }
            else if (!_selfHeal.Decided)
            {
                _selfHeal.SetStage("core_exit");
                _selfHeal.Decide();
            }
            // The loss is recorded first, and then a carry copy is taken before Disconnect. A
            // loop-counting loss gets that history back through Resume after Disconnect, while any
            // other loss starts a fresh series through Reset.
            _persistSeries.OnConnectionLost(DateTime.UtcNow);
            ReconnectPersistSeries carry = _persistSeries.Carry();
            Disconnect(false);
            if (countsAsLoop) _persistSeries.Resume(carry);
            else _persistSeries.Reset();
            if (countsAsLoop)
            {
                // A non-null report means this registration crossed the loop threshold. It is sent
                // at once through Flush, using the snapshot taken before Disconnect.
                ReconnectLoopDetector.LoopReport report =
                    _loopDetector.RegisterAutoReconnect(DateTime.UtcNow);
                if (report != null)
                {
                    AppLog.Write("reconnect_loop count=" + report.Count
                        + " avg_uptime_s=" + report.AvgUptimeS);
                    _telemetry.Enqueue(ConnectivityEvents.ReconnectLoop(
                        WithLocation(new ConnectContext
                        {
                            LaunchSeq = _launchSeq,
                            ConnectSeq = wasEpoch,
                            Attempt = 1,
                            Mode = wasMode == ConnectionMode.BrowserOnly ? "browser" : "full",
                            ApiBypassOff = ApiBypassGuard.Session.AnyRolledBack
                        }),
                        wasNode == null ? string.Empty : wasNode.Host,
                        wasVerdict,
                        report));
                    _telemetry.Flush();
                }
                // While a loop is active in the detector window, the log stream is throttled and
                // the TUN path is marked as suspect.
                bool circle = _loopDetector.LoopActive(DateTime.UtcNow);
                AppLogStream.SetLoopThrottle(circle);
                if (circle)
                    MarkTunSuspectFrom(TunSuspectSource.ReconnectLoop, "reconnect_loop");
                // When the policy says to persist on this loss, the backoff series is skipped
                // entirely. The flag set first marks the circle as starting from the next node,
                // and persist mode takes over the timer.
                bool loss = carry.LossIsLoopCircle();
                if (ReconnectPersistPolicy.PersistOnLoss(
                        _loopDetector.LiveLossLoopActive(DateTime.UtcNow),
                        _loopDetector.PreferDifferentNode,
                        loss))
                {
                    _loopCircleFromNextNode = true;
                    EnterReconnectPersist("reconnect_loop",
                        PersistHintRetry, true);
                    return;
                }
            }
            // This is the normal path, and it starts at attempt 1. The delay comes from the
            // backoff table for attempt 1 and is converted from seconds to the milliseconds the
            // timer expects.
            _reconnecting = true;
            _reconnectAttempt = 1;
            int firstDelaySec;
            ReconnectBackoff.TryDelayBefore(_reconnectAttempt, out firstDelaySec);
            SetState(ConnectionState.Connecting, RestoreStatusText);
            ScheduleReconnectTick(firstDelaySec * 1000);
        }

        /// <summary>
        /// Handles the reconnect timer. The timer is stopped first so each tick fires once, and
        /// every later tick is armed explicitly through ScheduleReconnectTick. A tick that arrives
        /// after CancelAutoReconnect sees _reconnecting as false and does nothing.
        /// </summary>
        private void OnReconnectTimer()
        {
            if (_reconnectTimer == null) return;
            _reconnectTimer.Stop();
            if (!_reconnecting) return;
            if (SessionEndingNow())
            {
                AppLog.Write("auto_reconnect_stop: session ending");
                // An undecided self-heal track is dropped rather than reported, because a session
                // ending is not a reconnect outcome.
                CloseSelfHealWithoutSeries("cancelled", _connectEpoch, _activeMode, "session ending");
                CancelAutoReconnect();
                return;
            }
            // In persist mode the tick belongs to the persist logic, not to the backoff attempts.
            if (_reconnectPersist)
            {
                OnReconnectPersistTick();
                return;
            }
            // With no real uplink, no connect is tried, but a backoff slot is still used up. For
            // example, at attempt 3 the delay before attempt 4 is looked up; if there is one, the
            // attempt becomes 4 and the wait is armed. If there is none, the series switches to
            // persist mode with the no-network hint.
            if (!UplinkAvailability.IsRealUplinkUp())
            {
                AppLog.Write("auto_reconnect_no_network attempt=" + _reconnectAttempt);
                int waitSec;
                if (!ReconnectBackoff.TryDelayBefore(_reconnectAttempt + 1, out waitSec))
                {
                    EnterReconnectPersist("no_network", PersistHintNoNetwork, false);
                    return;
                }
                _reconnectAttempt++;
                ScheduleReconnectTick(waitSec * 1000);
                return;
            }
            // The 6 in this log line is a literal and is not read from ReconnectBackoff.
            AppLog.Write("auto_reconnect_attempt " + _reconnectAttempt + "/" + 6);
            StartReconnectAttempt();
        }

        /// <summary>
        /// Decides what follows a failed attempt, and acts only while a series is running and the
        /// state is Error. The outcome is one of three: cancel when the error needs the user, enter
        /// or continue persist mode, or schedule the next attempt with backoff.
        /// </summary>
        private void ContinueAutoReconnect()
        {
            if (!_reconnecting || _state != ConnectionState.Error || _reconnectTimer == null) return;
            // Each of these errors can only be cleared by the user or by a different fix kind:
            // subscription needed, device limit, support, a dead manual key, any fix other than
            // Retry, a missing core file, or a diagnosis that stops retries. CancelAutoReconnect
            // reports the self-heal track as failed.
            if (_errorNeedsSubscription || _errorDeviceLimit || _errorSupport
                || _errorManualKeyDead
                || (_errorFix != null && _errorFix.Fix != TunnelFixKind.Retry)
                || CoreFileMissing() || CoreFailureDiagnosis.StopsAutoReconnect(_errorFix))
            {
                AppLog.Write("auto_reconnect_stop: error needs the user");
                CancelAutoReconnect();
                return;
            }
            if (SessionEndingNow())
            {
                AppLog.Write("auto_reconnect_stop: session ending");
                CloseSelfHealWithoutSeries("cancelled", _connectEpoch, _activeMode, "session ending");
                CancelAutoReconnect();
                return;
            }
            // The no-internet flag is read once, so the hint and the later StopNoInternetWait
            // calls agree. An active no-internet wait is stopped before persist logic takes over.
            bool noNet = _noInternetWaiting;
            string hint = noNet ? PersistHintNoInternet : PersistHintRetry;
            if (_reconnectPersist)
            {
                if (noNet) StopNoInternetWait();
                ContinueReconnectPersist("retry",
                    hint);
                return;
            }
            // Only the all-nodes-failed flag is passed as true here. The loop and give-up checks
            // run later with fresh values.
            if (ReconnectPersistPolicy.ShouldPersist(false, _allNodesFailedStop,
                    false, false))
            {
                EnterReconnectPersist("all_nodes_failed", hint, false);
                return;
            }
            // Each failed attempt counts toward loop detection. Nothing was disconnected here, so
            // the report uses the current profile and epoch rather than a snapshot.
            ReconnectLoopDetector.LoopReport report =
                _loopDetector.RegisterFailedAttempt(DateTime.UtcNow);
            if (report != null)
            {
                AppLog.Write("reconnect_loop count=" + report.Count
                    + " avg_uptime_s=" + report.AvgUptimeS);
                _telemetry.Enqueue(ConnectivityEvents.ReconnectLoop(
                    WithLocation(new ConnectContext
                    {
                        LaunchSeq = _launchSeq,
                        ConnectSeq = _connectEpoch,
                        Attempt = 1,
                        Mode = _activeMode == ConnectionMode.BrowserOnly ? "browser" : "full",
                        ApiBypassOff = ApiBypassGuard.Session.AnyRolledBack
                    }),
                    _activeProfile == null ? string.Empty : _activeProfile.Host,
                    _lastConnectVerdict,
                    report));
                _telemetry.Flush();
            }
            bool preferDifferent = _loopDetector.LoopActive(DateTime.UtcNow);
            AppLogStream.SetLoopThrottle(preferDifferent);
            if (preferDifferent)
                MarkTunSuspectFrom(TunSuspectSource.ReconnectLoop, "reconnect_loop");
            // avoid is true when a loop is active but the detector does not prefer a different
            // node. givingUp is true when the backoff table has no delay for the next attempt.
            // Either one sends the series to persist mode, and Because turns the pair into the
            // reason text.
            bool avoid = preferDifferent && !_loopDetector.PreferDifferentNode;
            int delaySec;
            bool givingUp = !ReconnectBackoff.TryDelayBefore(_reconnectAttempt + 1, out delaySec);
            if (ReconnectPersistPolicy.ShouldPersist(false, false, avoid, givingUp))
            {
                if (noNet) StopNoInternetWait();
                EnterReconnectPersist(ReconnectPersistPolicy.Because(false, avoid),
                    hint, false);
                return;
            }
            // Otherwise the attempt count goes up, the status shows Connecting again and the next
            // tick is armed. For example, at attempt 2 with a 10 s delay, attempt 3 fires after
            // 10000 ms.
            _reconnectAttempt++;
            AppLog.Write("auto_reconnect_retry_in " + delaySec + "s attempt=" + _reconnectAttempt);
            SetState(ConnectionState.Connecting, RestoreStatusText);
            ScheduleReconnectTick(delaySec * 1000);
        }

        /// <summary>
        /// Ends the series. The self-heal track is reported as failed only when a series was
        /// actually running. The timer is stopped but not disposed, so a later series can reuse it.
        /// The counters and persist state are cleared either way.
        /// </summary>
        private void CancelAutoReconnect()
        {
            if (_reconnecting)
                FinishSelfHeal("failed", _connectEpoch, _activeMode);
            if (_reconnectTimer != null) _reconnectTimer.Stop();
            _reconnecting = false;
            _reconnectAttempt = 0;
            ResetReconnectPersist();
        }

        /// <summary>
        /// A decided track is reported with the given outcome. An undecided track is only dropped
        /// with a log line and sends no telemetry.
        /// </summary>
        private void CloseSelfHealWithoutSeries(string decidedOutcome, int connectSeq,
            ConnectionMode mode, string why)
        {
            if (_selfHeal == null) return;
            if (_selfHeal.Decided)
                FinishSelfHeal(decidedOutcome, connectSeq, mode);
            else
                DropSelfHeal(why);
        }

        /// <summary>
        /// Uptime is the session's lifetime up to the loss: now minus the session start, minus the
        /// time since startedTick. For example, a session started 600 s ago with startedTick 2000
        /// ms ago gives 598 s. With no session start, or a negative result, the uptime is 0.
        /// Math.Max stops a negative tick difference from adding time.
        /// </summary>
        private SelfHealTrack NewSelfHeal(string stage, int startedTick, VlessLink lostNode)
        {
            int uptimeSec = 0;
            if (_sessionStartUtc != default(DateTime))
            {
                TimeSpan live = DateTime.UtcNow - _sessionStartUtc;
                live -= TimeSpan.FromMilliseconds(Math.Max(0,
                    Environment.TickCount - startedTick));
                uptimeSec = live.TotalSeconds < 0 ? 0 : (int)live.TotalSeconds;
            }
            return new SelfHealTrack(startedTick, stage,
                lostNode == null ? string.Empty : lostNode.Host,
                lostNode == null ? null : ClientCaps.VariantLabel(lostNode),
                uptimeSec);
        }

        /// <summary>
        /// Discards the track without telemetry.
        /// </summary>
        private void DropSelfHeal(string why)
        {
            if (_selfHeal == null) return;
            _selfHeal = null;
            AppLog.Write("self_heal_dropped " + why);
        }

        /// <summary>
        /// Reports the track once. The field is cleared before anything else, so a second call
        /// finds null and returns. Offline time runs from the track's start tick, and cycle is the
        /// number of reconnects currently in the loop detector's window.
        /// </summary>
        private void FinishSelfHeal(string outcome, int connectSeq, ConnectionMode mode)
        {
            SelfHealTrack track = _selfHeal;
            if (track == null) return;
            _selfHeal = null;
            DateTime now = DateTime.UtcNow;
            int offlineMs = track.OfflineMs(Environment.TickCount);
            int cycle = _loopDetector.CountInWindow(now);
            string line = "self_heal stage=" + track.Stage
                + " checks=" + track.Checks
                + " offline_ms=" + offlineMs
                + " node=" + track.Node
                + (string.IsNullOrEmpty(track.Variant)
                    ? string.Empty : " variant=" + track.Variant)
                + " uptime_s=" + track.UptimeS
                + " outcome=" + outcome
                + " attempts=" + track.Attempts
                + " cycle=" + cycle;
            // When the rate budget is spent, the line is only logged with a note and not sent.
            if (!_selfHealBudget.Allow(now))
            {
                AppLog.Write(line + " (не отправлено: потолок "
                    + 12 + "/ч)");
                return;
            }
            AppLog.Write(line);
            _telemetry.Enqueue(ConnectivityEvents.SelfHeal(
                WithLocation(new ConnectContext
                {
                    LaunchSeq = _launchSeq,
                    ConnectSeq = connectSeq,
                    Attempt = 1,
                    Mode = mode == ConnectionMode.BrowserOnly ? "browser" : "full",
                    ApiBypassOff = ApiBypassGuard.Session.AnyRolledBack
                }),
                track, outcome, offlineMs, cycle));
            // Only bad outcomes are flushed at once. Other outcomes stay queued for the normal
            // send.
            if (SelfHealOutcome.IsBad(outcome)) _telemetry.Flush();
        }

        /// <summary>
        /// There are three close paths. A plain user close, outside demo and without an exit
        /// request, hides the window to the tray. A Windows shutdown blocks for up to 3 s on
        /// cleanup and then lets the close proceed. Every other close is cancelled, runs
        /// ShutdownAsync and calls Close again. The second pass returns at the first check.
        /// e.Cancel is set before the first await, because the caller reads it as soon as the
        /// handler returns.
        /// </summary>
        private async void OnFormClosing(object sender,
            FormClosingEventArgs e)
        {
            if (_shutdownComplete) return;
            if (!_demo && !_exitRequested &&
                e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                AppLog.Write("shutdown_requested by=session_end");
                // The system proxy is restored synchronously before anything else, since the OS
                // may end the process once this handler returns.
                _windowsShutdownClosing = true;
                RestoreSystemProxyAtSessionEnd("form_closing");
                // _shutdownStarted keeps a repeated closing event from starting a second
                // ShutdownAsync.
                if (!_shutdownStarted)
                {
                    _shutdownStarted = true;
                    _shutdownTask = ShutdownAsync();
                }
                try
                {
                    // This blocks the UI thread for at most 3000 ms. A timeout is only logged, and
                    // a faulted task is caught here and logged by its exception type.
                    if (_shutdownTask != null && !_shutdownTask.Wait(3000))
                        AppLog.Write("shutdown_cleanup_pending reason=os_budget");
                }
                catch (Exception ex)
                {
                    AppLog.Write("shutdown_fail " + ex.GetType().Name);
                }
                _shutdownComplete = true;
                return;
            }
            // The close is cancelled now and repeated after the awaited cleanup finishes.
            // _shutdownComplete then lets the nested Close pass through.
            e.Cancel = true;
            if (_shutdownStarted) return;
            _shutdownStarted = true;
            _shutdownTask = ShutdownAsync();
            try
            {
                await _shutdownTask;
            }
            catch (Exception ex)
            {
                AppLog.Write("shutdown_fail " + ex.GetType().Name);
            }
            _shutdownComplete = true;
            Close();
        }

        /// <summary>
        /// Sets _exitRequested before Close, so OnFormClosing shuts down instead of hiding to the
        /// tray. The update guard is removed before closing starts.
        /// </summary>
        private void ExitApp(string by = "menu")
        {
            AppLog.Write("shutdown_requested by=" + by);
            RemoveUpdateGuardBeforeExit();
            _exitRequested = true;
            Close();
        }

        /// <summary>
        /// Runs the teardown in order. Self-heal is closed and the connect epoch is advanced first.
        /// Signals and timers are stopped before session cleanup, so no tick or system event starts
        /// new work while teardown runs. Demo mode stops after the UI disposals. The cleanup gets a
        /// 4500 ms budget only when TUN is attached, and 0 otherwise.
        /// </summary>
        private async Task ShutdownAsync()
        {
            _teardownActive = true;
            CloseSelfHealWithoutSeries("cancelled", _connectEpoch,
                _activeMode, TunStopReasonShutdown);
            AdvanceConnectEpoch(true);
            UnsubscribeSystemSignals();
            StopTimers();
            DisposeTelegramForwarder();
            if (_modeLineTip != null)
            {
                _modeLineTip.Dispose();
                _modeLineTip = null;
            }
            if (_demo) return;
            _liveInstance = null;
            // The tray icon is hidden before it is disposed, so it does not linger in the
            // notification area.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            await QueueSessionCleanup(TunStopReasonShutdown, true,
                true,
                _tunState == TunSessionState.Attached ? 4500 : 0)
                .ConfigureAwait(false);
            // Any failure while killing leftover processes is ignored, so the flushes below still
            // run.
            try { TunProcess.KillOrphans(); } catch (Exception) { }
            if (_pulse != null) _pulse.Stop();
            // Под выключением Windows UI-поток недоступен для продолжений —
            // отправку досылает пул.
            await Task.Run(delegate
            {
                _telemetry.FlushBlocking(3000);
                AppLog.Flush(3000);
            });
        }

        /// <summary>
        /// Stops and disposes every form timer and then nulls its field. Handlers such as
        /// OnReconnectTimer and BeginAutoReconnect check for null and return, so a late callback
        /// cannot restart work. Location timers are stopped through their own method.
        /// </summary>
        private void StopTimers()
        {
            StopTimer(_uiTimer);
            StopTimer(_refreshTimer);
            StopTimer(_updateTimer);
            StopTimer(_contentTimer);
            StopTimer(_bypassTimer);
            StopTimer(_questTimer);
            StopTimer(_endpointTimer);
            StopTimer(_healthTimer);
            StopTimer(_proxyGuardTimer);
            StopTimer(_reconnectTimer);
            StopTimer(_networkDebounceTimer);
            StopTimer(_noInternetRetryTimer);
            StopTimer(_tunIdleTimer);
            StopTimer(_browserExtTimer);
            StopTimer(_browserExtDoneTimer);
            _browserExtTimer = null;
            _browserExtDoneTimer = null;
            _browserExtWatching = false;
            StopLocationTimers();
            _tunIdleTimer = null;
            _uiTimer = null;
            _refreshTimer = null;
            _updateTimer = null;
            _contentTimer = null;
            _bypassTimer = null;
            _questTimer = null;
            _endpointTimer = null;
            _healthTimer = null;
            _proxyGuardTimer = null;
            _reconnectTimer = null;
            _networkDebounceTimer = null;
            _noInternetRetryTimer = null;
        }

        /// <summary>
        /// A null timer is skipped, so fields that were never created or were already cleared are
        /// fine.
        /// </summary>
        private static void StopTimer(System.Windows.Forms.Timer timer)
        {
            if (timer == null) return;
            timer.Stop();
            timer.Dispose();
        }

        /// <summary>
        /// Returns the stored pending payment only for the same token, compared ordinally. A null
        /// or empty token never matches.
        /// </summary>
        private PendingPayment PendingPaymentFor(string token)
        {
            if (_pendingPayment == null || string.IsNullOrEmpty(token)) return null;
            return string.Equals(_pendingPaymentToken, token, StringComparison.Ordinal)
                ? _pendingPayment : null;
        }

        /// <summary>
        /// Keeps the pair consistent. The token is stored only alongside a non-null payment, and an
        /// empty token clears both.
        /// </summary>
        private void KeepPendingPayment(PendingPayment pending, string token)
        {
            _pendingPayment = string.IsNullOrEmpty(token) ? null : pending;
            _pendingPaymentToken = _pendingPayment == null ? null : token;
        }

        /// <summary>
        /// The account refresh starts only the first time the screen confirmation is noted. The
        /// email gate is raised on every success signal.
        /// </summary>
        private void OnScreenPaymentSucceeded()
        {
            if (_demo) return;
            if (NoteScreenPaymentConfirmed())
                RefreshAccountAfterPaymentAsync();
            RaiseEmailGate(EmailGateReasonPaidNow, true, null);
        }

        /// <summary>
        /// A null mark from the settle tracker means this payment was already settled, so no new
        /// refresh is started.
        /// </summary>
        private bool NoteScreenPaymentConfirmed()
        {
            string mark = _paymentSettle.NoteScreenConfirmed(Environment.TickCount);
            if (mark == null)
            {
                AppLog.Write("pay_succeeded_signal already_settled");
                return false;
            }
            AppLog.Write(mark);
            return true;
        }

        /// <summary>
        /// Both checks use the same tick, so the two windows are judged at the same moment.
        /// </summary>
        private bool PaymentJustConfirmed()
        {
            int now = Environment.TickCount;
            return _paymentSettle.JustSettled(now) || _paymentSettle.ScreenConfirmed(now);
        }

        /// <summary>
        /// The live payment form is asked first. If it is closed, the remembered start time is
        /// checked by the policy, so an outstanding payment outlives its form.
        /// </summary>
        private bool HasOutstandingPayment
        {
            get
            {
                PaymentForm form = _paymentForm;
                if (form != null && !form.IsDisposed && form.HasOutstandingPayment)
                    return true;
                return PaymentRefreshPolicy.IsOutstanding(
                    _outstandingPaymentUtc, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Uses the same two sources as HasOutstandingPayment and returns true only for a
        /// subscription, not a top-up. atStart comes from whichever source answered, and it stays
        /// null when neither source has an outstanding payment.
        /// </summary>
        private bool OutstandingSubscriptionPayment(out AccountState atStart)
        {
            atStart = null;
            PaymentForm form = _paymentForm;
            if (form != null && !form.IsDisposed && form.HasOutstandingPayment)
            {
                atStart = form.AccountAtPaymentStart;
                return !form.OutstandingIsTopup;
            }
            if (!PaymentRefreshPolicy.IsOutstanding(_outstandingPaymentUtc, DateTime.UtcNow))
                return false;
            atStart = _outstandingAccountAtStart;
            return !_outstandingPaymentTopup;
        }

        /// <summary>
        /// Polls the account after a payment on a pool thread. CompareExchange allows only one
        /// refresh at a time, and overlapping calls return at once. The account, outstanding flags
        /// and epoch are read on the calling thread before queuing. Each loop step rechecks that
        /// the epoch and token are still current, so results never reach a signed-out or switched
        /// account. The finally block clears the busy flag on every exit, including early returns.
        /// </summary>
        private void RefreshAccountAfterPaymentAsync()
        {
            if (_demo) return;
            if (Interlocked.CompareExchange(ref _paymentRefreshBusy, 1, 0) != 0)
                return;
            AccountState before = _account;
            bool hadOutstanding = HasOutstandingPayment;
            bool hadOutstandingSubscription = OutstandingSubscriptionPayment(
                out AccountState accountAtPayStart);
            int accountEpoch = CurrentAccountEpoch();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string token = CachedToken();
                    if (string.IsNullOrEmpty(token))
                        return;
                    if (!IsAccountSessionCurrent(accountEpoch, token))
                        return;
                    int attempt = 0;
                    bool settled = false;
                    AccountState settledAccount = null;
                    // The policy limits the attempts and stops once settled. The pause comes only
                    // between attempts, never before the first.
                    while (PaymentRefreshPolicy.ShouldRetry(attempt, settled))
                    {
                        if (attempt > 0)
                            Thread.Sleep(PaymentRefreshPolicy.Pause);
                        if (!IsAccountSessionCurrent(accountEpoch, token))
                            return;
                        attempt++;
                        // The error card revision is read before the request and passed on with
                        // the result when the badge is shown.
                        int statusRevision = Volatile.Read(ref _errorCardRevision);
                        MeRefresh refresh = _api.TryGetMe(token);
                        // A 401 ends the session for this token, passing along any session-end
                        // detail, and stops polling.
                        if (refresh.Kind == MeRefreshKind.Unauthorized)
                        {
                            AppLog.Write("payment_refresh: /me 401, session dropped");
                            ForgetClientToken(token, accountEpoch,
                                refresh.Error == null ? null
                                    : refresh.Error.SessionEnd);
                            return;
                        }
                        // Other failures still count as an attempt and are retried until the
                        // policy stops.
                        if (refresh.Kind != MeRefreshKind.Ok || refresh.Account == null)
                        {
                            AppLog.Write("payment_refresh: /me attempt " + attempt + " "
                                + refresh.Kind);
                            continue;
                        }
                        AccountState fresh = refresh.Account;
                        // The session is checked again under the lock, so a sign-out or token
                        // switch between the request and this point stops the account and snapshot
                        // from being overwritten.
                        lock (_accountSessionLock)
                        {
                            if (_accountSignOutInProgress || accountEpoch != _accountEpoch
                                || !string.Equals(_clientToken, token, StringComparison.Ordinal))
                                return;
                            _account = fresh;
                            SaveAccountSnapshot(fresh);
                        }
                        // Settled compares the account from before the call with the fresh one.
                        // Setting the last refresh time to MinValue makes any age check against it
                        // see the status as overdue.
                        settled = PaymentRefreshPolicy.IsSettled(before, fresh);
                        if (settled)
                            settledAccount = fresh;
                        AppLog.Write("payment_refresh: /me attempt " + attempt + " -> "
                            + fresh.Status + (settled ? " (settled)" : ""));
                        _lastStatusRefreshUtc = DateTime.MinValue;
                        ShowTrialBadge(fresh, statusRevision);
                        PaymentForm tab = _paymentForm;
                        if (tab != null && !tab.IsDisposed)
                            tab.ApplyAccount(fresh);
                    }
                    string mark;
                    // The settle tracker decides whether the payment is complete. If it is, the
                    // outstanding marker is cleared and the paid funnel step is logged. The
                    // settled snapshot is used before _account, which other code may have replaced
                    // since.
                    if (_paymentSettle.Settle(settled, hadOutstanding, _account,
                            Environment.TickCount, out mark))
                    {
                        _outstandingPaymentUtc = null;
                        if (mark != null) AppLog.Write(mark);
                        AppLog.Write("funnel step=paid");
                        AccountState finalAccount = settledAccount ?? _account;
                        if (PayRepeatGuard.ShouldNoteSettle(settled, before, finalAccount,
                            hadOutstandingSubscription, accountAtPayStart))
                        {
                            PaymentForm.NotePaidSubscription(finalAccount.PlanTitle,
                                BillingApi.ParseIsoUtc(finalAccount.ExpireAt),
                                finalAccount.AccountId);
                        }
                        FetchSubscriptionAfterPayment(
                            settledAccount ?? _account, accountEpoch, token);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("payment_refresh_fail " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref _paymentRefreshBusy, 0);
                }
            });
        }

        /// <summary>
        /// Fetches and caches the subscription nodes after a payment, on the worker thread. It
        /// waits for a non-zero subscription revision, giving up if the session changes. The
        /// session is checked before and after the network fetch, so a result for an old account is
        /// never cached. Activating results and empty node lists leave the cache unchanged.
        /// </summary>
        private void FetchSubscriptionAfterPayment(AccountState account, int accountEpoch,
            string token)
        {
            try
            {
                string subUrl = ServerSubUrlOrNull(account == null ? null : account.SubUrl);
                if (string.IsNullOrEmpty(subUrl))
                {
                    AppLog.Write("payment_links skip reason=no_key");
                    return;
                }
                WaitForNonZeroSubRev(SubRevWaitForFetchMs,
                    () => !IsAccountSessionCurrent(accountEpoch, token), "payment");
                if (!IsAccountSessionCurrent(accountEpoch, token))
                    return;
                SubscriptionResult result = _subscription.Fetch(subUrl);
                if (!IsAccountSessionCurrent(accountEpoch, token))
                    return;
                if (result.Activating)
                {
                    AppLog.Write("payment_links activating "
                        + SubscriptionActivation.OutcomeWord(result.HttpStatus));
                    return;
                }
                if (result.Profiles.Count == 0)
                {
                    AppLog.Write("payment_links empty stub=" + (result.IsStub ? "1" : "0"));
                    return;
                }
                SubscriptionCacheStore.Save(subUrl, result.Profiles, account, result);
                AppLog.Write("payment_links ok nodes="
                    + result.Profiles.Count.ToString(CultureInfo.InvariantCulture));
            }
            catch (WebException wx) when (SubscriptionActivation.IsActivatingStatus(ApiRetry.HttpStatusOf(wx)))
            {
                AppLog.Write("payment_links activating "
                    + SubscriptionActivation.OutcomeWord(ApiRetry.HttpStatusOf(wx)));
                try
                {
                    WebResponse rs = wx.Response;
                    if (rs != null) rs.Close();
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                AppLog.Write("payment_links_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A missing or paid form clears the remembered payment. An unpaid form with a start time
        /// is remembered along with its top-up flag and starting account. An unpaid form without a
        /// start time leaves the earlier values unchanged.
        /// </summary>
        private void NoteOutstandingPayment(PaymentForm form)
        {
            if (form == null || form.Paid)
            {
                _outstandingPaymentUtc = null;
                _outstandingAccountAtStart = null;
                return;
            }
            if (form.PaymentStartedUtc != null)
            {
                _outstandingPaymentUtc = form.PaymentStartedUtc;
                _outstandingPaymentTopup = form.OutstandingIsTopup;
                _outstandingAccountAtStart = form.AccountAtPaymentStart;
                NotePaymentStartedForWait();
            }
        }

        /// <summary>
        /// The extension recheck and the prompts run on every activation. The payment refresh runs
        /// only while a payment is outstanding or recently screen-confirmed, and at most once per 3
        /// s. For example, activations at 0 s and 2 s refresh once, and a third at 3.5 s refreshes
        /// again.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            TryBrowserExtRecheck(BrowserRecheckSource.Focus);
            MaybePromptBroadcast();
            MaybeShowEndedSessions();
            AskParkedUpdate();
            if (_demo || (!HasOutstandingPayment &&
                    !_paymentSettle.ScreenConfirmed(Environment.TickCount))) return;
            DateTime now = DateTime.UtcNow;
            if (now - _lastActivationCheckUtc < TimeSpan.FromSeconds(3)) return;
            _lastActivationCheckUtc = now;
            AppLog.Write("window activated with outstanding payment");
            PaymentForm form = _paymentForm;
            if (form != null && !form.IsDisposed)
                form.OnPaymentReturn();
            RefreshAccountAfterPaymentAsync();
        }

        /// <summary>
        /// The activation window is owned by the payment settle tracker, so payment and trial share
        /// one window.
        /// </summary>
        private SubscriptionActivationWindow SubActivation
        {
            get { return _paymentSettle.Activation; }
        }

        /// <summary>
        /// Only a trial grant that the policy accepts opens the window and starts the key poll.
        /// </summary>
        private void OpenTrialActivationWindow(AccountState fresh)
        {
            if (!TrialGrantPolicy.OpensActivationWindow(fresh)) return;
            AppLog.Write(SubActivation.Open(Environment.TickCount, "trial"));
            StartKeyPoll("trial");
        }

        /// <summary>
        /// _pulse is copied to a local once, so the null check and the call use the same client.
        /// </summary>
        private void StartKeyPoll(string reason)
        {
            HeartbeatClient client = _pulse;
            if (_demo || client == null) return;
            client.StartKeyPoll(reason);
        }

        /// <summary>
        /// Fetches through the activation loop, which retries while the server reports the
        /// subscription as activating.
        /// </summary>
        private SubscriptionResult FetchSubscriptionWithPayRetry(string subUrl, int epoch)
        {
            return ActivationLoop(epoch).Run(() => _subscription.Fetch(subUrl));
        }

        /// <summary>
        /// Runs the same loop, but it starts from an already fetched copy that the caller found
        /// stale.
        /// </summary>
        private SubscriptionResult RefetchSubscriptionAfterStaleCopy(string subUrl, int epoch,
            SubscriptionResult first)
        {
            return ActivationLoop(epoch).Refetch(
                () => _subscription.Fetch(subUrl), first);
        }

        /// <summary>
        /// Builds a loop tied to the connect epoch, so a newer connect cancels it. Sleeps go
        /// through _activationPause, which checks for cancellation and can be cut short by
        /// WakeActivation. HasFallback tells the loop whether a connectable cached copy exists.
        /// </summary>
        private SubscriptionActivationLoop ActivationLoop(int epoch)
        {
            Func<bool> cancelled = () => IsStale(epoch);
            return new SubscriptionActivationLoop(SubActivation)
            {
                Sleep = delegate(int ms)
                {
                    _activationPause.Sleep(ms, cancelled);
                },
                Cancelled = cancelled,
                HasFallback = HasConnectableCache,
                Log = delegate(string line) { AppLog.Write(line); },
                Activating = delegate { SetStatusHint(StageActivatingText); }
            };
        }

        /// <summary>
        /// Only whether a cached copy exists matters here, so the parked snapshot is discarded.
        /// </summary>
        private bool HasConnectableCache()
        {
            SubscriptionSnapshot parked;
            return LoadConnectableCache(out parked) != null;
        }

        private void WakeActivation()
        {
            _activationPause.Wake();
        }

        /// <summary>
        /// Logs and tracks the failure and fails the connect unless a newer epoch has taken over.
        /// The subscription revision is captured right away, before switching to the UI thread. The
        /// retry is armed there only if the epoch is still current and the state is still Error.
        /// Arming starts a key poll so a new revision can trigger MaybeRetryOnSubRev.
        /// </summary>
        private void FailSubscriptionActivating(int epoch, SubscriptionActivatingException ex)
        {
            AppLog.Write("sub_fetch_fail activating http="
                + ex.HttpStatus.ToString(CultureInfo.InvariantCulture)
                + " attempts=" + ex.Attempts.ToString(CultureInfo.InvariantCulture)
                + " stop=" + ex.Stop);
            _telemetry.Track("sub_fetch_fail", "error",
                ex.Message, null, null);
            FailUnlessStale(epoch, SubscriptionNotReadyText);
            HeartbeatClient failed = _pulse;
            int? revAtFailure = failed == null ? (int?)null : failed.SubRev;
            OnUi(delegate
            {
                if (IsStale(epoch) || _state != ConnectionState.Error) return;
                if (_subRevRetry.Arm(
                        Volatile.Read(ref _errorCardRevision), revAtFailure))
                {
                    AppLog.Write("sub_rev_retry armed rev="
                        + (revAtFailure.HasValue
                            ? revAtFailure.Value.ToString(CultureInfo.InvariantCulture)
                            : "-"));
                    StartKeyPoll("card");
                }
            });
        }

        /// <summary>
        /// Reconnects on its own when a new subscription revision arrives while the same error card
        /// is still showing. The email gate can block this retry.
        /// </summary>
        private void MaybeRetryOnSubRev(int subRev)
        {
            if (!_subRevRetry.ShouldRetry(
                    _state == ConnectionState.Error,
                    Volatile.Read(ref _errorCardRevision), subRev))
                return;
            if (EmailGateStopsSubRevRetry()) return;
            AppLog.Write("sub_rev_retry start rev="
                + subRev.ToString(CultureInfo.InvariantCulture)
                + " — подписку выпустили, подключаемся сами");
            BeginConnect("auto", false,
                false, "manual");
        }

        private void InitTrialNotices()
        {
            LoadTrialNoticeState();
            RefreshWasTrialSnapshot();
        }

        /// <summary>
        /// Loads once per run, and the flag is set before reading so a failure is not retried. An
        /// empty, non-numeric or non-positive key leaves the field as it was. An exception clears
        /// both the key and the marks.
        /// </summary>
        private void LoadTrialNoticeState()
        {
            if (_trialNoticeLoaded) return;
            _trialNoticeLoaded = true;
            try
            {
                string rawKey = AppSettings.TrialNoticeKey;
                long parsedKey;
                if (!string.IsNullOrEmpty(rawKey)
                    && long.TryParse(rawKey, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out parsedKey) && parsedKey > 0)
                {
                    _trialNoticeKey = parsedKey;
                }
                _trialNoticeMarks = AppSettings.TrialNoticeMarks;
            }
            catch (Exception) { _trialNoticeKey = null; _trialNoticeMarks = 0; }
        }

        private long? TrialNoticeKey()
        {
            LoadTrialNoticeState();
            return _trialNoticeKey;
        }

        private TrialNoticeMarks TrialMarks()
        {
            LoadTrialNoticeState();
            return (TrialNoticeMarks)_trialNoticeMarks;
        }

        /// <summary>
        /// Writing the same key does nothing, and two nulls count as equal. A new key resets every
        /// per-trial notice counter and flag in memory and in settings. A failed settings write is
        /// ignored, and memory keeps the new values.
        /// </summary>
        private void WriteTrialNoticeKey(long? key)
        {
            LoadTrialNoticeState();
            if (key == _trialNoticeKey) return;
            _trialNoticeKey = key;
            _trialNoticeMarks = 0;
            _trialBlockSeen = false;
            _trialLastDayAttempts = 0;
            _trialEndedAttempts = 0;
            _trialBalloonPending = TrayNoticeKind.None;
            try
            {
                AppSettings.TrialNoticeKey = key.HasValue
                    ? key.Value.ToString(CultureInfo.InvariantCulture) : null;
                AppSettings.TrialNoticeMarks = 0;
            }
            catch (Exception) { }
            AppLog.Write("trial_key " + (key.HasValue
                ? TrialNoticePolicy.KeyText(key.Value) : "cleared"));
        }

        /// <summary>
        /// Marks are bit flags combined with OR, and settings are written only when a new bit
        /// appears. For example, marks 1 with mark 2 becomes 3 and is written, while adding mark 1
        /// again leaves 3 and writes nothing.
        /// </summary>
        private void WriteTrialMark(TrialNoticeMarks mark)
        {
            LoadTrialNoticeState();
            int next = _trialNoticeMarks | (int)mark;
            if (next == _trialNoticeMarks) return;
            _trialNoticeMarks = next;
            try { AppSettings.TrialNoticeMarks = next; }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the cached snapshot without recomputing it.
        /// </summary>
        private bool TrialNoticeWasTrial()
        {
            return _trialWasTrialSnapshot;
        }
    }
}
