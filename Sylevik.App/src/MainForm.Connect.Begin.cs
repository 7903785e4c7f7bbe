/*
 * Part of the main window that decides whether and how a VPN connect attempt starts, and what the
 * user sees when it is refused or fails. It also covers taskbar flashing, notice bookkeeping
 * cached in fields and persisted in AppSettings, and opening the chat, logs, devices and payments
 * sections. BeginConnect runs a chain of refusal gates on the UI thread: teardown, session end, an
 * attempt already running, a missing device id, sign-out, the email gate and an ended cached
 * subscription. Only after those gates does it claim a new epoch, set the Connecting state and
 * hand ConnectWorker to the thread pool. Results from the worker come back through epoch checks
 * (IsStale, OnCurrentUi, PublishIfCurrent), so an attempt that has been superseded cannot change
 * the UI. After a no-internet failure, a WinForms timer drives a schedule of direct probes that
 * ends in a fresh "auto" BeginConnect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing.Drawing2D;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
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
        /// Returns true only when a flash was actually requested; every refusal is logged with its
        /// reason and returns false, so the caller can tell whether the user was signalled.
        /// </summary>
        private bool FlashTaskbarAttention()
        {
            // Form.ActiveForm is non-null when one of this application's forms has focus, so a
            // flash would only duplicate what the user already sees.
            if (!Visible || !IsHandleCreated || ActiveForm != null)
            {
                // The checks run in a fixed order, so the first failing condition names the
                // reason: hidden, then no handle, then already active.
                string why = !Visible ? "окно скрыто в трее" : (!IsHandleCreated ? "окно ещё не создано" : "окно уже активно");
                WriteGated("pulse_taskbar_flash", "notices: мигания панели задач нет — " + why);
                return false;
            }

            // This is the only place that raises the flag. StopTaskbarAttention cancels a flash
            // only while it is set.
            _supportFlashRequested = true;
            CallFlashWindow(14u);
            AppLog.Write("notices: мигание панели задач запрошено (FlashWindowEx)");
            return true;
        }

        /// <summary>
        /// Ends a flash that FlashTaskbarAttention started. The handle check matters because
        /// reading Handle in CallFlashWindow would otherwise create a window handle just to stop a
        /// flash.
        /// </summary>
        private void StopTaskbarAttention()
        {
            if (!_supportFlashRequested || !IsHandleCreated)
            {
                return;
            }

            // Cleared before the call, so a second stop does nothing.
            _supportFlashRequested = false;
            // Under FlashWindowEx, zero flags stop the flashing and restore the window.
            CallFlashWindow(0u);
        }

        /// <summary>
        /// Shared by the start and stop paths: both send the same struct for this window, with only
        /// the flags differing.
        /// </summary>
        private void CallFlashWindow(uint flags)
        {
            FlashInfo info = new FlashInfo();
            // FlashWindowEx checks that the size field matches the marshalled structure size.
            info.CbSize = (uint)Marshal.SizeOf(typeof(FlashInfo));
            info.Hwnd = Handle;
            info.Flags = flags;
            FlashWindowEx(ref info);
        }

        // The last support unread count the user was shown, read lazily from the settings.
        private int SupportSeenBaseline()
        {
            // Read from settings at most once per run. A read that throws caches 0, so the store
            // is not retried on every call.
            if (!_supportSeenBaseline.HasValue)
            {
                try
                {
                    _supportSeenBaseline = AppSettings.SupportUnreadSeen;
                }
                catch (Exception) { _supportSeenBaseline = 0; }
            }
            // Once loaded, the cached value wins, including values written through
            // WriteSupportSeenBaseline.
            return _supportSeenBaseline.Value;
        }

        // The write is fire-and-forget.
        private void WriteSupportSeenBaseline(int value)
        {
            // The in-memory value is updated first, so this session sees the new baseline even if
            // the settings write throws and is swallowed.
            _supportSeenBaseline = value;
            try
            {
                AppSettings.SupportUnreadSeen = value;
            }
            catch (Exception) { }
        }

        // Cooldown bookkeeping: the last shown campaign id and its UTC time survive
        // restarts, so an app reopened mid-cooldown does not re-announce the same offer.
        private string OfferNoticeCampaign()
        {
            // A separate loaded flag guards the read instead of a null check, because null is a
            // legitimate result (no campaign shown). A failed read also caches null.
            if (!_offerNoticeCampaignLoaded)
            {
                _offerNoticeCampaignLoaded = true;
                try
                {
                    _offerNoticeCampaign = AppSettings.OfferNoticeCampaign;
                }
                catch (Exception) { _offerNoticeCampaign = null; }
            }
            // Once loaded, the same in-memory value is returned until WriteOfferNoticeCampaign
            // replaces it.
            return _offerNoticeCampaign;
        }

        private void WriteOfferNoticeCampaign(string campaignId)
        {
            // Marking the value loaded keeps a later OfferNoticeCampaign call from replacing this
            // in-memory value with a settings read.
            _offerNoticeCampaignLoaded = true;
            _offerNoticeCampaign = campaignId;
            // The in-memory shown time is set together with the campaign id, so
            // OfferNoticeCooldownPassed measures from this moment within the current run.
            _offerNoticeShownAt = DateTime.UtcNow;
            try
            {
                AppSettings.OfferNoticeCampaign = campaignId;
                // Stored in the round-trip "o" format with invariant culture, so the text does not
                // depend on the user's locale.
                AppSettings.OfferNoticeShownAt = _offerNoticeShownAt.Value.ToString("o", CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }

        // True once the cooldown has elapsed for the currently shown offer. A stored
        // timestamp in the future keeps the cooldown running.
        private bool OfferNoticeCooldownPassed(int cooldownS)
        {
            // The stored timestamp is read at most once per run. Any exception during that read
            // leaves no timestamp, and the cooldown then counts as passed.
            if (!_offerNoticeShownAtLoaded)
            {
                _offerNoticeShownAtLoaded = true;
                try
                {
                    string raw = AppSettings.OfferNoticeShownAt;
                    DateTime shown;
                    if (!string.IsNullOrEmpty(raw)
                        && DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.RoundtripKind, out shown))
                    {
                        _offerNoticeShownAt = shown.ToUniversalTime();
                    }
                }
                catch (Exception) { _offerNoticeShownAt = null; }
            }
            // No known show time means nothing to wait for, so the offer may be shown.
            if (!_offerNoticeShownAt.HasValue)
            {
                return true;
            }
            DateTime now = DateTime.UtcNow;
            // A show time ahead of the current UTC clock, for example after the system clock moved
            // back, keeps the cooldown running instead of yielding a negative age.
            if (_offerNoticeShownAt.Value > now)
            {
                return false;
            }
            // Example with cooldownS = 3600: shown 1800 s ago gives 1800 < 3600, so false. At 3600
            // s or later the result is true.
            return (now - _offerNoticeShownAt.Value).TotalSeconds >= cooldownS;
        }

        // One switch for account-bound navigation, so the busy state cannot grey out one
        // item and leave another live. The back pill is part of it.
        private void SetNavigationEnabled(bool enabled)
        {
            // Both calls take the same flag, so the side navigation and the back pill always
            // change state together.
            SetSideNavAccountItemsEnabled(enabled);
            SetBackPillEnabled(enabled);
        }

        private void OpenChat()
        {
            // Marked seen before NavEnter, so the unread baseline moves even when navigation to
            // the support section is refused.
            MarkSupportSeen();
            if (!NavEnter("support"))
            {
                return;
            }
            AttachChat();
        }

        private void AttachChat()
        {
            // Prepares the layout column for this form before the chat section is built.
            SectionFit.PrepareColumn(SectionFit.ColumnFor(this));
            // The chat gets the currently cached token plus EnsureClientToken as a callback, so it
            // can obtain a session itself. The detach handler below picks that session up.
            ChatForm form = new ChatForm(_chat, CachedToken(), EnsureClientToken);
            _chatForm = form;
            form.ActionHandler = delegate(ChatActionRequest action)
            {
                HandleChatAction(action);
            };
            // The current support gate is pushed in before the section is attached.
            form.ApplySupportGate(_supportGate);
            _supportChatOpen = true;
            // The open-chat flag is set just before KickHeartbeatWait, so the heartbeat wait is
            // nudged after the chat is marked open.
            KickHeartbeatWait();
            AttachSection(form, delegate
            {
                // An older chat form can detach after a newer one was attached. Only the form
                // still held in _chatForm may clear the open flag and the reference.
                bool wasCurrent = ReferenceEquals(_chatForm, form);
                if (wasCurrent)
                {
                    _supportChatOpen = false;
                }
                // If the form acquired a session, adopt that token, mirror it to Pulse and re-shelf
                // telemetry. Other Support states must not repoint telemetry.
                string opened = form.ClientToken;
                // The token is adopted only when the form itself acquired the session, the token
                // is non-empty and it differs from the current one. Any other case leaves Pulse
                // and telemetry untouched.
                if (form.SessionAcquiredHere && !string.IsNullOrEmpty(opened) && opened != _clientToken)
                {
                    _clientToken = opened;
                    HandSessionToPulse(opened);
                    // Telemetry ownership is suspended only if telemetry exists. The new token is
                    // then queued for attribution binding and the account is refreshed.
                    if (_telemetry != null) { SuspendTelemetryOwner(); }
                    QueueAttributionBind(opened);
                    RefreshAccountAsync();
                }
                if (wasCurrent)
                {
                    // Cleared last, after the token handoff, and only for the current chat form.
                    _chatForm = null;
                }
            });
        }

        private void OpenLogs()
        {
            // A refused navigation leaves the current screen and _logsForm as they are.
            if (!NavEnter("logs"))
            {
                return;
            }
            AttachLogs();
        }

        private void AttachLogs()
        {
            // The current diagnostics status is logged when the logs section opens, if telemetry
            // exists.
            if (_telemetry != null)
            {
                AppLog.Write("diagnostics_status " + _telemetry.DiagnosticsStatus, null);
            }
            LogsForm form = new LogsForm();
            _logsForm = form;
            // The send-log request is routed to the same handler that the separate logs window
            // uses.
            form.SendLogRequested += delegate { SendLogFromLogsSection(); };
            // Leaving the screen releases the single reference to the form.
            AttachSection(form, delegate
            {
                // A newer logs form may already own the field, so only the same instance clears
                // it.
                if (ReferenceEquals(_logsForm, form))
                {
                    _logsForm = null;
                }
            });
        }

        private void AttachDevices(string token)
        {
            // Demo mode and a refused navigation both skip the section. In demo mode, NavEnter is
            // not called at all.
            if (_demo || !NavEnter("devices"))
            {
                return;
            }
            // The third argument is true only when an account email is known.
            DevicesForm form = new DevicesForm(_api, token, !string.IsNullOrEmpty(_accountEmail));
            form.SeatsChanged += delegate
            {
                // A detach frees a seat: refresh the account.
                RefreshAccountAsync();
            };
            // Passing null means leaving this section runs no extra callback.
            AttachSection(form, null);
        }

        private void AttachPaymentsHistory(string token)
        {
            // Same guard as AttachDevices: no payments section in demo mode or when navigation is
            // refused.
            if (_demo || !NavEnter("payments"))
            {
                return;
            }
            SectionFit.PrepareColumn(SectionFit.ColumnFor(this));
            PaymentsHistoryForm form = new PaymentsHistoryForm(_api, token);
            form.SectionRequested += delegate(object sender, SectionRequest request)
            {
                // Section requests raised by the payment history reuse the token this section was
                // opened with, not a fresh one.
                OpenSectionRequest(request, token);
            };
            AttachSection(form, null);
        }

        // Logs opens in its own window, beside the main one; a second open brings it forward.
        private void OpenLogsWindow()
        {
            // AttachLogs sets the same _logsForm field. A live logs form from either path is
            // brought forward instead of opening a second one.
            if (_logsForm != null && !_logsForm.IsDisposed)
            {
                // A minimised window is restored first, because activating a minimised window
                // would not show it.
                if (_logsForm.WindowState == FormWindowState.Minimized)
                {
                    _logsForm.WindowState = FormWindowState.Normal;
                }
                _logsForm.Activate();
                return;
            }
            LogsForm form = new LogsForm();
            _logsForm = form;
            form.SendLogRequested += delegate { SendLogFromLogsSection(); };
            form.FormClosed += delegate
            {
                // The reference is cleared on close only if no newer logs form has replaced it.
                if (ReferenceEquals(_logsForm, form))
                {
                    _logsForm = null;
                }
            };
            // Showing with this form as owner keeps the logs window tied to the main window, which
            // is how owned forms behave in WinForms.
            form.Show(this);
        }

        #region Tunnel

        private void ToggleConnection()
        {
            // Connecting counts as on, so pressing the button during an attempt cancels it through
            // Disconnect(true) instead of starting another.
            if (_state == ConnectionState.Connected || _state == ConnectionState.Connecting)
            {
                Disconnect(true);
            }
            else
            {
                ConnectByHand();
            }
        }

        // A human button press: drop any latched session-end stop and location substitution,
        // then run the same path as the timer/wake, tagged "manual" for the log.
        private void ConnectByHand()
        {
            // Only this button path clears the session-end latch and the location substitution.
            // The timer, wake and parameterless overloads keep both.
            ClearSessionEndLatch("manual_connect");
            EndLocationSubstitution("manual_connect");
            BeginConnect("manual", true);
        }

        private void BeginConnect()
        {
            // Tagged "manual" for the log but with byHand false, so none of the by-hand clearing
            // in ConnectByHand happens here.
            BeginConnect("manual", false);
        }

        // Every attempt that does NOT start must say so.
        private void NoteConnectSkipped(string source, string reason)
        {
            // The second line is built only for unattended sources. For a button press AppLog
            // receives null as its second argument.
            string pulse = ConnectSourcePolicy.IsUnattended(source)
                ? "connect_skipped source=" + source + " reason=" + reason
                : null;
            AppLog.Write("connect_skipped source=" + source + " reason=" + reason, pulse);
        }

        private void BeginConnect(string source)
        {
            BeginConnect(source, false);
        }

        // source is a fixed literal at every call site (manual/wake/autoconnect/...) — it
        // travels into telemetry as connect_attempt.source. Callers MUST NOT interpolate dynamic text here.
        private void BeginConnect(string source, bool byHand)
        {
            BeginConnect(source, byHand, false);
        }

        private void BeginConnect(string source, bool byHand, bool continuesAttempt)
        {
            // A continuing leg reuses the gate stored by the attempt that last got past the gates.
            // A fresh attempt starts with no carried gate.
            BeginConnect(source, byHand, continuesAttempt,
                continuesAttempt ? _connectGateCarried : null);
        }

        // The fourth argument is the gate carried over from the failure that started this leg.
        private void BeginConnect(string source, bool byHand, bool continuesAttempt, string gateCarried)
        {
            // The refusal checks run in order: teardown or shutdown, an ending Windows session
            // (unattended sources only), then an attempt already in progress unless this call
            // continues it. Each refusal is logged through NoteConnectSkipped and changes no
            // state.
            if (_teardownActive || _shutdownStarted)
            {
                NoteConnectSkipped(source, _shutdownStarted ? TunStopReasonShutdown : "teardown");
                return;
            }
            // An unattended connect refused while the Windows session ends.
            if (SessionEndingNow() && ConnectSourcePolicy.IsUnattended(source))
            {
                NoteConnectSkipped(source, "session_ending");
                return;
            }
            if (_state == ConnectionState.Connecting && !continuesAttempt)
            {
                NoteConnectSkipped(source, "already_connecting");
                return;
            }
            // Cleared only after the refusal checks above, so a skipped attempt leaves a pending
            // reconnect wait flagged.
            _reconnectWaiting = false;

            // A fresh attempt: invalidate any probe a *previous* instance left in flight.
            _persistProbeSeq++;

            // A bare attempt starts a new series; a continuing leg inherits the one it was given.
            StartPersistSeriesOverOnFreshAttempt(continuesAttempt);

            // A self-heal record that never reached a decision is dropped before a new attempt can
            // count against it.
            if (_selfHeal != null && !_selfHeal.Decided)
            {
                // New attempt while the last one never reported.
                DropSelfHeal("new attempt before a decision");
            }

            // The device id must exist before the first keys request.
            if (!_demo && !HasDeviceId)
            {
                // The epoch taken here is stored as the device-id intent and checked in the
                // callback. If another attempt or a disconnect advances the epoch meanwhile, the
                // resolved id does not restart this connect.
                int idEpoch = AdvanceConnectEpoch(false);
                _hwidConnectIntentEpoch = idEpoch;
                SetState(ConnectionState.Connecting, "Подключение…");
                SetStatusHint("Определяем устройство");
                ResolveDeviceIdAsync(delegate
                {
                    if (IsStale(idEpoch) || IsDisposed || Disposing)
                    {
                        return;
                    }
                    // The state returns to Disconnected before the recursive call, because that
                    // call passes continuesAttempt false and would otherwise be refused as
                    // already_connecting.
                    SetState(ConnectionState.Disconnected, "Отключено");
                    // Continuation of the same button press.
                    BeginConnect(source, byHand, false, gateCarried);
                });
                return;
            }

            // Counted for every attempt that reaches the stages below, Demo mode included;
            // only after the id gate above.
            if (_selfHeal != null)
            {
                // Counted only after the device-id gate, so the id lookup round does not add a
                // second attempt for the same press.
                _selfHeal.NoteAttempt();
            }

            // The API can report the account signed out (barrier on): show sign-in
            // instead of a silent /trial.
            if (!_demo && IsSignedOutBarrierUp())
            {
                AppLog.Write("connect_signed_out: вместо тихого /trial показываем вход");
                // The sign-in screen takes over with the same source and by-hand flag, so the
                // connect can resume after sign-in.
                OpenAuthThenConnect(source, byHand);
                return;
            }

            // When the email gate stops the connect, that call has already handled what the user
            // sees. This method just returns.
            if (!_demo && EmailGateStopsConnect(source, byHand, gateCarried))
            {
                return;
            }

            // An ended subscription in the cached /me state blocks the connect,
            // even if cached keys would still connect.
            if (!_demo && string.IsNullOrEmpty(SafeManualSubUrl()))
            {
                // The account is read once into a local. The restored snapshot object, compared by
                // reference, never blocks a connect; only a /me result received in this run can.
                AccountState cached = _account;
                bool ended = cached != null && !ReferenceEquals(cached, _restoredAccountSnapshot)
                    && ExpiredSubscriptionPolicy.IsEnded(cached.Status);
                // A payment that was just confirmed overrides an ended status that is still
                // cached, and the override is logged.
                if (ended && PaymentJustConfirmed())
                {
                    AppLog.Write("connect_cache_gate_skipped reason=just_paid status=" + cached.Status);
                    ended = false;
                }
                if (ended)
                {
                    AppLog.Write("connect_blocked_expired: cached /me status " + cached.Status);
                    // The upgrade offer opens only as SubscriptionAccessPolicy decides for this connect.
                    SubscriptionDeniedCard gateCard = SubscriptionAccessPolicy.CardForAccount(cached);
                    // When the policy names a card for this account, that card drives the UI.
                    // Otherwise a generic ended note is shown and the fallback card chosen below
                    // decides whether plans open.
                    if (gateCard != SubscriptionDeniedCard.None)
                    {
                        LogDeniedCard(gateCard);
                        ShowDeniedCardOnUi(gateCard, null, byHand);
                    }
                    else
                    {
                        // Logged as empty-subscription tracking, then the failure is shown and
                        // counted as a trial block with the source "cached_me".
                        TrackSubEmptyOnce("account status (cached): " + cached.Status);
                        FailOnUi(SubscriptionEndedNote(), true);
                        NoteTrialBlock("cached_me", false);
                        // A trial that reaches this gate ended without the API naming it.
                        SubscriptionDeniedCard gateFallback = TrialNoticeWasTrial()
                            ? SubscriptionDeniedCard.TrialEnded : SubscriptionDeniedCard.SubscriptionEnded;
                        // For the fallback card, plans open only as the policy decides, which also
                        // depends on whether this was a button press.
                        if (SubscriptionAccessPolicy.OpensPlans(gateFallback, byHand))
                        {
                            OpenPaywallPlans(gateFallback);
                        }
                    }
                    DateTime gateNow = DateTime.UtcNow;
                    // An outstanding payment forces a fresh /me regardless of cadence. Otherwise
                    // ShouldRefreshStatus decides from the last refresh time. Either way the
                    // timestamp is set before the request starts.
                    if (HasOutstandingPayment)
                    {
                        // A blocked connect after an in-window payment forces a fresh /me
                        // even inside the refresh cadence.
                        _lastStatusRefreshUtc = gateNow;
                        RefreshAccountAfterPaymentAsync();
                    }
                    else if (ExpiredSubscriptionPolicy.ShouldRefreshStatus(_lastStatusRefreshUtc, gateNow))
                    {
                        _lastStatusRefreshUtc = gateNow;
                        RefreshAccountAsync();
                    }
                    // A blocked connect returns here without advancing the epoch, so no worker
                    // starts and no stale result can follow.
                    return;
                }
            }
            // Past every path that refuses instead of connecting: now a pending no-internet wait can
            // be stopped.
            StopNoInternetWait();

            // From here the attempt is committed: the new epoch makes any earlier attempt stale
            // for IsStale and OnCurrentUi.
            int epoch = AdvanceConnectEpoch(false);
            _connectByHand = byHand;
            _connectGateCarried = gateCarried;
            // The gate word is computed from the source, the reconnecting flag, the button flag
            // and the carried gate. StartNoInternetWait later copies it, so a timer retry carries
            // it forward.
            _attemptGateWord = EmailGateWordOf(source, _reconnecting, byHand, gateCarried);
            NoteFastCheckSeed(epoch);
            BindNodeAddressHint(epoch);
            BindSubstituteAvoidKeys(epoch, continuesAttempt);
            // Hints and stop flags left by the previous attempt are cleared before the state moves
            // to Connecting, so the new status starts clean.
            _statusHint = null;
            _errorFix = null;
            _allNodesFailedStop = false;
            SetState(ConnectionState.Connecting, "Подключение…");
            AppLog.Write("connect_attempt seq=" + epoch.ToString(CultureInfo.InvariantCulture) + " source=" + source);

            NetworkTransition.Mark(45000);

            Dictionary<string, string> kv = new Dictionary<string, string>();
            // A null source is sent to telemetry as "manual". The AppLog line above writes it as
            // empty.
            kv["source"] = source ?? "manual";
            kv["mode"] = _selectedMode == ConnectionMode.BrowserOnly ? "browser" : "full";
            AddLocationFields(kv);
            _telemetry.Track("connect_attempt", "info", null, kv, null);

            string attemptSource = source;
            // The one-shot full-tunnel request is read and cleared on the UI thread. The worker
            // gets its own copy, and the next attempt starts with false.
            bool fullTunnelRequested = _fullTunnelRequested;
            _fullTunnelRequested = false;
            EnsureUplinkBaseline();
            EnsureEarlySessionEndNotice();
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The worker receives the epoch it was started with. It uses that epoch, through
                // helpers such as FailUnlessStale, to keep its output off a newer attempt.
                ConnectWorker(epoch, attemptSource, fullTunnelRequested);
            });
        }

        private bool IsStale(int epoch)
        {
            // An epoch is stale once the operations tracker no longer names it as current.
            return !_connectionOperations.IsCurrent(epoch);
        }

        private void AbortStaleAttempt(int epoch)
        {
            // Retire the resource fence before the teardown runs.
            if (_resourceAttempt == epoch) { _resourceRetired = true; }

            // Cleanup is bound to the aborted epoch. A false result means a newer attempt owns the
            // processes and nothing is stopped. A failed core stop is logged and does not abort
            // the rest of the cleanup.
            Task<bool> cleanup = _connectionOperations.RunAsync(epoch, delegate
            {
                AppLog.Write("connect_cancelled");
                RestoreSystemProxy("abort");
                DetachTunnel();
                try { StopCore(); } catch (Exception ex) { AppLog.Write("abort_core_stop_fail " + ex.GetType().Name + ": " + ex.Message); }
            }, true);
            // Waiting for the result happens only off the UI thread, so a slow core stop cannot
            // freeze the window. On the UI thread the task is handed to ObserveCleanup instead.
            if (InvokeRequired)
            {
                // Block synchronously only off the UI thread, so a slow core stop cannot hang the window.
                if (!cleanup.GetAwaiter().GetResult())
                {
                    AppLog.Write("connect_cancelled: newer attempt owns the processes, leaving them alone");
                }
            }
            else
            {
                ObserveCleanup(cleanup);
            }
        }

        private void FailUnlessStale(int epoch, string message)
        {
            // The shorter overloads pass false for the subscription and device-limit flags.
            FailUnlessStale(epoch, message, false);
        }

        private void FailUnlessStale(int epoch, string message, bool needsSubscription)
        {
            FailUnlessStale(epoch, message, needsSubscription, false);
        }

        private void FailUnlessStale(int epoch, string message, bool needsSubscription, bool deviceLimit)
        {
            // Checked here and again, by epoch, through OnCurrentUi: the worker may race a newer
            // attempt before the delegate runs.
            if (IsStale(epoch))
            {
                return;
            }
            OnCurrentUi(epoch, delegate { FailOnUi(message, needsSubscription, null, deviceLimit); });
        }

        // Subscription errors carry a deterministic card plus the stale instruction;
        // the card decides the kind and the headline instead of substring matching.
        private void FailWithDeniedCard(int epoch, SubscriptionDeniedCard card, string serverWords)
        {
            if (InvokeRequired)
            {
                // Re-enters on the UI thread with the same arguments, so the stale check and the
                // card display run there.
                OnCurrentUi(epoch, delegate { FailWithDeniedCard(epoch, card, serverWords); });
                return;
            }
            if (IsStale(epoch))
            {
                return;
            }
            // Uses the by-hand flag recorded when this attempt started.
            ShowDeniedCardOnUi(card, serverWords, _connectByHand);
        }

        // A trial visitor does not have a subscription: a subscription dead end becomes the
        // expired-trial headline and button. What the API said rides along, first sentence only.
        private void ShowDeniedCardOnUi(SubscriptionDeniedCard card, string serverWords, bool byHand)
        {
            // Example: a SubscriptionEnded card for a visitor whose trial notice says trial is
            // shown as TrialEnded. Every other card is shown unchanged.
            SubscriptionDeniedCard shown = card == SubscriptionDeniedCard.SubscriptionEnded
                && TrialNoticeWasTrial()
                ? SubscriptionDeniedCard.TrialEnded : card;
            // True only for TrialDisabled. OpenPaywallPlans passes this value to SetPaywall when
            // the plans screen comes up.
            _paywallBlocked = shown == SubscriptionDeniedCard.TrialDisabled;
            // The server's own words, cut to their first sentence, take priority over the policy's
            // note for the card.
            string note = string.IsNullOrEmpty(serverWords)
                ? SubscriptionAccessPolicy.Note(shown)
                : FirstSentence(serverWords);
            FailOnUi(note, SubscriptionAccessPolicy.NeedsSubscription(shown), null,
                SubscriptionAccessPolicy.DeviceLimit(shown), SubscriptionAccessPolicy.Headline(shown),
                SubscriptionAccessPolicy.Support(shown), shown);
            // A denied connect feeds the trial-block counter the way a /me does.
            if (SubscriptionAccessPolicy.NeedsSubscription(card))
            {
                // The counter uses the original card, not the shown one. The second argument is
                // true only when the card itself was TrialEnded, not when it was remapped to
                // TrialEnded.
                NoteTrialBlock("denied:" + card.ToString(), card == SubscriptionDeniedCard.TrialEnded);
            }
            // Whether plans open is judged on the shown card, together with whether the user
            // pressed the button.
            if (SubscriptionAccessPolicy.OpensPlans(shown, byHand))
            {
                OpenPaywallPlans(shown);
            }
        }

        // One opener for every card the policy wants paid: "Выбрать тариф" when the policy says
        // choose, otherwise the paywall. The reason (or why the screen stayed down) goes to the log.
        private void OpenPaywallPlans(SubscriptionDeniedCard card)
        {
            // With no reason from the policy, the log says "denied".
            string reason = SubscriptionAccessPolicy.PaywallReason(card) ?? "denied";
            RestoreWindow();
            // The window is restored first. ChoosePlan selects the default plans mode; otherwise
            // the renew mode opens.
            OpenPlans(SubscriptionAccessPolicy.ChoosePlan(card) ? PlansMode.Default : PlansMode.Renew);
            // OpenPlans gates on screen state; the paywall is set only when the plans screen is up.
            if (_paymentForm != null
                && !_paymentForm.IsDisposed
                && ReferenceEquals(_sectionForm, _paymentForm)
                && Visible)
            {
                // This runs only when the payment form exists, is not disposed, is the current
                // section and the window is visible, meaning OpenPlans actually brought the plans
                // screen up.
                _paymentForm.SetPaywall(_paywallBlocked);
                AppLog.Write("paywall_plans reason=" + reason);
            }
            else
            {
                // When the plans screen did not appear, the likely cause is logged instead of a
                // paywall state.
                AppLog.Write("paywall_plans_skipped reason=" + reason + " cause=" + PaywallPlansSkipCause());
            }
        }

        // Why a reason that DID call OpenPaywallPlans left no screen behind. OpenPlans still owns the gate.
        private string PaywallPlansSkipCause()
        {
            // Checked in a fixed order, so the first matching condition is reported. "nav" covers
            // everything the other checks do not explain.
            if (_demo) { return "preview"; }
            if (_screenBusy) { return "screen_busy"; }
            if (!HasDeviceId) { return "hwid"; }
            if (!Visible) { return "window_hidden"; }
            if (_sectionForm != null) { return "other_section"; }
            return "nav";
        }

        private void FailUnlessStale(int epoch, TunnelDiagnosis diagnosis)
        {
            if (IsStale(epoch))
            {
                return;
            }
            // The diagnosis overload follows the same stale rule as the message overloads.
            OnCurrentUi(epoch, delegate { FailOnUi(diagnosis); });
        }

        // The text ends with a period.
        private void FailOnUi(TunnelDiagnosis diagnosis)
        {
            // Example: a Short of "abc" becomes "Abc.". The diagnosis is passed along with the
            // text.
            FailOnUi(Capitalize(diagnosis.Short) + ".", false, diagnosis);
        }

        private void RequireSignInUnlessStale(int epoch, string source)
        {
            // Posted to the UI thread, with the stale check done there. The self-heal record is
            // closed against the current _connectEpoch, then the connection is dropped before
            // sign-in opens with the attempt's by-hand flag.
            OnUi(delegate
            {
                if (IsStale(epoch)) { return; }
                CloseSelfHealWithoutSeries("failed", _connectEpoch, _activeMode, "sign-in required");
                Disconnect(false);
                OpenAuthThenConnect(source, _connectByHand);
            });
        }

        // Upper-cases the first letter with the Russian culture, so a lowercase Cyrillic blurb
        // opens a proper sentence.
        private static string Capitalize(string text)
        {
            // A null text is treated as empty and returned as is. Only the first character
            // changes, for example "abc" becomes "Abc".
            string t = text ?? string.Empty;
            return t.Length == 0 ? t : (char.ToUpper(t[0], MainForm.RussianCulture) + t.Substring(1));
        }

        private static VerifyPlan BuildVerifyPlan(VlessLink active, ConnectionMode mode, TunnelPlan plan,
            IList<string> probeHosts, bool ownedProbeAllowed, int localHttpPort)
        {
            // True once any API bypass route was rolled back in this session. Both plan kinds
            // receive it.
            bool apiBypassOff = ApiBypassGuard.Session.AnyRolledBack;
            if (mode == ConnectionMode.FullTunnel)
            {
                // A full tunnel is verified against the dial address, the API bypass IPs and the
                // physical interface index. Browser-only mode probes through the local HTTP port
                // instead.
                return VerifyPolicy.ForFullTunnel(active.Host, active.Port, plan.DialAddress, plan.ApiBypassIps,
                    ownedProbeAllowed, apiBypassOff, plan.PhysicalInterfaceIndex);
            }
            return VerifyPolicy.ForBrowserOnly(active.Host, active.Port, probeHosts, localHttpPort, apiBypassOff);
        }

        // The node address could not be resolved: verify without it and report the P3 targets used.
        private VerifyResult JudgeUnresolvedNode(VlessLink active, IList<string> probeHosts, int epoch,
            out IList<ProbeTarget> p3Targets)
        {
            // No node address is available, so the plan uses only the host, port and probe hosts.
            // The caller gets back the P3 targets the plan chose.
            VerifyPlan plan = VerifyPolicy.ForUnresolvedNode(active.Host, active.Port, probeHosts,
                ApiBypassGuard.Session.AnyRolledBack);
            p3Targets = plan.P3Targets;
            // The verifier polls the epoch, so a superseded attempt can stop the check early.
            VerifyResult result = ConnectVerifier.ForPlan(plan, delegate { return IsStale(epoch); })
                .RunWithoutNodeAddress();
            AppLog.Write("connect_phase seq=" + epoch.ToString(CultureInfo.InvariantCulture)
                + " phase=verify status=done verdict=" + VerifyPolicy.VerdictName(result.Verdict)
                + " elapsed_ms=" + result.ElapsedMs.ToString(CultureInfo.InvariantCulture)
                + " node_address=none p3_targets=" + plan.P3Targets.Count.ToString(CultureInfo.InvariantCulture));
            return result;
        }

        private static bool OwnedProbeCanTraverseTunnel(TunnelPlan plan, IList<string> ownedProbeIps)
        {
            if (plan == null)
            {
                // Without a plan there are no server IPs to compare, so the owned probe is not
                // allowed. An exception from the check also means not allowed.
                return false;
            }
            try
            {
                return VerifyPolicy.OwnedProbeCanTraverseTunnel(ownedProbeIps, plan.ServerIps);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ReportVerifyFailure(VlessLink active, ConnectionMode mode, VerifyResult verify, int epoch,
            int attempt, bool hasNext, FailoverPolicy failover, string cause, int keySeenS, bool subStale,
            string subStaleReason, int subStaleAge, string coreDial)
        {
            // Null fields print as "-". Status, response server and response head appear only when
            // present. Timings are written in milliseconds.
            AppLog.Write("connect_verified fail verdict=" + VerifyPolicy.VerdictName(verify.Verdict)
                + " stage=" + (verify.Stage ?? "-")
                + " err=" + (verify.Error ?? "-")
                + " direct_ok=" + verify.DirectOk
                + " p1=" + verify.ProbeTcpMs.ToString() + "мс"
                + " p2=" + verify.ProbeTunnelMs.ToString() + "мс"
                + " total=" + verify.ElapsedMs.ToString() + "мс"
                + " node=" + active.Host
                + " variant=" + ClientCaps.VariantLabel(active)
                + " attempt=" + attempt.ToString()
                + (cause == null ? string.Empty : " cause=" + cause)
                + " key_seen_s=" + keySeenS.ToString(CultureInfo.InvariantCulture)
                + " sub_stale=" + (subStale ? "1" : "0")
                + SubStaleSuffix(subStale, subStaleReason, subStaleAge)
                + " p2_primary=" + (verify.P2Primary ?? "-")
                + " p2_fallback=" + (verify.P2Fallback ?? "-")
                + " core_dial=" + (coreDial ?? "-")
                + (verify.HttpStatus > 0 ? " status=" + verify.HttpStatus.ToString(CultureInfo.InvariantCulture) : string.Empty)
                + (string.IsNullOrEmpty(verify.RespServer) ? string.Empty : " resp_server=\"" + verify.RespServer + "\"")
                + (string.IsNullOrEmpty(verify.RespHead) ? string.Empty : " resp_head=\"" + verify.RespHead + "\""));
            // The verdict is stored only if this epoch is still current, so a late failure cannot
            // overwrite a newer attempt's verdict.
            _connectionOperations.PublishIfCurrent(epoch, delegate
            {
                _lastConnectVerdict = VerifyPolicy.VerdictName(verify.Verdict);
            });

            // Only a dead node or a node that passes no traffic is reported as a probe failure.
            if (verify.Verdict != VerifyVerdict.NodeUnreachable && verify.Verdict != VerifyVerdict.ExitDead)
            {
                // Other verdicts are written only to the local log line above.
                return;
            }
            // A persistent reconnect does not report probe failures to telemetry.
            if (_reconnectPersist)
            {
                return;
            }
            // The failover policy decides per node key whether this failure is reported, which
            // keeps repeated failures on one node from flooding telemetry.
            if (!failover.ShouldEmitProbeFail(FailoverPolicy.NodeKey(active)))
            {
                return;
            }
            ConnectContext context = new ConnectContext();
            context.LaunchSeq = _launchSeq;
            context.ConnectSeq = epoch;
            context.Attempt = attempt;
            // The mode is reported as "browser" or "full", matching the connect_attempt event.
            context.Mode = mode == ConnectionMode.BrowserOnly ? "browser" : "full";
            context.ApiBypassOff = ApiBypassGuard.Session.AnyRolledBack;
            _telemetry.Enqueue(ConnectivityEvents.NodeProbeFail(WithLocation(context), active.Host, verify, hasNext,
                cause, keySeenS, subStale, subStaleReason, subStaleAge, ClientCaps.VariantLabel(active)));
            // The event is flushed right after it is queued.
            _telemetry.Flush();
        }

        private static string SubStaleSuffix(bool subStale, string reason, int ageS)
        {
            if (!subStale)
            {
                return string.Empty;
            }
            // Example: stale with reason null and age -1 gives " sub_stale_reason=?". A negative
            // age is left out.
            return " sub_stale_reason=" + (string.IsNullOrEmpty(reason) ? "?" : reason)
                + (ageS >= 0 ? " sub_stale_age=" + ageS.ToString(CultureInfo.InvariantCulture) : string.Empty);
        }

        private static string VerifyFailureText(VerifyVerdict verdict)
        {
            // Only a dead node and an exit without traffic get their own text. Every other verdict
            // is treated as missing internet.
            switch (verdict)
            {
                case VerifyVerdict.NodeUnreachable:
                    return "Сервер не отвечает. Попробуйте ещё раз.";
                case VerifyVerdict.ExitDead:
                    return "Сервер принял подключение, но не пропускает трафик. Попробуйте ещё раз.";
                default:
                    return "Нет доступа к интернету. Проверьте сеть — подключимся автоматически.";
            }
        }

        // Milliseconds since a tick; -1 when there is none, int.MaxValue once the counter wrapped.
        private static int MsSince(int? tick)
        {
            if (!tick.HasValue)
            {
                return -1;
            }
            // Example: tick 1000 and now 4000 give 3000. A negative difference, which means the
            // values are more than int.MaxValue ms apart under wrapping int arithmetic, is
            // reported as int.MaxValue.
            int elapsed = Environment.TickCount - tick.Value;
            return elapsed >= 0 ? elapsed : int.MaxValue;
        }

        private int MsUntilNoInternetTick()
        {
            int left = _noInternetTickDueTick - Environment.TickCount;
            // An overdue tick reports 0, never a negative value.
            return left >= 0 ? left : 0;
        }

        private void ScheduleNoInternetTick(int delayMs)
        {
            if (_noInternetRetryTimer == null)
            {
                return;
            }
            // The WinForms Timer interval must be at least 1 ms, so smaller delays are raised to
            // 1.
            if (delayMs < 1)
            {
                delayMs = 1;
            }
            _noInternetRetryTimer.Stop();
            _noInternetRetryTimer.Interval = delayMs;
            // The due tick is recorded so that MsUntilNoInternetTick and the nudge policy can see
            // the time remaining.
            _noInternetTickDueTick = Environment.TickCount + delayMs;
            _noInternetRetryTimer.Start();
        }

        private void StartNoInternetWait()
        {
            if (_noInternetRetryTimer == null)
            {
                return;
            }
            _noInternetWaiting = true;
            _noInternetAttempt = 1;
            // The wait starts at attempt 1. It keeps the failed attempt's gate word so the timer's
            // reconnect carries it.
            _noInternetGateWord = _attemptGateWord;
            ScheduleNoInternetTick(NoInternetRetryPolicy.DelayMs(_noInternetAttempt));
        }

        private void StopNoInternetWait()
        {
            // Clearing the flag makes any tick or probe result already in flight return without
            // acting.
            _noInternetWaiting = false;
            _noInternetAttempt = 0;
            if (_noInternetRetryTimer != null)
            {
                _noInternetRetryTimer.Stop();
            }
        }

        // An uplink change may bring the next no-internet tick forward.
        private void NudgeNoInternetWait()
        {
            if (_noInternetRetryTimer == null)
            {
                return;
            }
            // The nudge delay depends on how long ago the last full retry and the last nudge
            // happened. A never-set tick gives MsSince -1.
            int delayMs = NoInternetNudgePolicy.DelayForUplinkChange(MsSince(_noInternetFullRetryTick), MsSince(_noInternetNudgeTick));
            // The policy decides, given the current time left on the timer, whether rescheduling
            // is worthwhile.
            if (!NoInternetNudgePolicy.ShouldNudge(MsUntilNoInternetTick(), delayMs))
            {
                AppLog.Write("no_internet_nudge_skipped attempt=" + _noInternetAttempt.ToString());
                return;
            }
            _noInternetNudgeTick = Environment.TickCount;
            AppLog.Write("no_internet_nudge attempt=" + _noInternetAttempt.ToString()
                + " in_ms=" + delayMs.ToString(CultureInfo.InvariantCulture));
            ScheduleNoInternetTick(delayMs);
        }

        private void OnNoInternetRetryTimer()
        {
            // The wait continues only while it is flagged and the connection is in the Error
            // state. Any other combination ends the wait and stops the timer.
            if (!_noInternetWaiting || _state != ConnectionState.Error || _noInternetRetryTimer == null)
            {
                StopNoInternetWait();
                return;
            }
            // The timer keeps firing at its interval, so the next due tick is recomputed on every
            // tick.
            _noInternetTickDueTick = Environment.TickCount + _noInternetRetryTimer.Interval;
            // With no uplink, the tick ends without a probe and the attempt counter stays the
            // same.
            if (!UplinkAvailability.IsRealUplinkUp())
            {
                return;
            }
            // Only one direct probe runs at a time. A tick during a probe is skipped.
            if (_noInternetProbeBusy)
            {
                return;
            }
            int attempt = _noInternetAttempt < 1 ? 1 : _noInternetAttempt;
            IList<ProbeTarget> targets = DirectProbeTargets();
            _noInternetProbeBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool? probeOk;
                try
                {
                    // The probe runs off the UI thread. An exception counts as a failed probe, and
                    // DirectProbeVerdict may give null (no verdict).
                    probeOk = DirectProbeVerdict(ConnectVerifier.ProbeDirectLive(targets));
                }
                catch (Exception)
                {
                    probeOk = false;
                }
                // The result returns to the UI thread along with the attempt number the probe was
                // started for.
                OnUi(delegate { FinishNoInternetProbe(attempt, probeOk); });
            });
        }

        private void FinishNoInternetProbe(int attempt, bool? probeOk)
        {
            // Cleared first, so the next tick can probe even if this result is discarded below.
            _noInternetProbeBusy = false;
            if (!_noInternetWaiting || _state != ConnectionState.Error)
            {
                return;
            }
            // The policy weighs the probe result, including no verdict, against the attempt
            // number.
            if (NoInternetRetryPolicy.ShouldReconnect(probeOk, attempt))
            {
                // The probe is logged as "skip" for no verdict, "1" for success and "0" for
                // failure.
                string probe = !probeOk.HasValue ? "skip" : (probeOk.Value ? "1" : "0");
                AppLog.Write("no_internet_retry trigger=timer probe=" + probe + " attempt=" + attempt.ToString());
                _noInternetFullRetryTick = Environment.TickCount;
                StopNoInternetWait();
                // The wait is stopped before reconnecting. The new attempt is tagged "auto" and
                // carries the gate word saved when the wait began.
                BeginConnect("auto", false, false, _noInternetGateWord);
                return;
            }
            // Otherwise the attempt count rises and the policy sets the next delay.
            _noInternetAttempt = attempt + 1;
            ScheduleNoInternetTick(NoInternetRetryPolicy.DelayMs(_noInternetAttempt));
        }

        private void DropApiBypass(string host)
        {
            // An empty host does nothing and is not logged.
            if (string.IsNullOrEmpty(host))
            {
                return;
            }
            AppLog.Write("api_bypass_rollback host=" + host);
            // The route change runs on the thread pool. Failures are logged and never reach the
            // caller.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    IList<string> routes = _routes.DropApiBypass(host);
                    AppLog.Write("api_bypass_rollback_done host=" + host + " routes=" + routes.Count.ToString());
                }
                catch (Exception ex)
                {
                    AppLog.Write("api_bypass_rollback_fail " + ex.GetType().Name + ": " + ex.Message);
                }
            });
        }

        private static string AllNodesFailedTextFor(AllNodesFailedCard card)
        {
            // Each card has its own text. Any card not listed gets the general all-nodes text.
            switch (card)
            {
                case AllNodesFailedCard.FreshKey:
                    return AllNodesFailedFreshKeyText;
                case AllNodesFailedCard.Budget:
                    return ConnectBudgetText;
                case AllNodesFailedCard.Dns:
                    return AllNodesFailedDnsText;
                case AllNodesFailedCard.Network:
                    return AllNodesFailedNetworkText;
                case AllNodesFailedCard.TlsIntercept:
                    return AllNodesFailedTlsInterceptText;
                default:
                    return AllNodesFailedText;
            }
        }

        // null when the uplink check itself failed.
        private static bool? SafeHasAnyUplink()
        {
            // True or false reflects the uplink check. Null means the check threw; the exception
            // is logged and does not propagate.
            try
            {
                return UplinkAvailability.IsRealUplinkUp();
            }
            catch (Exception ex)
            {
                AppLog.Write("uplink_probe_fail " + ex.GetType().Name + ": " + ex.Message,
                    NetworkReadyPolicy.UplinkProbeFailLine(ex.GetType().Name));
                return null;
            }
        }

        #endregion
    }
}
