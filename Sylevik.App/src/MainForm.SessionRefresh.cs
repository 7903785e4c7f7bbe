using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// The whole window: brand, power button, quiet status line, honest error card.
    /// </summary>
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// A lever refusal means the account was denied the trial it asked for. It is noted
        /// once: logged, reported to telemetry, and the paywall block is latched on the UI thread.
        /// </summary>
        private void NoteLeverRefusal(AccountState account)
        {
            if (!TrialGrantPolicy.DeniedByLever(account)) return;
            // The gate answers false after the first refusal, so the log, telemetry and paywall
            // latch happen once, not on every refresh.
            if (!_autoTrialGate.NoteLeverRefusal()) return;
            AppLog.Write("trial_disabled: платный вход вместо пробного");
            if (_telemetry != null)
            {
                _telemetry.Track(
                    "trial_request_fail", "warning", "trial_disabled", null, null);
            }
            // The latch is written only on the UI thread, where ShowTrialBadge reads and clears
            // it.
            OnUi(delegate { _paywallBlocked = true; });
        }

        /// <summary>
        /// Quiet refresh in the background: fetches GET /api/me with the cached token, publishes
        /// the account, binds telemetry to it, repaints the badge and queues the offer claim.
        /// Only a 401 here forgets the session token.
        ///
        /// The round captures the session's current account epoch (see
        /// <see cref="_accountEpoch"/>) before it starts, and the account publish re-checks the
        /// epoch, the sign-out flag and the token under the session lock. A round that loses that
        /// check changes nothing, so a /me already in flight when the user signs out cannot
        /// repopulate the account.
        /// </summary>
        private void RefreshAccountAsync()
        {
            if (_demo) return;
            // Captured on the calling thread before queueing, so a sign-out between here and the
            // worker already makes the round stale.
            int accountEpoch = CurrentAccountEpoch();
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // Declared outside the try so the 401 path can name the token it was sent with; it
                // stays null if reading the cached token threw.
                string sentToken = null;
                try
                {
                    sentToken = CachedToken();
                    if (string.IsNullOrEmpty(sentToken)) return;

                    // Read before the fetch, so the badge can tell whether a new error card went
                    // up while /me was in flight; a changed revision leaves the card alone.
                    int cardRevision = System.Threading.Volatile.Read(ref _errorCardRevision);
                    AccountState fresh = _api.GetMe(sentToken);
                    lock (_accountSessionLock)
                    {
                        // All three must still match under the lock, or this round publishes
                        // nothing: no sign-out running, the epoch captured before queueing, and
                        // the token this request carried.
                        if (_accountSignOutInProgress || accountEpoch != _accountEpoch || !string.Equals(_clientToken, sentToken, StringComparison.Ordinal))
                        {
                            return;
                        }
                        _account = fresh;
                        SaveAccountSnapshot(fresh);
                        BindTelemetryAccount(sentToken, fresh);
                    }
                    // Passes the very object just published, so the badge can check by reference
                    // that no newer fetch replaced it before the UI thread ran.
                    ShowTrialBadge(fresh, cardRevision);
                    OnUi(delegate { CheckLocationsSession(); });
                    QueueOfferClaim(sentToken);
                }
                catch (ApiException ex)
                {
                    AppLog.Write("me_refresh_fail " + ex.Code + ": " + ex.Message);
                    /*
                     * A 401 ends the session — conditional on the token the refresh was sent with,
                     * so a newer session is not emptied by an older request.
                     */
                    if (ex.StatusCode == 401) ForgetClientToken(sentToken, accountEpoch, ex.SessionEnd);
                }
                catch (Exception ex) { AppLog.Write("me_refresh_fail " + ex.GetType().Name + ": " + ex.Message); }
            });
        }

        /// <summary>
        /// One subscription refresh for a live session. Off the UI thread — account and
        /// subscription URL, then the fetch; the UI thread only compares and swaps.
        ///
        /// <para>Every step re-checks the account epoch captured at the start (through
        /// <see cref="IsAccountEpochCurrent"/>), so a round that outlives a sign-out changes
        /// nothing.</para>
        /// </summary>
        private void BeginSessionRefresh()
        {
            if (_demo || _state != ConnectionState.Connected || _refreshBusy) return;
            _refreshBusy = true;
            // The host is read on the UI thread; the worker only compares fetched hosts against
            // this copy.
            VlessLink active = _activeProfile;
            string activeHost = active == null ? null : active.Host;
            int accountEpoch = CurrentAccountEpoch();
            System.Threading.ThreadPool.QueueUserWorkItem(
                delegate { SessionRefreshWorker(activeHost, accountEpoch); });
        }

        private void SessionRefreshWorker(string activeHost, int accountEpoch)
        {
            // Starts as a transient failure, so a path that sets nothing else counts as one.
            SessionRefreshOutcome outcome = SessionRefreshOutcome.TransientFailure;
            bool hostListed = false;
            List<VlessLink> profiles = null;
            SubscriptionResult fetched = null;
            try
            {
                string url = EnsureAccountAndSubUrl(new TrialAsk(), accountEpoch);
                if (!IsAccountEpochCurrent(accountEpoch)) return;
                AccountState account = _account;
                // The ended check applies only when no subscription URL is set in settings and the
                // account reports an ended status.
                if (string.IsNullOrEmpty(AppSettings.SubscriptionUrl)
                    && account != null
                    && ExpiredSubscriptionPolicy.IsEnded(account.Status))
                {
                    /* The subscription ended while connected */
                    outcome = SessionRefreshOutcome.SubscriptionEnded;
                    SubscriptionCacheStore.Clear();
                }
                else if (string.IsNullOrEmpty(url))
                {
                    outcome = SessionRefreshOutcome.TransientFailure;
                }
                else
                {
                    SubscriptionResult result = _subscription.Fetch(url);
                    if (!IsAccountEpochCurrent(accountEpoch)) return;
                    NoteSubscriptionLocation(result);
                    // An empty list from a stub means the subscription ended and the cache is
                    // cleared; an empty list otherwise is treated as transient and keeps the
                    // cache.
                    if (result.Profiles.Count == 0)
                    {
                        outcome = result.IsStub
                            ? SessionRefreshOutcome.SubscriptionEnded
                            : SessionRefreshOutcome.TransientFailure;
                        if (result.IsStub) SubscriptionCacheStore.Clear();
                    }
                    else
                    {
                        outcome = SessionRefreshOutcome.Refreshed;
                        profiles = result.Profiles;
                        // With no active host, hostListed stays false whatever the list holds.
                        if (!string.IsNullOrEmpty(activeHost))
                        {
                            foreach (VlessLink link in profiles)
                            {
                                if (link.Host == activeHost) { hostListed = true; break; }
                            }
                        }
                        SubscriptionCacheStore.Save(url, profiles, account, result);
                        /* Held for the apply, which decides whether it may keep it */
                        fetched = result;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("session_refresh_fail " + ex.GetType().Name + ": " + ex.Message);
                outcome = SessionRefreshOutcome.TransientFailure;
            }

            // Copies for the closure, so the UI delegate sees the values as they were when the
            // worker finished.
            List<VlessLink> capturedProfiles = profiles;
            SessionRefreshOutcome capturedOutcome = outcome;
            bool capturedListed = hostListed;
            SubscriptionResult capturedFetched = fetched;
            // One last epoch check before posting; a round outliving a sign-out posts nothing to
            // the UI.
            if (!IsAccountEpochCurrent(accountEpoch)) return;
            OnUi(delegate { ApplySessionRefresh(capturedOutcome, capturedListed, capturedProfiles, capturedFetched); });
        }

        private void ApplySessionRefresh(
            SessionRefreshOutcome outcome,
            bool hostListed,
            List<VlessLink> profiles,
            SubscriptionResult fetched)
        {
            // Cleared before the state check, so a refresh that finishes after a disconnect still
            // frees the next one.
            _refreshBusy = false;
            if (_state != ConnectionState.Connected) return;
            SessionRefreshAction action = SessionRefreshPolicy.Decide(outcome, hostListed);
            AppLog.Write("session_refresh " + outcome + " -> " + action);
            /*
             * A fetch that came back for a different picked country must not displace the list
             * of the session's own country: it is dropped, and a reconnect it would have caused
             * keeps the session instead.
             */
            if (profiles != null && fetched != null
                /* _loc is the session's own country, never a combobox read */
                && !AnswerForCurrentRequest(fetched, _loc))
            {
                AppLog.Write("session_refresh: список под прежний выбор страны — не беру");
                profiles = null;
                if (action == SessionRefreshAction.Reconnect)
                    action = SessionRefreshAction.KeepSession;
            }
            // Profiles are replaced only by a list kept past the country check above; a dropped
            // list leaves the current one in place.
            if (profiles != null)
            {
                _profiles = profiles;
                _profilesLocation = LinksLocationOf(fetched);
            }

            if (_refreshTimer != null)
            {
                // Stopping before setting the interval restarts the countdown from now.
                _refreshTimer.Stop();
                // 15 minutes for a retry, 12 hours otherwise.
                _refreshTimer.Interval = action == SessionRefreshAction.RetrySoon
                    ? SessionRefreshPolicy.RetryIntervalMs
                    : SessionRefreshPolicy.RegularIntervalMs;
                _refreshTimer.Start();
            }

            switch (action)
            {
                case SessionRefreshAction.Reconnect:
                    BeginConnect("auto");
                    break;
                case SessionRefreshAction.TearDown:
                    /* The end of the subscription, said at the connection */
                    AppLog.Write("session_refresh_teardown: subscription ended");
                    FailOnUi(SubscriptionEndedNote(), true);
                    /* And the paywall that decides the card's buttons must agree with it */
                    NoteTrialBlock("session_refresh", false);
                    break;
            }
            // Runs after every action, including KeepSession and RetrySoon.
            RecheckNodeAddressAfterRefresh(action);
        }

        private void OnUi(MethodInvoker action)
        {
            /* A callback that lost the race against shutdown must retire quietly, not surface */
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            // BeginInvoke only posts; the action runs later on the UI thread and the caller does
            // not wait for it.
            try { BeginInvoke(action); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void ShowTrialBadge()
        {
            ShowTrialBadge(null, -1);
        }

        /// <summary>
        /// Publishes an account view fetched by trial grant or refresh.
        ///
        /// When both identity witnesses are supplied and the fetched account is active while the
        /// subscription-required error card is up, the card clears and the state returns to
        /// disconnected. A stale paywall block is dropped once the server heals it.
        /// </summary>
        /// <param name="refreshedAccount">The account object the fetch that ran this delegate actually saw.</param>
        /// <param name="subscriptionErrorRevision">The error-card generation captured at fetch start (-1 skips the subscription-card clear).</param>
        private void ShowTrialBadge(AccountState refreshedAccount, int subscriptionErrorRevision)
        {
            NoteSubscriptionExpiryForWait(AccountExpiresAtUtc());
            OnUi(delegate
            {
                // A revision of -1 skips the clear; otherwise the card, the account object and the
                // error state must all be the ones this fetch saw.
                if (subscriptionErrorRevision >= 0
                    && subscriptionErrorRevision == _errorCardRevision
                    && ReferenceEquals(refreshedAccount, _account)
                    && _state == ConnectionState.Error
                    && _errorNeedsSubscription
                    && _account != null
                    && string.Equals(_account.Status, "active", StringComparison.Ordinal)
                    /* Do not tear down the "you signed out yourself" card on a stray /me reply */
                    && !IsSignedOutBarrierUp())
                {
                    ResetErrorCardButtons();
                    _errorHeadline = null;
                    _errorFix = null;
                    SetState(ConnectionState.Disconnected, "Отключено");
                }
                /*
                 * The account object is truth from the server: once a newer fetch heals the
                 * paywall, the cached trialDisabled block is dead.
                 */
                if (_paywallBlocked && _account != null
                    && SubscriptionAccessPolicy.ServerHealsPaywall(_account.Status))
                {
                    _paywallBlocked = false;
                    _autoTrialGate.NoteGranted();
                    AppLog.Write("stale trialDisabled block dropped — account is " + _account.Status);
                    if (_paymentForm != null && !_paymentForm.IsDisposed)
                        _paymentForm.SetPaywall(false);
                }
                NoteAccountForTrialNotices();
                UpdatePlanStrip();
                AdoptBroadcasts();
                if (_phoneForm != null && !_phoneForm.IsDisposed)
                    _phoneForm.AccountEmail = _accountEmail;
            });
        }

        private void UpdatePlanStrip()
        {
            if (_planStrip == null) return;
            _planModel = PlanStripPolicy.For(_account, _accountEmail, IsSignedOutBarrierUp(),
                null, HasSession(), TrialNoticeWasTrial(), TrialOfferAvailable(), SignedOutByRevoke());
            ApplyServiceNoticeToStrip(_planModel);
            // The tile counts as live when the strip shows no tile at all or the model has facts.
            bool tileLive = !PlanStrip.ShowsTile(_planModel) || _planModel.HasFacts;
            Grid grid = WithTile(_grid, tileLive);
            // Layout is redone only when the tile height changes, not on every repaint.
            if (grid.TileHeight != _grid.TileHeight)
            {
                _grid = grid;
                _planStrip.GridLayout = _grid.TileGrid && tileLive;
                _planStrip.Bounds = new Rectangle(_planStrip.Left, S(_grid.PlanStripTop),
                    _planStrip.Width, S(_grid.TileHeight));
            }
            _planStrip.Apply(_planModel);
            _stripShown = true;
            _planStrip.Visible = _stripShown && PlanStrip.ShowsTile(_planModel);
            /* The closed account owns the dial */
            ApplyAccountClosedHero();
            UpdateTermPill();
            UpdateSignInLink();
            LayoutHeroText();
        }

        /// <summary>
        /// While the account is closed, the home center shows the plan's gate title and button
        /// instead of the pre-connect status line. Returns whether the closed view is shown.
        /// </summary>
        private bool ApplyAccountClosedHero()
        {
            // Closed means a model of kind E1, E2 or E3 while disconnected or while a money-gate
            // error card is up.
            bool closed = _planModel != null && (_state == ConnectionState.Disconnected
                || MoneyGateInError())
                && (_planModel.Kind == PlanStripKind.E1
                    || _planModel.Kind == PlanStripKind.E2
                    || _planModel.Kind == PlanStripKind.E3);
            bool closedHard = closed && _planModel.StatusTone == PlanAccent.Critical;
            bool wasClosed = _accountClosedHero;
            _accountClosedHero = closed;
            if (_dial != null) _dial.Alarm = closedHard;
            if (!closed)
            {
                // The plain status is restored only on the change from closed to open, not on
                // every call.
                if (wasClosed && _state == ConnectionState.Disconnected)
                {
                    _statusLabel.Text = "Отключено";
                    _statusLabel.Font = FitHeadline(_statusLabel.Text);
                    _statusLabel.ForeColor = StatusColor(_state);
                    _errorLabel.Text = string.Empty;
                    _errorLabel.Visible = false;
                    _retryButton.Visible = false;
                    UpdateCounters();
                    UpdateModeLine();
                }
                else if (wasClosed && _state == ConnectionState.Error)
                {
                    RestoreErrorCard();
                }
                return false;
            }
            /* The dial and the card cannot disagree about the same account fact */
            if (_dial != null && _state == ConnectionState.Error) _dial.State = UiConnectionState.Disconnected;
            string title = PlanStripPolicy.GateTitle(_planModel) ?? string.Empty;
            _statusLabel.Text = title;
            _statusLabel.Font = Brand.FontHeadlineMedium;
            _statusLabel.ForeColor = closedHard ? Brand.Danger : StatusColor(ConnectionState.Disconnected);
            _gateLine.Text = HomeCenterPolicy.GateLine(title);
            // In the error state the button follows the card's choose-plan flag; otherwise it uses
            // the model's text, falling back to the choose-plan label when that is empty.
            _gateButton.Text = _state == ConnectionState.Error
                ? (_errorChoosePlan ? "Выбрать тариф" : "Продлить")
                : (string.IsNullOrEmpty(_planModel.CtaText) ? "Выбрать тариф" : _planModel.CtaText);
            _errorLabel.Visible = false;
            _retryButton.Visible = false;
            if (_planStrip != null) _planStrip.Visible = false;
            _countersLabel.Visible = false;
            _timerLabel.Visible = false;
            _modeLabel.Visible = false;
            return true;
        }

        /// <summary>
        /// The error card from a subscription refusal closes the home center too when the plan
        /// strip shows a closed account. Device-limit, support and fix cards do not count.
        /// </summary>
        private bool MoneyGateInError()
        {
            return _state == ConnectionState.Error
                && _errorNeedsSubscription
                && !_errorDeviceLimit
                && !_errorSupport
                && _errorFix == null
                && _planModel != null
                && (_planModel.Kind == PlanStripKind.E1
                    || _planModel.Kind == PlanStripKind.E2
                    || _planModel.Kind == PlanStripKind.E3);
        }

        /// <summary>
        /// Repaints the error card once the closed-account view gives way.
        /// </summary>
        private void RestoreErrorCard()
        {
            if (_dial != null) _dial.State = UiConnectionState.Error;
            _statusLabel.Text = "Ошибка";
            _statusLabel.Font = FitHeadline(_statusLabel.Text);
            _statusLabel.ForeColor = Brand.Danger;
            _errorLabel.Text = _errorCardText ?? string.Empty;
            _errorLabel.ForeColor = Brand.Text;
            _errorLabel.Visible = _errorLabel.Text.Length > 0;
            _retryButton.Visible = true;
            SizeRetryButton();
        }

        private void SizeRetryButton()
        {
            // Takes the wider of the scaled base width and the measured text plus two S(16)
            // margins. If S(RetryButtonWidth) gives 120, the text measures 140 and S(16) gives 16,
            // the width is max(120, 172) = 172.
            int need = Math.Max(S(RetryButtonWidth),
                TextRenderer.MeasureText(_retryButton.Text, _retryButton.Font,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
                + S(16) * 2);
            _retryButton.Width = need;
            LayoutHeroText();
        }

        /// <summary>A cached token counts as signed in</summary>
        private bool HasSession()
        {
            // A demo run never counts as signed in, whatever token is cached.
            return !_demo && !string.IsNullOrEmpty(CachedToken());
        }

        /// <summary>
        /// The nav's sign-in entry follows the session; the side nav repaints it.
        /// </summary>
        private void UpdateSignInLink()
        {
            UpdateSideNav();
        }

        /// <summary>
        /// One settings read, never a throw: the caller paints on the UI thread.
        /// </summary>
        private static string ReadAccountEmail()
        {
            try
            {
                string email = AppSettings.AccountEmail;
                // An empty stored email is returned as null, so callers test for null only.
                return string.IsNullOrEmpty(email) ? null : email;
            }
            catch (Exception) { return null; }
        }

        internal static string DaysText(int days) => PlanStripTexts.DaysText(days);

        private async void Disconnect(bool userRequested)
        {
            // Epoch, token, start epoch and mode are read before the epoch advances, so they
            // describe the session being closed.
            int accountEpoch = CurrentAccountEpoch();
            string sessionToken = _clientToken;
            int startEpoch = _connectEpoch;
            ConnectionMode closedMode = _activeMode;
            // Advancing makes any attempt still in flight stale; the returned value marks this
            // disconnect.
            int disconnectEpoch = AdvanceConnectEpoch(false);
            if (userRequested) CloseSelfHealWithoutSeries("cancelled", startEpoch, closedMode, "disconnect requested before a decision");
            else if (_selfHeal != null && !_selfHeal.Decided) DropSelfHeal("disconnect before a decision");
            CancelAutoReconnect();
            if (userRequested)
            {
                /* A switch abandons any pending boot autoconnect as well */
                _startupAutoconnectPending = false;
                EndLocationSubstitution("disconnect");
            }
            // Measured before SetState moves the state to Disconnecting, which would make it zero.
            TimeSpan session = _state == ConnectionState.Connected ? DateTime.UtcNow - _sessionStartUtc : TimeSpan.Zero;

            SetState(ConnectionState.Disconnecting, "Отключение…");

            if (userRequested)
            {
                // The check and the publish run under the session lock, so a sign-out cannot slip
                // in between them.
                lock (_accountSessionLock)
                {
                    if (MayPublishDisconnect(disconnectEpoch, accountEpoch, sessionToken))
                    {
                        AppLog.Write("disconnect");
                        _telemetry.Track("disconnect", "info",
                            null, new Dictionary<string, string>
                            {
                                { "sessionSeconds", ((long)session.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture) }
                            }, null);
                    }
                }
            }

            // The method is async void, so a cleanup failure is caught here rather than left to
            // escape.
            try { await QueueSessionCleanup("disconnect", false, false, 0); }
            catch (Exception ex) { AppLog.Write("core_stop_fail " + ex.GetType().Name + ": " + ex.Message); }
            // After the await a newer attempt or shutdown may own the state; only a disconnect
            // still current and still Disconnecting finishes.
            if (IsDisposed || Disposing || IsStale(disconnectEpoch) || _state != ConnectionState.Disconnecting)
            {
                /* Superseded by a newer attempt or shutdown; whoever owns the state will say so */
                return;
            }
            SetState(ConnectionState.Disconnected, "Отключено");
            _nodeName = null;
            _sessionDialAddress = null;
            _sessionOwnedProbeAllowed = true;   // a fresh session earns its ownership probe again
            _modeFallbackReason = null;
            _modeFallbackDiagnosis = null;
            _modeCaveat = null;
            // The mode goes back to the user's selection once any fallback state is cleared.
            _activeMode = _selectedMode;
            UpdateCounters();
            UpdateModeLine();
        }

        private bool MayPublishDisconnect(
            int disconnectEpoch,
            int accountEpoch,
            string token)
        {
            return !IsDisposed
                && !Disposing
                && IsAccountSessionCurrent(accountEpoch, token)
                && !IsStale(disconnectEpoch);
        }

        /// <summary>
        /// Runs when the core process exits. The exit is handled only by the connection
        /// operation that owns it, and only for the core run that is still current.
        /// </summary>
        private void OnCoreExited(ProcessExitSnapshot exit)
        {
            // The log run ends for every exit, even one the operation below then ignores.
            EndCoreLogRun(exit.RunId);
            ObserveCleanup(_connectionOperations.RunAsync(exit.OwnerEpoch, () =>
            {
                // An exit from an earlier core run is dropped; only the current run is handled.
                if (exit.RunId != _core.RunId)
                {
                    return;
                }

                OnCoreExitedOwned(exit);
            }, false));
        }

        private void OnCoreExitedOwned(ProcessExitSnapshot exit)
        {
            ProcessExitKind verdict = ProcessExitClassifier.Classify(
                exit.Requested,
                _teardownActive,
                _sessionEnding,
                exit.ExitCode);
            if (verdict != ProcessExitKind.Crash)
            {
                AppLog.Write("core_exit outcome=" + ProcessExitClassifier.Name(verdict)
                    + " code=" + FormatExitCode(exit.ExitCode));
                if (verdict == ProcessExitKind.SessionEnd)
                    LatchSessionEndFromChild("core", exit.ExitCode);
                return;
            }

            // The epoch advances before the look-around, so attempts begun earlier turn stale and
            // the callback is tied to this crash.
            int exitConnectEpoch = AdvanceConnectEpoch(false);
            string exitTail = CoreLogTailRedactor.Redact(exit.Tail);
            LookAroundCrashThen(exitConnectEpoch, ForeignSoftware.LookReason.CoreExit,
                delegate(CrashSurroundings around) { OnCoreCrashOnUi(exit.ExitCode, exitTail, around); });
        }

        private static string FormatExitCode(int? exitCode)
        {
            // Formatted as eight hex digits: 1 becomes "00000001" and -1 becomes "FFFFFFFF"; a
            // missing code reads "unknown".
            return exitCode.HasValue ? exitCode.Value.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) : "unknown";
        }

        private void OnCoreCrashOnUi(int? exitCode, string runTail, CrashSurroundings around)
        {
            AppLog.Write("core_crash: core exited unexpectedly code=" + FormatExitCode(exitCode));
            /* The crash owns the verdict of whatever attempt was running */
            _lastConnectVerdict = "core_exit";
            CoreFailKind crashKind = CoreFailureClassifier.Classify(runTail);
            // Both flags are read before any SetState below changes the state.
            bool attemptHeld = _state == ConnectionState.Connecting;
            bool exitWasConnected = _state == ConnectionState.Connected;
            string crashSite = crashKind == CoreFailKind.Crashed ? CoreFailureClassifier.CrashSite(runTail) : null;
            bool otherVpnPresent = around.OtherVpn.Present;
            _telemetry.Track("core_crash", "error",
                "core exited unexpectedly", CoreCrashData(crashKind, exitCode, attemptHeld, crashSite, runTail, otherVpnPresent),
                CoreLogTailRedactor.Redact(runTail));
            WriteCoreTailLines(CoreLogTailRedactor.Redact(runTail));
            PortHolderReport crashHolder = null;
            int crashPort = 0;
            if (crashKind == CoreFailKind.PortBusy)
            {
                int? busy = CoreFailureClassifier.BusyPort(runTail);
                // When the tail names no port, the session's SOCKS port is taken as the busy one.
                crashPort = busy ?? _sessionPorts.Socks;
                crashHolder = PortHolder.Find(crashPort);
            }
            string crashLog = "core_crash_kind core_fail_kind=" + CoreFailureClassifier.Name(crashKind)
                + " code=" + FormatExitCode(exitCode) + " during_connect=" + (attemptHeld ? "1" : "0")
                + (crashSite == null ? string.Empty : " crash_at=" + crashSite)
                + PortHolder.LogSuffix(crashHolder)
                + (crashHolder != null && crashHolder.TimedOut ? " holder_timeout=1" : string.Empty)
                + " other_vpn=" + ForeignVpnPresence.Wire(otherVpnPresent)
                + ForeignVpnPresence.LogSuffix(around.OtherVpn);
            AppLog.Write(
                crashLog + ForeignSoftware.LogSuffix(around.Software, false),
                crashLog + ForeignSoftware.LogSuffix(around.Software, true));
            // The proxy and tunnel are undone before any restart branch, so a new attempt starts
            // from a clean system state.
            RestoreSystemProxy("core-crash");
            DetachTunnel();   /* it never reaches StopTunnel */
            // The restart branches are tried in order and each returns; the port retries are
            // one-shot through their used flags.
            if (IpRangesRestartAfterCoreRejected(crashKind, attemptHeld))
            {
                SetState(ConnectionState.Disconnected, "Отключено");
                BeginConnect("auto");
                return;
            }
            // Only while connecting and only once: the retry flag stays set, so a second port-busy
            // hit reaches the error card.
            if (crashHolder != null && crashHolder.IsOurCore && attemptHeld && !_portBusySelfRetryUsed)
            {
                /*
                 * The app's own orphan core still holds the port — killing it and restarting the
                 * attempt cures it. One try: a second hit falls through to the error below.
                 */
                _portBusySelfRetryUsed = true;
                bool cleared = XrayProcess.KillOrphans();
                AppLog.Write("core_port_busy_self: our orphan core held port "
                    + crashPort.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " killed=" + (cleared ? "1" : "0") + ", restarting the attempt");
                SetState(ConnectionState.Disconnected, "Отключено");
                BeginConnect("auto");
                return;
            }
            /*
             * Another program owns that port: one retry moves the pair to the next free local
             * pair from the candidate table.
             */
            if (crashKind == CoreFailKind.PortBusy && attemptHeld)
            {
                // Busy ports accumulate across crashes, so the picker skips every port already
                // seen taken.
                _busyLocalPorts = LocalPortPicker.WithBusy(_busyLocalPorts, crashPort);
                LocalPorts taken = _sessionPorts;
                LocalPortPair next = LocalPortPicker.NextFree(LocalPortPicker.Candidates, _busyLocalPorts);
                if (LocalPortPicker.ShouldRepick(true, _portBusyRepickUsed, taken, next))
                {
                    _portBusyRepickUsed = true;
                    AppLog.Write("core_port_busy_repick from="
                        + crashPort.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " to=" + LocalPortPicker.CounterpartPort(taken.Pair, crashPort, next)
                            .ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " holder=" + (crashHolder == null ? "?" : crashHolder.Name));
                    SetState(ConnectionState.Disconnected, "Отключено");
                    BeginConnect("auto");
                    return;
                }
            }
            // The crash flags are set only for a crash during a connect attempt.
            if (attemptHeld)
            {
                _crashedDuringConnect = true;
                _crashKind = crashKind;
            }

            bool restore = CoreCrashRecoveryPolicy.ShouldRestoreSession(exitWasConnected, attemptHeld, crashKind);
            /* Panic restarts are bounded within a time window */
            bool panicRestart = false;
            if (restore && crashKind == CoreFailKind.Crashed)
            {
                DateTime now = DateTime.UtcNow;
                // A panic restart is allowed only while the window count permits it; once refused,
                // restore is dropped as well, so no series starts.
                panicRestart = _panicRestarts.RegisterAndAllow(now);
                if (panicRestart)
                {
                    AppLog.Write("core_restart_only kind=" + CoreFailureClassifier.Name(crashKind)
                        + (crashSite == null ? string.Empty : " crash_at=" + crashSite)
                        + " n=" + _panicRestarts.CountInWindow(now).ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + "/" + 6.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    AppLog.Write("core_panic_stop: " + 6.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " перезапусков за " + 600.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " с — серию не заводим"
                        + (crashSite == null ? string.Empty : " crash_at=" + crashSite));
                    restore = false;
                }
            }

            /* A crash with no recovery series closes any self-heal run still open */
            if (!panicRestart && !restore)
            {
                CloseSelfHealWithoutSeries("failed", _connectEpoch, _activeMode,
                    "core crash without a recovery series");
            }
            // The antivirus card takes the place of the generic connection-lost card; the two are
            // never both shown.
            if (CoreFailureDiagnosis.Av360HintApplies(crashKind, exitCode, attemptHeld, around.Software.Av360))
            {
                ShowAv360Card("core_exit", exitCode);
            }
            else
            {
                ShowConnectionLost(CoreFailureDiagnosis.Describe(
                    crashKind, crashPort,
                    crashHolder == null ? null : crashHolder.Name,
                    restore));
            }
            // The panic restart and the restore call BeginAutoReconnect with different arguments.
            if (panicRestart)
            {
                BeginAutoReconnect(false);
            }
            else if (restore)
            {
                AppLog.Write("core_crash_restore kind=" + CoreFailureClassifier.Name(crashKind)
                    + (crashSite == null ? string.Empty : " crash_at=" + crashSite));
                BeginAutoReconnect(true);
            }
        }

        private string ReadCoreRunTail()
        {
            /* The current run's buffer first, the core log file as the fallback */
            try
            {
                // The current run's buffer is read first; the file is read only when the buffer
                // gives null.
                string tail = _core.ReadRunLogTail(CoreRunTailScanChars)
                    ?? XrayProcess.ReadLogTail(AppPaths.CoreLogPath, CoreRunTailScanChars);
                return CoreLogTailRedactor.Redact(tail);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The same current-run buffer read, capped for the wire tail.
        /// </summary>
        private string ReadCoreRunTailForWire()
        {
            try
            {
                string tail = _core.ReadRunLogTail(CoreCircleMaxChars)
                    ?? XrayProcess.ReadLogTail(AppPaths.CoreLogPath, CoreCircleMaxChars);
                // An empty tail comes back as null rather than an empty string.
                return string.IsNullOrEmpty(tail) ? null : CoreLogTailRedactor.Redact(tail);
            }
            catch (Exception) { return null; }
        }

        private void OnTunExited(ProcessExitSnapshot exit)
        {
            // These fields are read now, because the operation runs later and they may have moved
            // on by then.
            TunSessionState state = _tunState;
            bool tunnelUp = _tunnelUp;
            // A non-zero sequence means an attach was in progress when the process exited.
            bool attaching = System.Threading.Thread.VolatileRead(ref _tunAttachSeq) != 0;
            bool reused = _tunReusedThisAttempt;
            string phase = _connectPhaseForDiag;
            ObserveCleanup(_connectionOperations.RunAsync(exit.OwnerEpoch, () =>
            {
                // An exit from an earlier tunnel run is dropped.
                if (exit.RunId != _tun.RunId)
                {
                    return;
                }

                OnTunExitedOwned(exit, state, tunnelUp, attaching, reused, phase);
            }, true));
        }

        private void OnTunExitedOwned(
            ProcessExitSnapshot exit,
            TunSessionState state,
            bool tunnelUp,
            bool attaching,
            bool reused,
            string phase)
        {
            if (exit.Requested)
            {
                /* Requested teardown — never a crash card */
                return;
            }
            /* The tunnel component died before it ever became Up */
            if (!tunnelUp)
            {
                // An exit while starting is left to the connect attempt, which sees the failure
                // itself.
                if (state == TunSessionState.Starting)
                {
                    AppLog.Write("tun_exit_while_starting: handled by the connect attempt");
                    return;
                }
                OnIdleTunExited(state, reused, phase, attaching, exit.ExitCode);
                return;
            }
            int? tunExitCode = exit.ExitCode;
            ProcessExitKind verdict = ProcessExitClassifier.Classify(
                    exit.Requested,
                    _teardownActive,
                    _sessionEnding,
                    tunExitCode);
            if (verdict != ProcessExitKind.Crash)
            {
                AppLog.Write("tun_exit outcome=" + ProcessExitClassifier.Name(verdict)
                    + " code=" + FormatExitCode(tunExitCode));
                if (verdict == ProcessExitKind.SessionEnd)
                    LatchSessionEndFromChild("tun", tunExitCode);
                return;
            }
            // The owner epoch is checked again here before the crash path advances the epoch.
            if (!_connectionOperations.IsCurrent(exit.OwnerEpoch))
            {
                return;
            }

            /* Same shape as a core crash */
            int exitConnectEpoch = AdvanceConnectEpoch(false);
            string exitTail = exit.Tail;
            LookAroundCrashThen(exitConnectEpoch, ForeignSoftware.LookReason.TunExit,
                delegate(CrashSurroundings around) { OnTunCrashOnUi(tunExitCode, exitTail, around); });
        }

        private void OnTunCrashOnUi(int? exitCode, string runTail, CrashSurroundings around)
        {
            AppLog.Write("tun_crash: tunnel component exited unexpectedly");
            /* Before any teardown step, like OnCoreCrashOnUi — the verdict owns the attempt */
            _lastConnectVerdict = "core_exit";
            bool exitWasConnected = _state == ConnectionState.Connected;
            bool rebuildHeld = _state == ConnectionState.Connecting;
            if (rebuildHeld)
            {
                _crashedDuringConnect = true;
                _crashKind = CoreFailKind.Unknown;   /* tun exits are not a core panic marker */
            }
            string tail = CoreLogTailRedactor.Redact(runTail);
            _telemetry.Track("core_crash", "error",
                "tun exited unexpectedly", TunCrashData(exitCode, rebuildHeld, around.OtherVpn.Present), tail);
            // The tunnel stops before the core; a failure to stop the core is ignored so the card
            // still shows.
            StopTunnel(TunStopReasonCrash);
            try { StopCore(); } catch (Exception) { }
            TunnelBlockReason cause = TunnelGate.Explain(tail);
            TunnelDiagnosis diagnosis = TunnelCapability.Describe(cause);
            // A restore happens only when there is no diagnosis or it names no fix.
            bool restore = CoreCrashRecoveryPolicy.ShouldRestoreTunSession(
                exitWasConnected, rebuildHeld, diagnosis == null || diagnosis.Fix == TunnelFixKind.Retry);
            /* Closed for the same reason as OnCoreCrashOnUi's non-restore row */
            if (!restore)
            {
                CloseSelfHealWithoutSeries("failed", _connectEpoch, _activeMode,
                    "tun crash without a recovery series");
            }
            if (CoreFailureDiagnosis.Av360HintAppliesToTun(cause, tail, exitCode, rebuildHeld, around.Software.Av360))
            {
                ShowAv360Card("core_exit", exitCode);
            }
            else
            {
                ShowConnectionLost(diagnosis);
            }
            if (restore)
            {
                AppLog.Write("tun_crash_restore");
                BeginAutoReconnect(true);
            }
        }

        /// <summary>
        /// The tunnel component exited while the tunnel was not up. Orphaned tunnel state is
        /// cleaned up, and a reused adapter that died during the attach wait restarts the attempt.
        /// </summary>
        private void OnIdleTunExited(TunSessionState state, bool reused, string phase,
            bool attaching, int? code)
        {
            AppLog.Write("tun_idle_exit code=" + (code.HasValue ? code.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?")
                + " state=" + TunStateName(state) + " phase=" + phase
                + (reused ? " reuse=1" : string.Empty) + (attaching ? " attaching=1" : string.Empty));
            // The tunnel state is reset before cleanup, so a cleanup failure still leaves it
            // marked not started.
            _tunState = TunSessionState.None;
            _tunReusedThisAttempt = false;
            // The idle timer belongs to the UI thread, so stopping it is posted there.
            OnUi(delegate { StopTunIdleTimer(); });
            try
            {
                LegacyTunCleanupResult owned = LegacyTunOwnership.CleanupOrphaned(TunProcess.AnyTunProcessAlive());
                AppLog.Write("tun_idle_exit_cleanup " + owned.Summary());
            }
            catch (Exception ex)
            {
                AppLog.Write("tun_idle_exit_cleanup_fail " + ex.GetType().Name + ": " + ex.Message);
            }
            // A restart needs all three: an attach in progress, a reused adapter, and a current
            // owner.
            if (!attaching || !reused || !_connectionOperations.IsCurrent(_connectionOperations.Owner))
            {
                return;
            }
            int bumped = AdvanceConnectEpoch(false);
            AppLog.Write("tun_idle_exit_restart: reused adapter died during attach, restarting the attempt");
            OnUi(delegate
            {
                // Goes ahead only if no newer attempt advanced the epoch and the state is still
                // Connecting.
                if (_connectEpoch != bumped || _state != ConnectionState.Connecting) return;
                SetState(ConnectionState.Disconnected, "Отключено");
                BeginConnect("auto");
            });
        }

        /// <summary>
        /// A dead session's error card without a specific diagnosis.
        /// </summary>
        private void ShowConnectionLost()
        {
            ShowConnectionLost(null);
        }

        /// <summary>
        /// A crash with a known antivirus present: the antivirus card replaces the generic
        /// connection-lost card.
        /// </summary>
        private void ShowAv360Card(string reason, int? exitCode)
        {
            AppLog.Write(CoreFailureDiagnosis.Av360HintLine(reason, exitCode));
            ShowConnectionLost(CoreFailureDiagnosis.DescribeAntivirus360());
        }
    }
}
