/*
 * Handles the account session and tunnel-fallback parts of the main form. It runs the idle-stop
 * timer for a detached tunnel, shows fallback notices, and wires the tunnel fix dialog. It also
 * resolves a subscription URL from a manual setting, a stored client token or a fresh trial, and
 * handles sign-out, token revocation, the account snapshot cache and attribution work on the
 * thread pool. _accountSessionLock guards the shared session state: _accountEpoch,
 * _accountSignOutInProgress, _accountSignedOut, _clientToken and _account. Callers capture the
 * epoch, make network calls outside the lock, then re-check epoch and token under the lock before
 * storing results, so anything started before a sign-out or token change is dropped. _tokenLock
 * serializes trial creation so only one account request runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// Arms the one-shot idle check so it fires when the time since _tunDetachedTick reaches
        /// TunIdlePolicy.IdleStopMs; it does nothing in demo mode or when the timer was never
        /// created. The timer is stopped before its Interval is changed and restarted, so any
        /// earlier countdown is replaced rather than added to.
        /// </summary>
        private void StartTunIdleTimer()
        {
            if (_tunIdleTimer == null || _demo) return;
            _tunIdleTimer.Stop();
            int idle = Environment.TickCount - _tunDetachedTick;
            int due = TunIdlePolicy.IdleStopMs - idle;
            // The remaining wait until the idle threshold, floored so the timer always gets a
            // positive interval. Example: idle 5000 ms past TunIdlePolicy.IdleStopMs gives a due of
            // -5000, so the interval becomes 1000 ms.
            _tunIdleTimer.Interval = due > 1000 ? due : 1000;
            _tunIdleTimer.Start();
        }

        private void StopTunIdleTimer()
        {
            if (_tunIdleTimer != null) _tunIdleTimer.Stop();
        }

        /// <summary>
        /// Timer tick handler. The timer is stopped first so it cannot fire again while the
        /// decision is made. If the tunnel is not in IdleProven or is no longer running, it returns
        /// without re-arming, so the timer stays off until StartTunIdleTimer is called again.
        /// </summary>
        private void OnTunIdleTimer()
        {
            if (_tunIdleTimer == null) return;
            _tunIdleTimer.Stop();
            if (_tunState != TunSessionState.IdleProven || !_tun.IsRunning) return;

            int idle = Environment.TickCount - _tunDetachedTick;
            // A connection in progress or up, or an idle time the policy does not yet accept,
            // re-arms the timer for the remaining wait with the same 1000 ms floor. For example,
            // 400 ms left still gives a 1000 ms interval.
            if (_state == ConnectionState.Connecting || _state == ConnectionState.Connected || !TunIdlePolicy.ShouldStopIdle(idle))
            {
                int due = TunIdlePolicy.IdleStopMs - idle;
                _tunIdleTimer.Interval = due > 1000 ? due : 1000;
                _tunIdleTimer.Start();
                return;
            }

            // Integer division logs whole seconds, for example 125400 ms idle logs idle_s=125.
            AppLog.Write("tun_idle_stop idle_s=" + (idle / 1000).ToString(CultureInfo.InvariantCulture));
            // The stop runs through the cleanup queue, so the delegate may run after the state has
            // moved on. Every condition is therefore checked again with a fresh TickCount reading,
            // so a connection begun in between is not torn down.
            ObserveCleanup(QueueCleanup(delegate
            {
                if (_tunState == TunSessionState.IdleProven && _tun.IsRunning &&
                    _state != ConnectionState.Connecting && _state != ConnectionState.Connected &&
                    TunIdlePolicy.ShouldStopIdle(Environment.TickCount - _tunDetachedTick))
                    StopTunnel(TunStopReasonIdle);
            }));
        }

        /// <summary>
        /// Shows the notice without forcing it, so it appears only when the diagnosis Short text
        /// differs from the last one shown.
        /// </summary>
        private void ShowFallbackNoticeOnce(TunnelDiagnosis diagnosis)
        {
            ShowFallbackNotice(diagnosis, false);
        }

        /// <summary>
        /// Removes duplicate notices by ordinal comparison of diagnosis.Short with
        /// _fallbackNoticeReason. A null diagnosis is ignored. With force set, a repeated reason is
        /// shown again and also logged as mode_fallback_repeat.
        /// </summary>
        private void ShowFallbackNotice(TunnelDiagnosis diagnosis, bool force)
        {
            if (diagnosis == null)
                return;
            bool repeat = string.Equals(_fallbackNoticeReason, diagnosis.Short, StringComparison.Ordinal);
            if (repeat && !force)
                return;
            // The reason is remembered in memory and persisted before anything is displayed, so a
            // failure while showing still counts the notice as shown.
            _fallbackNoticeReason = diagnosis.Short;
            WriteFallbackNoticeShownFor(diagnosis.Short);
            if (repeat)
                AppLog.Write("mode_fallback_repeat: " + diagnosis.Reason);
            AppLog.Write("mode_fallback: " + diagnosis.Reason + " — " + diagnosis.Short);
            if (CoreFailureDiagnosis.IsAv360StartBlocked(diagnosis))
                AppLog.Write(CoreFailureDiagnosis.Av360HintLine("core_blocked"));
            // Goes to the fix dialog when the fix kind is anything other than Retry, when the
            // previous restore failed, or when the core start is blocked. Only retryable tunnel
            // failures get the plain information notice that explains browser-only mode and
            // carries the diagnosis Short and Action text.
            if (diagnosis.Fix != TunnelFixKind.Retry || diagnosis.Reason == TunnelBlockReason.PreviousRestoreFailed || CoreFailureDiagnosis.IsStartBlocked(diagnosis))
            {
                ShowTunnelFix(diagnosis);
            }
            else
            {
                ShowNotice(LineIcons.Glyph.Info, GlyphTone.Brand,
                    "Работает режим «Только браузер»",
                    "Через VPN идут только браузеры, остальные программы — Telegram, игры, почта — идут напрямую. "
                    + "Включить «Весь трафик» на этом компьютере не удалось: " + diagnosis.Short + ". " + diagnosis.Action);
            }
        }

        /// <summary>
        /// Called from any thread. Off the UI thread it re-posts itself through OnUi with the same
        /// arguments and returns at once, without waiting for the dialog.
        /// </summary>
        private void ShowTunnelFix(TunnelDiagnosis diagnosis, bool performFixOnShown = false)
        {
            if (InvokeRequired)
            {
                OnUi(delegate { ShowTunnelFix(diagnosis, performFixOnShown); });
                return;
            }

            // Demo mode shows a preview form with none of the recheck, repair or report callbacks
            // wired, then returns before any reconnect logic.
            if (_demo)
            {
                using (TunnelFixForm demo = TunnelFixForm.CreateForPreview(diagnosis))
                {
                    demo.PerformFixOnShown = performFixOnShown;
                    demo.ShowDialog(this);
                }
                return;
            }

            using (TunnelFixForm fix = new TunnelFixForm(diagnosis))
            {
                fix.PerformFixOnShown = performFixOnShown;
                // The recheck callback depends on which policy claims the diagnosis, tested in
                // this order: browser extension, browser proxy, core failure, proxy capability,
                // and otherwise a forced TunnelGate refresh. The first match wins, so changing the
                // order changes which recheck runs for a diagnosis more than one policy claims.
                if (BrowserExtensionPolicy.IsMine(diagnosis))
                    fix.Recheck = BuildBrowserExtensionDiagnosis;
                else if (BrowserProxyPolicy.IsMine(diagnosis))
                    fix.Recheck = RecheckBrowserBypass;
                else if (CoreFailureDiagnosis.IsMine(diagnosis))
                    fix.Recheck = delegate { return CoreFailureDiagnosis.Cleared(); };
                else
                    fix.Recheck = ProxyCapability.IsMine(diagnosis)
                        ? (Func<TunnelDiagnosis>)(delegate { return RecheckProxyAccess(diagnosis); })
                        : delegate { return TunnelGate.Refresh(true); };
                fix.Repair = TryRepairInstall;
                fix.BuildReport = BuildSupportReport;
                fix.SendReport = SendSupportReport;
                fix.SwitchMode = SwitchToFullTunnel;
                // "Continue in browser" is offered only for a tunnel diagnosis that is unavailable
                // and not owned by the proxy, browser-proxy or core-failure policies. It is also
                // withheld when the app is already connected in browser-only mode, since switching
                // would change nothing.
                if (!diagnosis.Available && !ProxyCapability.IsMine(diagnosis) && !BrowserProxyPolicy.IsMine(diagnosis) && !CoreFailureDiagnosis.IsMine(diagnosis) &&
                    (_state != ConnectionState.Connected || _activeMode != ConnectionMode.BrowserOnly))
                    fix.ContinueInBrowser = SwitchToBrowserOnly;
                fix.ShowLogs = OpenLogsWindow;
                fix.ShowDialog(this);
                // After the modal dialog closes, a successful repair reconnects unless the app is
                // already connected in the selected mode. _errorFix is cleared in both branches so
                // the old error card does not come back.
                if (fix.Repaired)
                {
                    if (_state == ConnectionState.Connected && _selectedMode == _activeMode)
                    {
                        AppLog.Write("tunnel_fixed while connected, nothing to redo");
                        _errorFix = null;
                        return;
                    }
                    AppLog.Write("tunnel_fixed, reconnecting");
                    _errorFix = null;
                    BeginConnect();
                }
            }
        }

        /// <summary>
        /// Rechecks a proxy-side diagnosis by reading the current proxy block reason and a forced
        /// tunnel refresh. If the earlier reason was another active VPN and the refresh now looks
        /// clear (or returns null), but the coexistence probe still finds something, the
        /// OtherVpnActive diagnosis is kept so the dialog does not report success too early. A
        /// proxy reason of None is then replaced by the reason taken from the previous diagnosis.
        /// </summary>
        private static TunnelDiagnosis RecheckProxyAccess(TunnelDiagnosis previous)
        {
            ProxyBlockReason proxy = ProxyCapability.InspectBeforeApply();
            TunnelDiagnosis tunnel = TunnelGate.Refresh(true);
            if (previous != null && previous.Reason == TunnelBlockReason.OtherVpnActive &&
                (tunnel == null || tunnel.Available) && StillCoexisting())
            {
                tunnel = TunnelCapability.Describe(TunnelBlockReason.OtherVpnActive);
                if (proxy == ProxyBlockReason.None)
                    proxy = ProxyCapability.MineReason(previous);
            }
            return ProxyCapability.Describe(proxy, tunnel);
        }

        /// <summary>
        /// A non-null string from InspectCoexistence means something is still present and is
        /// logged. Any exception is logged by type name only and counts as "not coexisting", so a
        /// failed probe never keeps the old diagnosis alive.
        /// </summary>
        private static bool StillCoexisting()
        {
            try
            {
                string sidecars = NetworkRoutes.InspectCoexistence();
                if (sidecars != null)
                    AppLog.Write("coexistence_recheck still=" + sidecars);
                return sidecars != null;
            }
            catch (Exception e)
            {
                AppLog.Write("coexistence_recheck_fail " + e.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the browser-bypass diagnosis from whether the browser watcher has ever seen the
        /// proxy, so the recheck reflects all observations so far and not only the present moment.
        /// </summary>
        private TunnelDiagnosis RecheckBrowserBypass()
        {
            return BuildBrowserBypassDiagnosis(_browserWatch.EverSawProxy);
        }

        /// <summary>
        /// Follows the dialog callback contract: null on success, or user-facing text on failure.
        /// If saving the setting throws, _selectedMode and _errorFix are left unchanged and the
        /// message tells the user how to pick the mode by hand.
        /// </summary>
        private string SwitchToFullTunnel()
        {
            try { AppSettings.TrafficMode = ConnectionMode.FullTunnel; }
            catch (Exception e)
            {
                AppLog.Write("mode_save_fail " + e.GetType().Name + ": " + e.Message);
                return "Не удалось сохранить выбор режима — Windows не даёт записать настройки программы. "
                    + "Откройте «Настройки» → «Что идёт через VPN» и выберите «" + AppSettings.ModeTitle(ConnectionMode.FullTunnel) + "».";
            }
            _selectedMode = ConnectionMode.FullTunnel;
            _errorFix = null;
            AppLog.Write("mode_switched_to_full_tunnel: system proxy is not writable here");
            return null;
        }

        /// <summary>Полный туннель недоступен на этой машине — переключить программу
        /// в «Только браузер», чтобы весь остальной трафик шёл напрямую.</summary>
        private string SwitchToBrowserOnly()
        {
            // Unlike SwitchToFullTunnel, this path always returns null, so the dialog never gets
            // error text from it. It also refreshes the mode line at once.
            WriteTrafficMode(ConnectionMode.BrowserOnly);
            _selectedMode = ConnectionMode.BrowserOnly;
            _errorFix = null;
            UpdateModeLine();
            AppLog.Write("mode_switched_to_browser_only: full tunnel is blocked on this machine");
            return null;
        }

        /// <summary>
        /// Fetches an installer manifest through the signed-update check. When production release
        /// trust is not configured, that result is replaced by a manifest from the API. Any
        /// exception during either fetch becomes a "cannot reach the server" message. A manifest
        /// without a URL or SHA-256 is refused before any download starts.
        /// </summary>
        private string TryRepairInstall()
        {
            UpdateManifest manifest;
            try
            {
                bool requiresSigned;
                manifest = CheckSignedUpdate(out requiresSigned);
                if (!ReleaseTrust.Production.IsConfigured)
                    manifest = _api.GetUpdateManifest("legacy", AppSettings.Arch, "stable");
            }
            catch (Exception e)
            {
                AppLog.Write("repair_manifest_fail " + e.GetType().Name + ": " + e.Message);
                return "Не удалось связаться с сервером Sylevik — проверьте интернет и повторите.";
            }
            if (manifest == null || string.IsNullOrEmpty(manifest.Url) || string.IsNullOrEmpty(manifest.Sha256))
                return "Сервер сейчас не отдаёт установщик. Попробуйте позже или напишите в поддержку.";
            return DownloadAndRunInstaller(manifest, true);
        }

        /// <summary>Текущая эпоха аккаунтов — то, поверх чего ход докладывает.</summary>
        private int CurrentAccountEpoch()
        {
            // CompareExchange(ref x, 0, 0) is an atomic read: it writes 0 only when the value is
            // already 0, so the value never changes, and the current epoch comes back with a full
            // fence.
            return Interlocked.CompareExchange(ref _accountEpoch, 0, 0);
        }

        /// <summary>Ход ещё можно доклеивать к аккаунту: выхода нет и эпоха та же.</summary>
        private bool IsAccountEpochCurrent(int expectedAccountEpoch)
        {
            // The sign-out flag and epoch are read under the same lock, so a caller never sees a
            // new epoch alongside a stale in-progress flag.
            lock (_accountSessionLock)
            {
                return !_accountSignOutInProgress && expectedAccountEpoch == _accountEpoch;
            }
        }

        /// <summary>
        /// Same check as IsAccountEpochCurrent, plus an ordinal match of the in-memory token.
        /// Callers use it after a network round trip to confirm the session they started with is
        /// still the live one.
        /// </summary>
        private bool IsAccountSessionCurrent(int expectedAccountEpoch, string expectedToken)
        {
            lock (_accountSessionLock)
            {
                return !_accountSignOutInProgress &&
                       expectedAccountEpoch == _accountEpoch &&
                       string.Equals(_clientToken, expectedToken, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Builds a local 403 carrying AuthRequiredCode, so signed-out paths throw the same
        /// exception type and code callers already handle for a server refusal.
        /// </summary>
        private static ApiException AuthRequiredLocally()
        {
            return new ApiException(403, AuthRequiredCode, "signed out: sign-in required", 0);
        }

        /// <summary>Признак «в этой программе выход состоялся» — снимок из-под замка,
        /// без обращения к диску.</summary>
        private bool IsSignedOutBarrierUp()
        {
            lock (_accountSessionLock)
            {
                return _accountSignedOut;
            }
        }

        /// <summary>
        /// Null or empty input is returned unchanged. A URL that passes inspection comes back in
        /// canonical form. Any other problem returns null, and every problem except Empty is
        /// logged, so a malformed server URL is dropped rather than used.
        /// </summary>
        private static string ServerSubUrlOrNull(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            string canonical;
            SubUrlProblem problem = SubscriptionKey.Inspect(value, out canonical);
            if (problem == SubUrlProblem.None)
                return canonical;
            if (problem != SubUrlProblem.Empty)
                AppLog.Write(SubscriptionKey.LogLine(false, problem));
            return null;
        }

        /// <summary>
        /// Resolves the subscription URL in a fixed order: a manual URL from settings (read only
        /// while not signed out), then the stored client token through GetMe, then a fresh trial. A
        /// null return means the session changed, the trial was not allowed, or the server refused
        /// it. Thrown ApiExceptions mean a bad manual URL, a required sign-in or a server error.
        /// </summary>
        private string EnsureAccountAndSubUrl(TrialAsk ask, int expectedAccountEpoch)
        {
            string manualSubUrl = null;
            lock (_accountSessionLock)
            {
                // The epoch check and the read of the manual URL happen under one lock, so a
                // sign-out that starts in between cannot leave a manual URL from the old session
                // in use.
                if (_accountSignOutInProgress || expectedAccountEpoch != _accountEpoch)
                    return null;
                if (!_accountSignedOut)
                    manualSubUrl = AppSettings.SubscriptionUrl;
            }
            if (!string.IsNullOrEmpty(manualSubUrl))
            {
                string canonical;
                SubUrlProblem problem = SubscriptionKey.Inspect(manualSubUrl, out canonical);
                if (problem == SubUrlProblem.None)
                    return canonical;
                if (problem != SubUrlProblem.Empty)
                {
                    // Ручной адрес не прошёл проверку — молча откатиться к аккаунтному
                    // URL нельзя, но и отдавать заведомо нерабочий адрес незачем.
                    AppLog.Write(SubscriptionKey.LogLine(true, problem));
                    throw new ApiException(0, BadSubUrlCode,
                        "manual subUrl rejected: " + SubscriptionKey.Wire(problem), 0);
                }
            }

            // With no token, a raised signed-out barrier throws instead of quietly creating a new
            // trial account for a user who chose to sign out.
            string token = CachedToken();
            if (string.IsNullOrEmpty(token))
            {
                if (IsSignedOutBarrierUp())
                    throw AuthRequiredLocally();
                if (!AllowTrialAsk(ask))
                    return null;
                if (ask != null) ask.Requested = true;
                AccountState trial = RequestFreshTrial(expectedAccountEpoch);
                if (trial == null)
                    return null;
                // NoteTrialGrant returns true when the server's lever refused the trial, and then
                // no URL is returned even if the response carries one.
                return NoteTrialGrant(trial, ask) ? null : ServerSubUrlOrNull(trial.SubUrl);
            }

            // Checked before the GetMe call so a token already replaced or dropped is never sent.
            if (!IsAccountSessionCurrent(expectedAccountEpoch, token))
                return null;
            try
            {
                // The error-card revision is captured before the network call and passed to
                // ShowTrialBadge, so the badge can tell whether an error card changed while GetMe
                // was running.
                int epoch = Volatile.Read(ref _errorCardRevision);
                AccountState account = _api.GetMe(token);
                // After GetMe, the account, snapshot, telemetry binding and pulse start are
                // committed only if the epoch and token still match. Otherwise the response is
                // thrown away and null is returned.
                lock (_accountSessionLock)
                {
                    if (_accountSignOutInProgress || expectedAccountEpoch != _accountEpoch ||
                        !string.Equals(_clientToken, token, StringComparison.Ordinal))
                        return null;
                    _account = account;
                    SaveAccountSnapshot(account);
                    BindTelemetryAccount(token, account);
                    if (_pulse != null)
                    {
                        _pulse.SetClientToken(token);
                        _pulse.Start();
                    }
                }
                QueueOfferClaim(token);
                ShowTrialBadge(account, epoch);
                return ServerSubUrlOrNull(account.SubUrl);
            }
            catch (ApiException ex)
            {
                // Only a 401 is treated as a revoked token. Every other status propagates to the
                // caller unchanged.
                if (ex.StatusCode != 401)
                    throw;
                AppLog.Write("client token rejected");
                // ForgetClientToken returns false when the session has already moved on. In that
                // case nothing more is attempted, and the trial path below runs only after this
                // token was actually forgotten.
                if (!ForgetClientToken(token, expectedAccountEpoch, ex.SessionEnd))
                    return null;
                if (IsSignedOutBarrierUp())
                    throw AuthRequiredLocally();
                if (!AllowTrialAsk(ask))
                    return null;
                if (ask != null) ask.Requested = true;
                AccountState trial = RequestFreshTrial(expectedAccountEpoch);
                if (trial == null)
                    return null;
                return NoteTrialGrant(trial, ask) ? null : ServerSubUrlOrNull(trial.SubUrl);
            }
        }

        /// <summary>
        /// The gate is asked with the ByHand flag, so a manual request and an automatic one can be
        /// treated differently. A refusal marks the ask as denied by the lever and is logged.
        /// </summary>
        private bool AllowTrialAsk(TrialAsk ask)
        {
            if (_autoTrialGate.Allows(ask != null && ask.ByHand))
                return true;
            if (ask != null) ask.DeniedByLever = true;
            AppLog.Write("trial_auto_skipped reason=trial_disabled");
            return false;
        }

        /// <summary>
        /// Returns true when the fresh account shows the lever denied the trial. Only a real grant
        /// is recorded on _autoTrialGate.
        /// </summary>
        private bool NoteTrialGrant(AccountState fresh, TrialAsk ask)
        {
            if (!TrialGrantPolicy.DeniedByLever(fresh))
            {
                _autoTrialGate.NoteGranted();
                return false;
            }
            if (ask != null) ask.DeniedByLever = true;
            return true;
        }

        /// <summary>
        /// Signs out in two phases. Under the lock it raises the in-progress and signed-out flags,
        /// bumps the epoch and persists the barrier. Bumping the epoch makes every captured epoch
        /// stale, so in-flight GetMe, trial and attribution work drops its results. The longer
        /// cleanup then runs outside the lock.
        /// </summary>
        private void SignOutAccount()
        {
            lock (_accountSessionLock)
            {
                _accountSignOutInProgress = true;
                _accountSignedOut = true;
                Interlocked.Increment(ref _accountEpoch);
                BindTelemetry(null, null);
                try { AppSettings.AccountSignedOut = true; }
                catch (Exception e) { AppLog.Write("sign_out_cleanup_fail barrier " + e.GetType().Name); }
                NoteSignOutReasonLocked();
            }
            try
            {
                // Disconnect failures are logged and swallowed so the rest of the account cleanup
                // still runs.
                try { Disconnect(true); }
                catch (Exception e) { AppLog.Write("sign_out_disconnect_fail " + e.GetType().Name); }
                _paywallBlocked = false;
                _autoTrialGate.NoteGranted();
                _paymentSettle.Reset();
                _subRevRetry.Disarm();
                // Token, account, snapshot and token store are cleared together under the lock, so
                // CachedToken cannot reload the token from the store halfway through.
                lock (_accountSessionLock)
                {
                    _clientToken = null;
                    _account = null;
                    ClearAccountSnapshot();
                    try { _tokenStore.Delete(); }
                    catch (Exception e) { AppLog.Write("sign_out_cleanup_fail token " + e.GetType().Name); }
                }
                if (_telemetry != null)
                    BindTelemetry(null, null);
                if (_pulse != null)
                {
                    _pulse.Stop();
                    _pulse.SetClientToken(null);
                }
                // Queued attribution and offer-claim tokens are cleared so the next session's
                // token is not mistaken for a duplicate and skipped.
                lock (_attributionBindLock)
                    _attributionBindQueuedToken = null;
                lock (_offerGate)
                {
                    _liveOffer = null;
                    _offerPolicy = OfferPolicy.Defaults();
                    _publicOfferEtag = null;
                }
                lock (_offerClaimLock)
                    _offerClaimQueuedToken = null;
                // Offer, quest, session and broadcast UI updates go through OnUi because this
                // method may run off the UI thread.
                OnUi(delegate { PushShowcaseOffer(); });
                RememberDepartedEmail();
                try { AppSettings.AccountEmail = null; }
                catch (Exception e) { AppLog.Write("sign_out_cleanup_fail email " + e.GetType().Name); }
                try { AppSettings.SubscriptionUrl = null; }
                catch (Exception e) { AppLog.Write("sign_out_cleanup_fail subscription " + e.GetType().Name); }
                SubscriptionCacheStore.Clear();
                _accountEmail = null;
                _profiles = new List<VlessLink>();
                _profilesLocation = null;
                _activeProfile = null;
                ForgetLocationSeed();
                _nodeName = null;
                _refreshBusy = false;
                if (_refreshTimer != null) _refreshTimer.Stop();
                if (_phoneForm != null && !_phoneForm.IsDisposed) _phoneForm.AccountEmail = null;
                _questSnapshot = null;
                OnUi(delegate { if (_questForm != null && !_questForm.IsDisposed) _questForm.Apply(null); });
                UpdateSignInLink();
                UpdatePlanStrip();
                UpdateCounters();
                OnUi(delegate { CheckLocationsSession(); });
                OnUi(delegate { SealBroadcasts("выход"); });
                AppLog.Write("signed out");
            }
            finally
            {
                // Cleared in finally, so an exception during cleanup cannot leave every session
                // check refusing work for good. The signed-out flag itself stays raised.
                lock (_accountSessionLock)
                    _accountSignOutInProgress = false;
            }
        }

        /// <summary>true — токен забыт; false — сессия уже сменилась и трогать нечего.</summary>
        private bool ForgetClientToken(string expectedToken, int expectedAccountEpoch,
            SessionEndContext sessionEnd)
        {
            // Forgets a token the server rejected, only if the token and epoch still match and no
            // sign-out is running. The owner email comes from settings with the in-memory value as
            // fallback, and RevokedSessionPolicy turns that plus the account into an action. The
            // log lines are built under the lock but written after it is released.
            RevokeAction action;
            string line;
            lock (_accountSessionLock)
            {
                if (_accountSignOutInProgress || expectedAccountEpoch != _accountEpoch ||
                    !string.Equals(_clientToken, expectedToken, StringComparison.Ordinal))
                    return false;
                string owner = ReadAccountEmail() ?? _accountEmail;
                action = RevokedSessionPolicy.Decide(owner, _account);
                line = RevokedSessionPolicy.DecisionLine(action, owner, _account);
                _clientToken = null;
                _account = null;
                ClearAccountSnapshot();
                NoteTokenRevokedLocked();
                // Only SignIn raises the revoked barrier and rebinds telemetry as anonymous; any
                // other action only suspends the telemetry owner.
                if (action == RevokeAction.SignIn)
                    RaiseRevokedBarrierLocked(sessionEnd);
                try { _tokenStore.Delete(); }
                catch (Exception e) { AppLog.Write("client_token_delete_fail " + e.GetType().Name); }
                if (_telemetry != null)
                {
                    _telemetry.ForbidAnonymousAdoption();
                    if (action == RevokeAction.SignIn)
                        BindTelemetry(null, "anonymous");
                    else
                        SuspendTelemetryOwner();
                }
                if (_pulse != null)
                {
                    _pulse.Stop();
                    _pulse.SetClientToken(null);
                }
            }
            AppLog.Write(line);
            AppLog.Write(RevokedSessionPolicy.ContextLine(sessionEnd));
            // The trial badge and broadcast sealing run after the lock is released; broadcast
            // sealing is marshalled to the UI thread.
            ShowTrialBadge();
            OnUi(delegate { SealBroadcasts("отзыв сессии"); });
            return true;
        }

        /// <summary>
        /// Does nothing without a pulse or with an empty token.
        /// </summary>
        private void HandSessionToPulse(string token)
        {
            if (_pulse == null || string.IsNullOrEmpty(token)) return;
            _pulse.SetClientToken(token);
            _pulse.Start();
        }

        /// <summary>
        /// Lowers the signed-out barrier only while the given token is still the current one and no
        /// sign-out is running. RequestFreshTrial calls it while already holding
        /// _accountSessionLock; this works because lock is re-entrant for the same thread. If
        /// persisting fails, the in-memory flag is already cleared and the failure is only logged.
        /// </summary>
        private void MarkServerSessionActive(string expectedToken)
        {
            if (string.IsNullOrEmpty(expectedToken)) return;
            lock (_accountSessionLock)
            {
                if (_accountSignOutInProgress ||
                    !string.Equals(_clientToken, expectedToken, StringComparison.Ordinal))
                    return;
                _accountSignedOut = false;
                try { AppSettings.AccountSignedOut = false; }
                catch (Exception e) { AppLog.Write("account_session_barrier_clear_fail " + e.GetType().Name); }
                ClearSignInNotesLocked();
            }
        }

        /// <summary>Снимок последнего состояния берётся только вместе с сохранённым
        /// токеном: снимок без токена ничем не подтверждён и не годится.</summary>
        private void RestoreAccountSnapshot()
        {
            // A persisted signed-out flag skips the restore completely. AccountCache.Restore is
            // given the current UTC time, and a null result means there is no usable snapshot.
            try
            {
                if (AppSettings.AccountSignedOut)
                    return;
                AccountState restored = AccountCache.Restore(AppSettings.AccountSnapshot, DateTime.UtcNow);
                if (restored == null)
                    return;
                string token;
                // A token-store failure counts as having no token, so the snapshot is discarded
                // rather than trusted.
                try { token = _tokenStore.Load(); }
                catch (Exception) { token = null; }
                if (string.IsNullOrEmpty(token))
                {
                    AppLog.Write(AccountSnapshotNoTokenLine);
                    return;
                }
                // The restored state is kept both as the live account and separately as
                // _restoredAccountSnapshot.
                _account = restored;
                _restoredAccountSnapshot = restored;
                AppLog.Write("account_cache_restore status=" + restored.Status +
                    " days=" + restored.DaysLeft);
            }
            catch (Exception e) { AppLog.Write("account_cache_restore_fail " + e.GetType().Name); }
        }

        /// <summary>
        /// A null serialization leaves the earlier stored snapshot in place. NoteMeForEmailGate
        /// runs even when saving threw, because it sits outside the try.
        /// </summary>
        private void SaveAccountSnapshot(AccountState account)
        {
            try
            {
                string record = AccountCache.Serialize(account, DateTime.UtcNow);
                if (record != null)
                    AppSettings.AccountSnapshot = record;
            }
            catch (Exception e) { AppLog.Write("account_cache_save_fail " + e.GetType().Name); }
            NoteMeForEmailGate(account);
        }

        private void ClearAccountSnapshot()
        {
            try { AppSettings.AccountSnapshot = null; }
            catch (Exception e) { AppLog.Write("account_cache_clear_fail " + e.GetType().Name); }
        }

        /// <summary>
        /// Returns null while a sign-out is running or the user is signed out. Otherwise it returns
        /// the in-memory token, or on first use loads it from the store and hands it to telemetry
        /// and pulse. An attribution bind is queued only on that load path, and outside the lock,
        /// since the bind starts its own worker.
        /// </summary>
        private string CachedToken()
        {
            string token;
            lock (_accountSessionLock)
            {
                if (_accountSignOutInProgress || _accountSignedOut)
                    return null;
                token = _clientToken;
                if (!string.IsNullOrEmpty(token))
                    return token;
                try { token = _tokenStore.Load(); }
                catch (Exception) { token = null; }
                if (string.IsNullOrEmpty(token))
                    return null;
                _clientToken = token;
                if (_telemetry != null) _telemetry.SetClientToken(token);
                if (_pulse != null)
                {
                    _pulse.SetClientToken(token);
                    _pulse.Start();
                }
            }
            QueueAttributionBind(token);
            return token;
        }

        /// <summary>
        /// Falls back to "unknown" so the log line below cannot throw.
        /// </summary>
        private string SafeIdentityKind()
        {
            try { return _attribution.IdentityKind; }
            catch (Exception) { return "unknown"; }
        }

        /// <summary>
        /// Interlocked.Exchange lets only the first call proceed. The worker runs first open, then
        /// retries the bind, then reads the install ID, then raises the two app events. A failure
        /// in any step is logged or swallowed so the later steps still run.
        /// </summary>
        private void StartAttribution()
        {
            if (_attribution == null || Interlocked.Exchange(ref _attributionStarted, 1) != 0)
                return;
            AppLog.Write("attribution: capture=true delivery=true identity=" + SafeIdentityKind());
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { _attribution.RunFirstOpen(); }
                catch (Exception) { AppLog.Write("attribution first_open outcome=worker_failed"); }
                RetryAttributionBindAfterFirstOpen();
                try { _billing.InstallId = _attribution.TryGetInstallId(); }
                catch (Exception) { }
                RunAttributionAppEvent("install_completed", null);
                RunAttributionAppEvent("app_active", null);
            });
        }

        /// <summary>
        /// Skips empty tokens and tokens already queued. The epoch is captured on the calling
        /// thread, so the worker can detect a sign-out or token change that happened while it
        /// waited in the queue.
        /// </summary>
        private void QueueAttributionBind(string clientToken)
        {
            if (_attribution == null || string.IsNullOrEmpty(clientToken))
                return;
            int accountEpoch = CurrentAccountEpoch();
            lock (_attributionBindLock)
            {
                if (string.Equals(_attributionBindQueuedToken, clientToken, StringComparison.Ordinal))
                    return;
                _attributionBindQueuedToken = clientToken;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool remember = true;
                try
                {
                    if (!IsAccountSessionCurrent(accountEpoch, clientToken))
                    {
                        remember = false;
                    }
                    else
                    {
                        AttributionBindOutcome bind = _attribution.BindAuthenticated(clientToken);
                        AppLog.Write("attribution bind outcome=" + bind);
                        // Bound, PermanentFailure and Disabled keep the token recorded so it is
                        // not bound again. Any other outcome, a stale session or an exception
                        // clears it, but only if no newer token has replaced it, so a later call
                        // can retry.
                        remember = bind == AttributionBindOutcome.Bound ||
                            bind == AttributionBindOutcome.PermanentFailure ||
                            bind == AttributionBindOutcome.Disabled;
                    }
                }
                catch (Exception) { remember = false; AppLog.Write("attribution bind outcome=worker_failed"); }
                if (!remember)
                    lock (_attributionBindLock)
                    {
                        if (string.Equals(_attributionBindQueuedToken, clientToken, StringComparison.Ordinal))
                            _attributionBindQueuedToken = null;
                    }
            });
        }

        /// <summary>
        /// Clears the queued entry for the current token and queues the bind again, so a bind tried
        /// before first open finished gets another attempt now that first open has run.
        /// </summary>
        private void RetryAttributionBindAfterFirstOpen()
        {
            try
            {
                string token = CachedToken();
                if (string.IsNullOrEmpty(token)) return;
                lock (_attributionBindLock)
                {
                    if (string.Equals(_attributionBindQueuedToken, token, StringComparison.Ordinal))
                        _attributionBindQueuedToken = null;
                }
                QueueAttributionBind(token);
            }
            catch (Exception)
            {
                AppLog.Write("attribution bind outcome=retry_failed");
            }
        }

        private void QueueAttributionAppEvent(string eventName)
        {
            QueueAttributionAppEvent(eventName, null);
        }
        /// <summary>
        /// Queues the event on the thread pool; RunAttributionAppEvent below runs it on the current
        /// thread, which the startup worker uses directly.
        /// </summary>
        private void QueueAttributionAppEvent(string eventName, string campaignId)
        {
            if (_attribution == null) return;
            ThreadPool.QueueUserWorkItem(delegate { RunAttributionAppEvent(eventName, campaignId); });
        }
        private void RunAttributionAppEvent(string eventName, string campaignId)
        {
            if (_attribution == null) return;
            try { _attribution.RaiseAppEvent(eventName, campaignId); }
            catch (Exception)
            {
                AppLog.Write("attribution app_event outcome=worker_failed");
            }
        }

        /// <summary>
        /// The fast path returns a cached token without _tokenLock after confirming it still
        /// belongs to the epoch captured at entry.
        /// </summary>
        private string EnsureClientToken()
        {
            int accountEpoch = CurrentAccountEpoch();
            string token = CachedToken();
            if (!string.IsNullOrEmpty(token))
            {
                if (!IsAccountSessionCurrent(accountEpoch, token)) return null;
                return token;
            }

            // Двойная проверка: один запрос на аккаунт. Второй поток должен ждать
            // первый запрос, а не создавать второй аккаунт и затирать ClientToken.
            lock (_tokenLock)
            {
                // Re-checked after getting _tokenLock, since a sign-out may have happened while
                // this thread waited.
                if (!IsAccountEpochCurrent(accountEpoch)) return null;
                token = CachedToken();
                if (!string.IsNullOrEmpty(token))
                    return IsAccountSessionCurrent(accountEpoch, token) ? token : null;
                AccountState account = RequestFreshTrial(accountEpoch);
                // Returns the new account's token, which may be empty; null means the session
                // changed while the trial was requested.
                return account == null ? null : account.ClientToken;
            }
        }

        /// <summary>
        /// Holds _tokenLock across the server call, so concurrent callers wait for one trial
        /// request instead of each creating an account. The lock is re-entrant, so calling this
        /// from EnsureClientToken while it already holds the lock is allowed.
        /// </summary>
        private AccountState RequestFreshTrial(int expectedAccountEpoch)
        {
            lock (_tokenLock)
            {
                if (!IsAccountEpochCurrent(expectedAccountEpoch))
                    return null;
                if (IsSignedOutBarrierUp())
                    throw AuthRequiredLocally();
                int epoch = Volatile.Read(ref _errorCardRevision);
                AccountState account;
                try
                {
                    account = _api.RequestTrial(Environment.MachineName,
                        AppSettings.OsDescription, "1.4.132");
                }
                catch (ApiException ex)
                {
                    // Any API failure is first reported to NoteServerSignInRequired and then
                    // rethrown unchanged.
                    NoteServerSignInRequired(ex);
                    throw;
                }
                // The no-trial-ever answer is taken from the response before the session lock, and
                // used below to tag a new account.
                bool noTrialEver = TakeNoTrialEverAnswer(account);
                bool newAccount = false;
                lock (_accountSessionLock)
                {
                    // If a sign-out or epoch change happened during the request, the response is
                    // discarded and nothing is stored.
                    if (_accountSignOutInProgress || expectedAccountEpoch != _accountEpoch)
                        return null;
                    _account = account;
                    SaveAccountSnapshot(account);
                    if (!string.IsNullOrEmpty(account.ClientToken))
                    {
                        // The token is written to the store before it becomes the in-memory token,
                        // and only after that is the signed-out barrier cleared and telemetry and
                        // pulse bound.
                        _tokenStore.Save(account.ClientToken);
                        _clientToken = account.ClientToken;
                        MarkServerSessionActive(account.ClientToken);
                        BindTelemetryAccount(account.ClientToken, account);
                        if (_pulse != null)
                        {
                            _pulse.SetClientToken(account.ClientToken);
                            _pulse.Start();
                        }
                        // Set only when the server reported no trial ever and
                        // MarkSessionNewAccountLocked returns true.
                        newAccount = noTrialEver && MarkSessionNewAccountLocked();
                    }
                }
                if (newAccount)
                    AppLog.Write("trial: account never had a subscription and this computer has used its trial — no trial promises (session source new_account)");
                // Attribution bind, offer claim, badge and the other follow-ups run after the
                // session lock is released but still inside _tokenLock. QueueAttributionBind
                // ignores an empty token.
                QueueAttributionBind(account.ClientToken);
                QueueOfferClaim(account.ClientToken);
                ShowTrialBadge(account, epoch);
                NoteLeverRefusal(account);
                NoteEndedSessions(account.EndedSessions);
                OpenTrialActivationWindow(account);
                return account;
            }
        }
    }
}
