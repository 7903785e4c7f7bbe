/*
 * Implements the part of the main window that holds connections back until a paid account has an
 * email, drives the chat's action buttons, and runs the persistent auto-reconnect loop. It also
 * feeds core and tunnel output into the core-log pipeline and gathers crash surroundings off the
 * UI thread. Email-gate decisions rest on EmailAfterPay checks over the stored `_emailGate` mark.
 * The form's fields carry state between steps: `_emailGateConnectAfter` and
 * `_emailGateRebuildAfter` remember a held-back connect until OnEmailGateDone,
 * `_chatActionPending` links a chat request to later connection states, and `_persistSeries` with
 * `_persistProbeSeq` track the reconnect rounds and drop stale probes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, Sylevik.App.Ui.ITrayHost
    {
        /// <summary>
        /// Picks one of three routes. When signed out, only the banner and connect reasons open
        /// sign-in, and every other reason does nothing. An open payment form is switched into gate
        /// mode in place. Otherwise the reason is parked in `_emailGatePendingReason` and the plans
        /// screen is opened, where ApplyEmailGateMode picks it up.
        /// </summary>
        private void OpenEmailGateScreen(string reason)
        {
            if (_demo || !EmailGatePanel()) return;
            if (IsSignedOutBarrierUp())
            {
                if (reason == EmailGateReasonBanner || reason == EmailGateReasonConnect)
                    OpenAuth(null, SignInNotice(false));
                return;
            }
            PaymentForm paymentForm = _paymentForm;
            if (paymentForm != null && !paymentForm.IsDisposed)
            {
                paymentForm.EnterEmailGate(reason);
                // The navigation state is only moved when the payment form is the section on
                // screen, so a payment form kept in the background does not steal the nav
                // highlight.
                if (ReferenceEquals(_sectionForm, paymentForm))
                    _nav.SetCurrentState(PlansMode.EmailGate.ToString());
                return;
            }
            _emailGatePendingReason = reason;
            OpenPlans(PlansMode.EmailGate);
        }
        private void OpenEmailGateFromToast()
        {
            OpenEmailGateScreen(EmailGateReasonBanner);
        }
        /// <summary>
        /// Tells the payment form its gate window went away, but only while that form is the
        /// current section.
        /// </summary>
        private void NoteEmailGateHidden()
        {
            PaymentForm paymentForm = _paymentForm;
            if (paymentForm == null || paymentForm.IsDisposed) return;
            if (ReferenceEquals(_sectionForm, paymentForm)) paymentForm.NoteGateWindowHidden();
        }
        /// <summary>
        /// Consumes the reason parked by OpenEmailGateScreen, falling back to the banner reason,
        /// and clears it so a later plans visit does not reuse it. The gate is re-checked here
        /// because the email may have arrived, or the user signed out, while the plans screen
        /// opened.
        /// </summary>
        private void ApplyEmailGateMode(PaymentForm form)
        {
            string reason = _emailGatePendingReason ?? EmailGateReasonBanner;
            _emailGatePendingReason = null;
            if (EmailGatePanel() && !IsSignedOutBarrierUp())
                form.EnterEmailGate(reason);
        }
        /// <summary>
        /// Runs after the email step. It re-reads the account email before refreshing the gate, so
        /// every check below sees the new value. If the panel still stands, the gate mark is stored
        /// as cleared.
        /// </summary>
        private void OnEmailGateDone()
        {
            _accountEmail = ReadAccountEmail();
            UpdateSignInLink();
            RaiseEmailGate(EmailGateReasonRefresh, false, null);
            if (EmailGatePanel())
            {
                StoreEmailGate(null, "cleared", "email_saved");
                UpdateBroadcastBar();
            }
            // A deferred connect is only replayed once the panel is gone. A disconnected or error
            // state gets a manual connect. A live connection is rebuilt only when the gate had
            // recorded that it interrupted one.
            if (_emailGateConnectAfter && !EmailGatePanel())
            {
                _emailGateConnectAfter = false;
                bool rebuildAfter = _emailGateRebuildAfter;
                _emailGateRebuildAfter = false;
                if (_state == ConnectionState.Disconnected || _state == ConnectionState.Error)
                {
                    ConnectByHand();
                    return;
                }
                if (rebuildAfter && _state == ConnectionState.Connected)
                {
                    AppLog.Write("email_gate done: applying deferred reconnect");
                    BeginConnect();
                }
            }
        }
        /// <summary>
        /// Builds the home card shown while an email is still owed, or null when there is no panel
        /// to show.
        /// </summary>
        private HomeNotice EmailGateNotice()
        {
            if (!EmailGatePanel()) return null;
            return new HomeNotice
            {
                Kind = HomeNoticeKind.EmailGate,
                Glyph = Ui.LineIcons.Glyph.Mail,
                Tone = Ui.GlyphTone.Brand,
                Title = "Остался один шаг — укажите почту",
                OpensOwnWindow = true
            };
        }
        private bool EmailGatePanel()
        {
            return EmailAfterPay.Panel(_emailGate, EmailKnownNow(), _demo);
        }
        /// <summary>
        /// Sign-in goes to the email gate only outside demo, while the panel is up and the
        /// signed-out barrier is down. For example, panel=true, barrier=true gives false, so normal
        /// sign-in proceeds.
        /// </summary>
        internal static bool LoginDoorGoesToEmailGate(bool panel, bool signedOutBarrier, bool demo)
        {
            return !demo && panel && !signedOutBarrier;
        }
        /// <summary>
        /// Returns true when it has taken over the login door by opening the gate, so the caller
        /// should not open sign-in.
        /// </summary>
        private bool EmailGateInsteadOfSignIn()
        {
            if (!LoginDoorGoesToEmailGate(EmailGatePanel(), IsSignedOutBarrierUp(), _demo)) return false;
            OpenEmailGateScreen(EmailGateReasonLoginDoor);
            return true;
        }
        private bool PaidWithoutEmailRevoked()
        {
            return EmailAfterPay.Panel(_emailGate, EmailKnownNow(), _demo);
        }
        internal static string EmailGateSourceOf(string requested, bool series)
        {
            return EmailGateSourceOf(requested, series, false);
        }
        /// <summary>
        /// A hand-started connect outside a reconnect series is always "manual". Anything else is
        /// mapped from the effective source chosen by ConnectSourcePolicy.
        /// </summary>
        internal static string EmailGateSourceOf(string requested, bool series, bool byHand)
        {
            if (byHand && !series) return "manual";
            return EmailAfterPay.Source(ConnectSourcePolicy.Effective(requested, series));
        }
        /// <summary>
        /// A carried source only overrides a fresh result of "auto". For example, byHand=true and
        /// series=false gives "manual" whatever is carried, while a fresh "auto" with a carried
        /// value yields that value's mapping.
        /// </summary>
        internal static string EmailGateWordOf(string requested, bool series, bool byHand, string carried)
        {
            string fresh = EmailGateSourceOf(requested, series, byHand);
            if (carried == null || fresh != "auto") return fresh;
            return EmailAfterPay.Source(carried);
        }
        /// <summary>
        /// Asks whether a manual connect would be blocked right now, and is used for the
        /// subscription retry path below.
        /// </summary>
        private bool EmailGateBlocksByHand()
        {
            return !_demo && EmailAfterPay.BlocksConnect(_emailGate, "manual", EmailKnownNow(), _demo);
        }
        /// <summary>
        /// Drops a pending Telegram proxy add when the gate blocks, remembers to connect
        /// afterwards, and raises the gate prompt on the UI thread.
        /// </summary>
        private void DropTelegramAddForEmailGate()
        {
            AppLog.Write("tg_proxy_add_dropped reason=email connected_first=0 vpn_connected=0");
            _emailGateConnectAfter = true;
            OnUi(delegate { RaiseEmailGate(EmailGateReasonConnect, false, null); });
        }
        /// <summary>
        /// When a manual connect would be blocked, stops the subscription retry, logs it as an
        /// "auto" skip, and marks the connect as owed after the email step.
        /// </summary>
        private bool EmailGateStopsSubRevRetry()
        {
            if (!EmailGateBlocksByHand()) return false;
            AppLog.Write(EmailGateSkippedLine("auto"));
            _emailGateConnectAfter = true;
            return true;
        }
        /// <summary>
        /// With pending=true, word="autostart" and blocked=true this gives true &amp;&amp; (false
        /// || false) = false. So only a blocked autostart closes the startup autoconnect, and any
        /// other word keeps it pending.
        /// </summary>
        internal static bool StartupAutoconnectPendingAfterGate(bool pending, string word, bool blocked)
        {
            return pending && (!blocked || word != "autostart");
        }
        internal static string EmailGateSkippedLine(string source)
        {
            return "connect_skipped source=" + source + " reason=email_required";
        }
        /// <summary>
        /// Returns true when the connect must not proceed. Autostart only shows a toast and does
        /// not set `_emailGateConnectAfter`, so it is not replayed after the email step. Other
        /// sources do set it and are replayed.
        /// </summary>
        private bool EmailGateStopsConnect(string source, bool byHand, string carried)
        {
            if (_demo) return false;
            string word = EmailGateWordOf(source, _reconnecting, byHand, carried);
            if (!EmailAfterPay.BlocksConnect(_emailGate, word, EmailKnownNow(), _demo))
                return false;
            AppLog.Write(EmailGateSkippedLine(word));
            if (word == "autostart")
            {
                if (_startupAutoconnectPending)
                {
                    _startupAutoconnectPending = StartupAutoconnectPendingAfterGate(true, word, true);
                    AppLog.Write("startup autoconnect closed: email_required");
                }
                ShowEmailGateToast("Укажите почту, чтобы подключиться");
                return true;
            }
            _emailGateConnectAfter = true;
            // A hidden or minimized window cannot show the prompt, so a hand connect restores it
            // first, while an automatic one falls back to a toast.
            bool hidden = !Visible || WindowState == FormWindowState.Minimized;
            if (byHand)
            {
                if (hidden) RestoreWindow();
                RaiseEmailGate(EmailGateReasonConnect, false, null);
                return true;
            }
            // Recording whether a live link is being interrupted lets OnEmailGateDone reconnect
            // only when there was something to rebuild.
            _emailGateRebuildAfter = _state == ConnectionState.Connected;
            if (hidden) ShowEmailGateToast("Укажите почту, чтобы подключиться");
            else RaiseEmailGate(EmailGateReasonConnect, false, null);
            return true;
        }
        /// <summary>
        /// Advances the stored mark with the latest account data before asking whether the word is
        /// blocked. When no account is given, the stored mark is judged as is.
        /// </summary>
        internal static bool EmailGateBlocksAfterMe(
            EmailGateMark mark, DateTime nowUtc, AccountState me, string word, bool emailKnown, bool demo)
        {
            if (demo || mark == null) return false;
            EmailGateMark current = me == null
                ? mark
                : EmailAfterPay.Advance(mark, nowUtc, me.AccountId, me.Status,
                    ParseUtc(me.ExpireAt), me.HasEmail, emailKnown, false);
            return EmailAfterPay.BlocksConnect(current, word, emailKnown, demo);
        }
        /// <summary>
        /// Re-checks the gate once account data has arrived during an attempt. When blocked, it
        /// returns true at once and does the teardown on the UI thread.
        /// </summary>
        private bool EmailGateStopsAttemptAfterMe(int epoch, string source, bool series, bool byHand, string carried)
        {
            if (_demo) return false;
            string word = EmailGateWordOf(source, series, byHand, carried);
            AccountState me = _account;
            // An account restored from a snapshot is not fresh data, so it is not allowed to
            // advance the mark.
            if (ReferenceEquals(me, _restoredAccountSnapshot)) me = null;
            if (!EmailGateBlocksAfterMe(_emailGate, DateTime.UtcNow, me, word, EmailKnownNow(), _demo))
                return false;
            OnUi(delegate
            {
                // A newer attempt, seen by its epoch, makes this callback obsolete, so it must not
                // disconnect that attempt.
                if (IsStale(epoch)) return;
                Disconnect(false);
                // Disconnects first, then re-runs the full gate check. If the barrier lifted in
                // the meantime, the same attempt is restarted with the same source, hand flag and
                // carried source.
                if (!EmailGateStopsConnect(source, byHand, carried))
                {
                    AppLog.Write("email_gate after_me: barrier lifted meanwhile, connecting");
                    BeginConnect(source, byHand, false, carried);
                }
            });
            return true;
        }
        /// <summary>
        /// Returns null for empty or unparsable input. AssumeUniversal treats a string without an
        /// offset as UTC, and AdjustToUniversal converts one with an offset, so "12:00+03:00"
        /// becomes 09:00 UTC.
        /// </summary>
        private static DateTime? ParseUtc(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return null;
            DateTime value;
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
                return null;
            return value;
        }
        /// <summary>
        /// Apply returns null when nothing changed, and then nothing is logged or stored. A failure
        /// to store is logged by exception type and does not undo the applied levers.
        /// </summary>
        private void OnPulseCoreLogLevers(CoreLogMode? mode, int? rate)
        {
            string changed = CoreLogLevers.Apply(mode, rate);
            if (changed == null) return;
            AppLog.Write(changed);
            try { AppSettings.CoreLogLeversStored = CoreLogLevers.Stored(); }
            catch (Exception ex) { AppLog.Write("core_log_store_fail " + ex.GetType().Name); }
        }
        /// <summary>
        /// If the stored levers cannot be read or applied, restoring with null is used instead.
        /// </summary>
        private static void RestoreCoreLogLevers()
        {
            try { CoreLogLevers.Restore(AppSettings.CoreLogLeversStored); }
            catch (Exception) { CoreLogLevers.Restore(null); }
        }
        /// <summary>
        /// Sends a core log line to telemetry only while a telemetry client exists and the
        /// heartbeat reports that debug logging is allowed.
        /// </summary>
        private void WireCoreLogLine(string message)
        {
            TelemetryClient telemetry = _telemetry;
            if (telemetry == null || !CoreLogDebugAllowed()) return;
            telemetry.Track("app_log", "info", message, null);
        }
        private bool CoreLogDebugAllowed()
        {
            HeartbeatClient pulse = _pulse;
            return pulse != null && pulse.DebugLogAllowed;
        }
        /// <summary>
        /// Counts as backlogged when there is no telemetry client, so callers hold back as if the
        /// queue were full.
        /// </summary>
        private bool CoreLogBacklogged()
        {
            TelemetryClient telemetry = _telemetry;
            return telemetry == null || telemetry.BulkBacklogged;
        }
        /// <summary>
        /// Output lines are dropped while no pipeline exists. The run id lets the pipeline tell
        /// lines of an old core run from the current one.
        /// </summary>
        private void OnCoreOutputLine(long runId, string line)
        {
            CoreLogPipeline pipeline = _coreLog;
            if (pipeline != null) pipeline.OnXrayLine(runId, line);
        }
        private void OnTunOutputLine(string line)
        {
            CoreLogPipeline pipeline = _coreLog;
            if (pipeline != null) pipeline.OnTunLine(line);
        }
        /// <summary>
        /// Exceptions from the pipeline are swallowed so a periodic tick never throws out of the
        /// caller.
        /// </summary>
        private void CoreLogTick()
        {
            CoreLogPipeline pipeline = _coreLog;
            if (pipeline == null) return;
            try { pipeline.Tick(); }
            catch (Exception) { }
        }
        private void EndCoreLogRun(long runId)
        {
            CoreLogPipeline pipeline = _coreLog;
            if (pipeline == null) return;
            try { pipeline.EndRun(runId); }
            catch (Exception) { }
        }
        /// <summary>
        /// Gives the pipeline the context of one core run: hosts and IPs it may keep readable, and
        /// the link's credential fields as secrets to mask. A null link or missing pipeline skips
        /// it, and any exception is swallowed.
        /// </summary>
        private void PrepareCoreLogRun(VlessLink active, string dialAddress, string config)
        {
            CoreLogPipeline pipeline = _coreLog;
            if (pipeline == null || active == null) return;
            try
            {
                // Starts from the built-in backend hosts and adds the node host, two
                // connectivity-check hosts and the service host. The node host also goes into the
                // IP list because it may be a literal address.
                List<string> keepHosts = new List<string>(BackendEndpoints.BuiltInHosts);
                keepHosts.Add(active.Host);
                keepHosts.Add("probe.netcheck.example");
                keepHosts.Add("cp.cloudflare.com");
                keepHosts.Add(HostOf("https://service.example"));
                List<string> keepIps = new List<string> { active.Host };
                if (!string.IsNullOrEmpty(dialAddress)) keepIps.Add(dialAddress);
                pipeline.PrepareRun(new CoreLogRunContext
                {
                    Variant = ClientCaps.VariantLabel(active),
                    Node = active.Host,
                    KeepHosts = keepHosts,
                    KeepIps = keepIps,
                    Secrets = new List<string> { active.Uuid, active.PublicKey,
                        active.ShortId, active.Seed, active.QuicKey, active.Password },
                    XrayLogLevel = XrayConfigBuilder.LogLevelOf(config)
                });
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Returns the host of an absolute URL, or null otherwise. A null URL becomes an empty
        /// string, which fails TryCreate and so yields null.
        /// </summary>
        private static string HostOf(string url)
        {
            Uri parsed;
            return Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out parsed)
                ? parsed.Host : null;
        }
        /// <summary>
        /// A crash signature is built from the run's output tail only for the Crashed kind. Other
        /// failure kinds carry null.
        /// </summary>
        private static Dictionary<string, string> CoreCrashData(CoreFailKind crashKind, int? exitCode,
            bool duringConnect, string crashSite, string runTail, bool otherVpn)
        {
            string crashSignature = crashKind == CoreFailKind.Crashed
                ? CrashSignature.Build(runTail) : null;
            return CoreCrashEvent.CoreData(crashKind, exitCode, duringConnect, crashSite, crashSignature, otherVpn);
        }
        private static Dictionary<string, string> TunCrashData(int? exitCode, bool duringConnect, bool otherVpn)
        {
            return CoreCrashEvent.TunData(exitCode, duringConnect, otherVpn);
        }
        /// <summary>
        /// The two lookups run in separate try blocks so a failure collecting adapters still lets
        /// the software scan run, just with null candidates and marker. Whatever part succeeded
        /// stays on the result.
        /// </summary>
        internal static CrashSurroundings LookAroundCrash(ForeignSoftware.LookReason reason)
        {
            CrashSurroundings result = new CrashSurroundings();
            IList<TunProcess.AdapterCandidate> candidates = null;
            string markerName = null;
            try
            {
                candidates = TunProcess.CollectCandidates();
                markerName = ForeignVpnPresence.SafeReadMarker();
                result.OtherVpn = ForeignVpnPresence.Inspect(candidates, markerName);
            }
            catch (Exception)
            {
            }
            try
            {
                result.Software = ForeignSoftware.Inspect(
                    ForeignSoftware.ReadImageNames(reason),
                    candidates, markerName);
            }
            catch (Exception)
            {
            }
            return result;
        }
        // Runs on the thread pool, never on the UI thread, because the routine reads the whole process list.
        private void LookAroundCrashThen(int epoch, ForeignSoftware.LookReason reason,
            Action<CrashSurroundings> onUi)
        {
            // Capped bounds the look by SnapshotCapMs and hands back an empty result when the cap
            // is hit. The result is then delivered on the UI only while the epoch is current.
            ThreadPool.QueueUserWorkItem(delegate
            {
                CrashSurroundings around = ForeignSoftware.Capped(
                    delegate { return LookAroundCrash(reason); }, ForeignSoftware.SnapshotCapMs, new CrashSurroundings());
                OnCurrentUi(epoch, delegate { onUi(around); });
            });
        }
        /// <summary>
        /// A request without a completion callback is ignored, since no answer could reach the
        /// chat. Demo mode answers Done at once. Any kind other than the two mode switches is
        /// treated as sending logs.
        /// </summary>
        private void HandleChatAction(ChatActionRequest request)
        {
            if (request == null || request.Complete == null) return;
            AppLog.Write("chat_action start kind=" + ChatActions.KindSlug(request.Kind)
                + " id=" + request.Id);
            if (_demo)
            {
                FinishChatAction(request, ChatActionOutcome.Done(request.Kind, string.Empty));
                return;
            }
            switch (request.Kind)
            {
                case ChatActionKind.ModeFull:
                    StartChatModeSwitch(request, ConnectionMode.FullTunnel);
                    break;
                case ChatActionKind.ModeBrowser:
                    StartChatModeSwitch(request, ConnectionMode.BrowserOnly);
                    break;
                default:
                    StartChatSendLogs(request);
                    break;
            }
        }
        /// <summary>
        /// Checks run in this order: another action pending, a full-tunnel session block, an
        /// unavailable tunnel gate, then a connect or disconnect already in flight. Only after all
        /// of them pass is the mode saved and the UI updated.
        /// </summary>
        private void StartChatModeSwitch(ChatActionRequest request, ConnectionMode target)
        {
            ChatActionKind kind = request.Kind;
            if (_chatActionPending != null)
            {
                FinishChatAction(request, ChatActionOutcome.Failed(kind, "busy", null));
                return;
            }
            if (target == ConnectionMode.FullTunnel)
            {
                TunnelSessionBlock block = TunnelGate.SessionBlock;
                if (block.IsActive)
                {
                    // This session already failed to bring full access up; the chat must not promise that a
                    // reconnect will fix it, because it won't.
                    string codes = block.Codes;
                    AppLog.Write("chat_action mode_full refused: session block code=" + (codes ?? "none"));
                    FinishChatAction(request, ChatActionOutcome.Unavailable(kind, "driver_install_failed",
                        TunnelSessionBlock.ShortText(codes), TunnelSessionBlock.HonestText(codes)));
                    return;
                }
                TunnelDiagnosis diagnosis = TunnelGate.Current;
                if (diagnosis != null && !diagnosis.Available)
                {
                    AppLog.Write("chat_action mode_full refused: gate " + diagnosis.Code);
                    FinishChatAction(request, ChatActionOutcome.Unavailable(kind,
                        ChatActions.DetailFor(diagnosis.Reason), diagnosis.Short,
                        Capitalize(diagnosis.Short) + ". " + diagnosis.Action));
                    return;
                }
            }
            if (_state == ConnectionState.Connecting || _state == ConnectionState.Disconnecting)
            {
                FinishChatAction(request, ChatActionOutcome.Failed(kind, "busy", null));
                return;
            }
            // The chosen mode is saved and shown even when no reconnect follows, so the choice
            // survives a later connect.
            _selectedMode = target;
            WriteTrafficMode(target);
            _errorFix = null;
            UpdateModeLine();
            UpdateModeSwitch();
            if (target == ConnectionMode.BrowserOnly) StopIdleTunnelForBrowserOnly();
            if (_state == ConnectionState.Connected && _activeMode == target)
            {
                // Already in the requested mode: nothing to switch, and the chat must not start a dial.
                FinishChatAction(request, ChatActionOutcome.Done(kind, string.Empty));
                return;
            }
            // The watchdog is a UI-thread timer. It fails the request with reconnect_failed if no
            // connection state settles it within ChatActionWatchdogMs, and the ReferenceEquals
            // check keeps it from acting on a newer request.
            ChatActionPending pending = new ChatActionPending { Request = request, Target = target };
            pending.Watchdog = new System.Windows.Forms.Timer { Interval = ChatActionWatchdogMs };
            pending.Watchdog.Tick += delegate
            {
                if (!ReferenceEquals(_chatActionPending, pending)) return;
                AppLog.Write("chat_action watchdog: no outcome in "
                    + (ChatActionWatchdogMs / 1000).ToString(CultureInfo.InvariantCulture) + " s");
                _chatActionPending = null;
                pending.Watchdog.Dispose();
                FinishChatAction(request, ChatActionOutcome.Failed(kind, "reconnect_failed", null));
            };
            _chatActionPending = pending;
            pending.Watchdog.Start();
            AppLog.Write("chat_action mode=" + AppSettings.ModeTitle(target) + ", reconnecting");
            BeginConnect();
        }
        /// <summary>
        /// Settles the pending chat action from a connection state. Connecting and Disconnecting
        /// leave it open. Connected succeeds only in the requested mode, and otherwise a fallback
        /// diagnosis explains why. Any other state fails it.
        /// </summary>
        private void ResolveChatActionOnState(ConnectionState state)
        {
            ChatActionPending pending = _chatActionPending;
            if (pending == null || state == ConnectionState.Connecting) return;
            ChatActionKind kind = pending.Request.Kind;
            ChatActionOutcome outcome;
            if (state == ConnectionState.Connected)
            {
                if (_activeMode == pending.Target)
                {
                    outcome = ChatActionOutcome.Done(kind, string.Empty);
                }
                else
                {
                    TunnelDiagnosis diagnosis = _modeFallbackDiagnosis;
                    // A driver install failure is reported with the session block texts, the same
                    // as the refusal given before a dial.
                    if (diagnosis != null && diagnosis.Reason == TunnelBlockReason.DriverInstallFailed)
                    {
                        string codes = TunnelGate.SessionBlock.Codes;
                        outcome = ChatActionOutcome.Unavailable(kind, "driver_install_failed",
                            TunnelSessionBlock.ShortText(codes), TunnelSessionBlock.HonestText(codes));
                    }
                    else if (diagnosis != null)
                    {
                        outcome = ChatActionOutcome.Unavailable(kind, ChatActions.DetailFor(diagnosis.Reason),
                            diagnosis.Short, Capitalize(diagnosis.Short) + ". " + diagnosis.Action);
                    }
                    else
                    {
                        outcome = ChatActionOutcome.Failed(kind, "reconnect_failed", null);
                    }
                }
            }
            else if (state == ConnectionState.Disconnecting)
            {
                return; // transient while reconnecting; the next state decides
            }
            else
            {
                // Error, or Disconnected when the dial could not start.
                outcome = ChatActionOutcome.Failed(kind, "reconnect_failed", null);
            }
            // The pending slot is cleared and the watchdog disposed before answering, so neither
            // the watchdog nor a later state can answer a second time.
            _chatActionPending = null;
            if (pending.Watchdog != null) pending.Watchdog.Dispose();
            FinishChatAction(pending.Request, outcome);
        }
        /// <summary>
        /// Refuses with telemetry_off when there is no client or it is disabled, since the logs
        /// would have nowhere to go.
        /// </summary>
        private void StartChatSendLogs(ChatActionRequest request)
        {
            ChatActionKind kind = request.Kind;
            TelemetryClient telemetry = _telemetry;
            if (telemetry == null || !telemetry.Enabled)
            {
                AppLog.Write("chat_action send_logs refused: telemetry off");
                FinishChatAction(request, ChatActionOutcome.Unavailable(kind, "telemetry_off",
                    "отчёты об ошибках выключены в настройках",
                    "Логи не отправлены: «Отчёты об ошибках» выключены в настройках. "
                    + "Включите их и нажмите кнопку снова."));
                return;
            }
            // The job reads the log tail and publishes it on the thread pool, then answers the chat.
            ThreadPool.QueueUserWorkItem(new LogPublishJob { request = request, kind = kind, telemetry = telemetry, owner = this }.Run);
        }
        /// <summary>
        /// Logs the outcome, sends it to telemetry outside demo mode (info for Done, warning
        /// otherwise), then invokes the chat callback. An exception in the callback is logged and
        /// not rethrown.
        /// </summary>
        private void FinishChatAction(ChatActionRequest request, ChatActionOutcome outcome)
        {
            AppLog.Write("chat_action " + ChatActions.KindSlug(request.Kind)
                + " result=" + ChatActions.ResultSlug(outcome.Result)
                + " detail=" + (string.IsNullOrEmpty(outcome.Detail) ? "-" : outcome.Detail)
                + " id=" + request.Id);
            if (_telemetry != null && !_demo)
            {
                _telemetry.Track("chat_action",
                    outcome.Result == ChatActionResult.Done ? "info" : "warning",
                    ChatActions.KindSlug(request.Kind),
                    ChatActions.TelemetryData(request.Kind, outcome.Result, outcome.Detail), null);
            }
            try
            {
                request.Complete(outcome);
            }
            catch (Exception ex)
            {
                AppLog.Write("chat_action complete_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        internal void SendLogFromLogsSection()
        {
            if (_demo) return;
            AppLog.Write("ui_click logs_send");
            SendLogToSupport();
        }
        /// <summary>
        /// The chat asks for sign-in only outside demo and while the signed-out barrier is up.
        /// </summary>
        internal bool ChatSignInRequired()
        {
            return !_demo && IsSignedOutBarrierUp();
        }
        internal bool ChatSupportDoor()
        {
            // A paid stay whose email dropped out is a possible mismatch of accounts: the chat talks in the
            // same voice as the email card — points at support and leaves the sign-in line alone.
            return ChatSignInRequired() && SignedOutByRevoke() && PaidWithoutEmailRevoked();
        }
        /// <summary>
        /// The callback checks that this chat is still open and is still the current chat form
        /// before handing it the new client token.
        /// </summary>
        internal void SignInFromChat(ChatForm chat)
        {
            if (_demo) return;
            AppLog.Write("ui_click chat_sign_in");
            OpenAuth(delegate
            {
                // The same cabinet sign-in as the card's link, not a new one: when it completes, the chat this
                // account arrived in — the one still on screen — gets real data.
                if (chat != null && !chat.IsDisposed && ReferenceEquals(_chatForm, chat))
                    chat.ApplySignedIn(_clientToken);
            }, null);
        }
        /// <summary>
        /// Does nothing without a reconnect timer. The balloon is offered only on entering persist
        /// mode, and TakeBalloon decides whether this series may still show it.
        /// </summary>
        private void EnterReconnectPersist(string because, string hint, bool liveLoss)
        {
            if (_reconnectTimer == null) return;
            bool entering = !_reconnectPersist;
            _reconnectPersist = true;
            _reconnecting = true;
            _persistSeries.Enter(because, liveLoss);
            ScheduleReconnectPersist(because, hint);
            if (entering && _persistSeries.TakeBalloon()) ShowReconnectPersistBalloon();
        }
        private void ContinueReconnectPersist(string because, string hint)
        {
            _persistSeries.Next();
            ScheduleReconnectPersist(because, hint);
        }
        /// <summary>
        /// The delay grows with the round as set by ReconnectPersistPolicy. The state stays
        /// Connecting with the persist text while the timer waits.
        /// </summary>
        private void ScheduleReconnectPersist(string because, string hint)
        {
            int round = _persistSeries.Round;
            int delaySec = ReconnectPersistPolicy.DelayBefore(round);
            AppLog.Write("auto_reconnect_persist round=" + round.ToString(CultureInfo.InvariantCulture)
                + " in=" + delaySec.ToString(CultureInfo.InvariantCulture) + "s because=" + because);
            SetState(ConnectionState.Connecting, PersistStatusText);
            SetStatusHint(hint);
            ScheduleReconnectTick(delaySec * 1000);
        }
        /// <summary>
        /// A Windows Forms timer interval must be positive, so anything below 1 ms is raised to 1.
        /// The due tick is kept so the remaining wait can be read later.
        /// </summary>
        private void ScheduleReconnectTick(int delayMs)
        {
            if (_reconnectTimer == null) return;
            if (delayMs < 1) delayMs = 1;
            _reconnectTimer.Stop();
            _reconnectTimer.Interval = delayMs;
            _reconnectTickDueTick = Environment.TickCount + delayMs;
            _reconnectWaiting = true;
            _reconnectTimer.Start();
        }
        /// <summary>
        /// Subtracts in unchecked int arithmetic, so a TickCount wrap still gives the right gap.
        /// For example, due = now + 3000 read 1000 ms later gives 2000. An overdue tick reports 0.
        /// </summary>
        private int MsUntilReconnectTick()
        {
            int remainder = _reconnectTickDueTick - Environment.TickCount;
            return remainder >= 0 ? remainder : 0;
        }
        /// <summary>
        /// Stops the timer so it cannot fire during the attempt, and stamps the attempt time that
        /// NudgeReconnectWait measures from.
        /// </summary>
        private void StartReconnectAttempt()
        {
            if (_reconnectTimer != null) _reconnectTimer.Stop();
            _reconnectNudgePending = false;
            _reconnectAttemptTick = Environment.TickCount;
            SetState(ConnectionState.Disconnected, "Отключено");
            BeginConnect("reconnect");
        }
        /// <summary>
        /// Without a real uplink the round is skipped with no probe. A probe already running makes
        /// this tick a no-op. The probe runs on the thread pool and carries a sequence number and
        /// the round so its result can be matched later.
        /// </summary>
        private void OnReconnectPersistTick()
        {
            if (!UplinkAvailability.IsRealUplinkUp())
            {
                ContinueReconnectPersist("no_network", PersistHintNoNetwork);
                return;
            }
            if (_persistProbeBusy) return;
            _persistProbeBusy = true;
            int seq = ++_persistProbeSeq;
            int round = _persistSeries.Round;
            IList<ProbeTarget> targets = DirectProbeTargets();
            ThreadPool.QueueUserWorkItem(delegate
            {
                ProbeOutcome outcome = null;
                try { outcome = ConnectVerifier.ProbeDirectLive(targets); }
                catch (Exception) { }
                OnUi(delegate { FinishReconnectPersistProbe(seq, round, outcome); });
            });
        }
        /// <summary>
        /// Drops the result when a newer probe was started, the series was reset, or the loop is no
        /// longer waiting in Connecting.
        /// </summary>
        private void FinishReconnectPersistProbe(int seq, int round, ProbeOutcome outcome)
        {
            _persistProbeBusy = false;
            if (seq != _persistProbeSeq || !_reconnecting || !_reconnectPersist
                || !_reconnectWaiting || _state != ConnectionState.Connecting
                || _reconnectTimer == null) return;
            bool? verdict = DirectProbeVerdict(outcome);
            // The verdict is logged as "skip" for no result, "1" for connectivity proven and "0"
            // for none.
            string word = !verdict.HasValue ? "skip" : verdict.Value ? "1" : "0";
            if (!ReconnectPersistPolicy.ShouldAttempt(verdict, round))
            {
                AppLog.Write("auto_reconnect_wait probe=" + word + " round=" + round.ToString(CultureInfo.InvariantCulture));
                ContinueReconnectPersist("no_internet", PersistHintNoInternet);
                // A nudge that was held back during the probe is applied now, after the next round
                // is scheduled, so it can shorten that new wait.
                if (_reconnectNudgePending)
                {
                    _reconnectNudgePending = false;
                    NudgeReconnectWait();
                }
                return;
            }
            _reconnectAttempt++;
            AppLog.Write("auto_reconnect_attempt " + _reconnectAttempt.ToString(CultureInfo.InvariantCulture)
                + " persist round=" + round.ToString(CultureInfo.InvariantCulture)
                + " probe=" + word);
            StartReconnectAttempt();
        }
        /// <summary>
        /// The nudge delay comes from time since the last attempt and the last nudge. It is applied
        /// only when ShouldNudge accepts it against the wait still left, and it then replaces the
        /// timer's schedule.
        /// </summary>
        private void NudgeReconnectWait()
        {
            int delayMs = NoInternetNudgePolicy.DelayForUplinkChange(
                MsSince(_reconnectAttemptTick),
                MsSince(_reconnectNudgeTick));
            if (!NoInternetNudgePolicy.ShouldNudge(MsUntilReconnectTick(), delayMs))
            {
                AppLog.Write("auto_reconnect_nudge_skipped persist="
                    + (_reconnectPersist ? "1" : "0"));
                return;
            }
            _reconnectNudgeTick = Environment.TickCount;
            AppLog.Write("auto_reconnect_nudge in_ms=" + delayMs.ToString(CultureInfo.InvariantCulture)
                + " persist=" + (_reconnectPersist ? "1" : "0"));
            ScheduleReconnectTick(delayMs);
        }
        /// <summary>
        /// Bumping `_persistProbeSeq` makes any probe still in flight fail the sequence check in
        /// FinishReconnectPersistProbe.
        /// </summary>
        private void ResetReconnectPersist()
        {
            _reconnectPersist = false;
            _persistSeries.Reset();
            _loopCircleFromNextNode = false;
            _persistProbeSeq++;
            _reconnectWaiting = false;
            _reconnectNudgePending = false;
        }
        /// <summary>
        /// The series restarts only when ReconnectPersistPolicy says this attempt is fresh, judged
        /// from the reconnecting flag, whether a link is up, and whether it continues an earlier
        /// attempt.
        /// </summary>
        private void StartPersistSeriesOverOnFreshAttempt(bool continuesAttempt)
        {
            if (!ReconnectPersistPolicy.AttemptStartsSeriesOver(_reconnecting,
                _state == ConnectionState.Connected, continuesAttempt)) return;
            _persistSeries.Reset();
            _loopCircleFromNextNode = false;
        }
        /// <summary>
        /// Shown only while the window is hidden or minimized, because a visible window already
        /// shows the status. The tick is recorded when it is shown.
        /// </summary>
        private void ShowReconnectPersistBalloon()
        {
            if (_trayIcon == null || (Visible && WindowState != FormWindowState.Minimized)) return;
            _trayServiceBalloonTick = Environment.TickCount;
            _trayIcon.ShowBalloonTip(5000,
                PersistStatusText,
                "С первого раза восстановить подключение не вышло. "
                + "Пробуем снова сами — чтобы остановить, выберите «Отключить».",
                ToolTipIcon.Info);
        }
        /// <summary>
        /// Probe hosts are filtered through the session's bypass guard, which also says whether any
        /// entry was rolled back.
        /// </summary>
        private IList<ProbeTarget> DirectProbeTargets()
        {
            return VerifyPolicy.DirectProbeTargets(
                ApiBypassGuard.Session.Filter(VerifyPolicy.BuildProbeHosts(
                    "https://service.example", SafeManualSubUrl(), null)),
                ApiBypassGuard.Session.AnyRolledBack);
        }
        /// <summary>
        /// A failed existence check is reported as not missing.
        /// </summary>
        private static bool CoreFileMissing()
        {
            try { return !File.Exists(AppPaths.CoreExePath); } catch (Exception) { return false; }
        }
        /// <summary>
        /// A null outcome gives null, meaning no verdict. Otherwise a probe counts as proving
        /// connectivity when it succeeded or its error still shows the network answered.
        /// </summary>
        private static bool? DirectProbeVerdict(ProbeOutcome outcome)
        {
            if (outcome == null) return null;
            return outcome.Ok || VerifyPolicy.ProvesConnectivity(outcome.Error);
        }
        /// <summary>
        /// Interlocked.Exchange lets only the first call in the process make the request, even
        /// across threads.
        /// </summary>
        private void EnsureEarlySessionEndNotice()
        {
            if (_demo) return;
            if (Interlocked.Exchange(ref _earlySessionEndNoticeRequested, 1) != 0) return;
            RequestEarlySessionEndNotice();
        }
        /// <summary>
        /// Passes a shutdown level to the Win32 call and logs the level, whether it succeeded, and
        /// the last Win32 error on failure. An exception is logged by type only.
        /// </summary>
        private static void RequestEarlySessionEndNotice()
        {
            try
            {
                bool ok = SetProcessShutdownParameters(0x380u, 0u);
                AppLog.Write("shutdown_order level=0x" + 0x380.ToString("X",
                    CultureInfo.InvariantCulture) + " ok=" + (ok ? "1" : "0")
                    + (ok ? string.Empty : " err=" + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture)));
            }
            catch (Exception e)
            {
                AppLog.Write("shutdown_order_fail " + e.GetType().Name);
            }
        }
        /// <summary>
        /// Any exception from the metric query is treated as not shutting down.
        /// </summary>
        private static bool SystemShuttingDown()
        {
            try { return GetSystemMetrics(SmShuttingDown) != 0; } catch (Exception) { return false; }
        }
    }
}
