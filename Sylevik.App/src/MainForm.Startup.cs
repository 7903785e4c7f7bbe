/*
 * Handles the main window's startup work and its preview entry points. It undoes network changes
 * left by an earlier session on a worker thread, resolves the device identifier and passes it to
 * each client, builds the window, and embeds preview sections that use demo data. Startup recovery
 * clears _startupNetworkReady before it starts and sets it again in a finally block, so waiters
 * are released even when the restore throws. Any failure sets _networkRestoreFailed, which a
 * single UI notice later reports and clears. Device-id resolution also runs on the thread pool and
 * hands its result to the UI thread, where queued waiters run only after the id is applied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sylevik.Core;
using Sylevik.App.Bypass;
using Sylevik.App.Clock;
using Sylevik.App.Content;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        private void BeginStartupNetworkRecovery()
        {
            // Cleared before the worker is queued, so anything waiting on this event blocks until
            // the finally block below sets it again.
            _startupNetworkReady.Reset();
            int startTick = Environment.TickCount;
            // Read on the calling thread before the worker starts. Because SafeHasPendingSnapshot
            // answers true when the route state can't be read, an unreadable state counts as a
            // snapshot both for the sweep decision and for the elapsed-time log.
            bool hadSnapshot = SafeHasPendingSnapshot();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // The marker is read before any sweep runs, and it is passed with the snapshot
                    // flag to LegacyTunOwnership, which decides whether orphaned tunnel processes
                    // must be stopped.
                    bool markerBeforeSweep = LegacyTunOwnership.MarkerPresent();
                    bool sweep = LegacyTunOwnership.StartupSweepNeeded(
                                     markerBeforeSweep, hadSnapshot);
                    if (sweep)
                    {
                        StopOrphanedTunAtStart();
                    }
                    else
                    {
                        AppLog.Write("tun_orphan_start skipped trace=none");
                    }
                    // Runs after the sweep whichever branch was taken. Both the sweep and the
                    // restore catch their own exceptions, so this outer catch mostly covers the
                    // marker check and the sweep decision.
                    RestoreNetworkAfterCrash();
                }
                catch (Exception ex)
                {
                    AppLog.Write("startup_restore_fail " + ex.GetType().Name + ": " + ex.Message,
                            "startup_restore status=fail error=" + ex.GetType().Name);
                    // Read and cleared by ShowNetworkRestoreFailureOnce, which turns it into a
                    // single notice.
                    _networkRestoreFailed = true;
                }
                finally
                {
                    _startupNetworkReady.Set();
                }
                // Environment.TickCount wraps, but the int subtraction in the default unchecked
                // context still gives the right difference. For example, a start of int.MaxValue -
                // 100 and a later tick of int.MinValue + 399 give 500.
                int elapsedMs = Environment.TickCount - startTick;
                // A fast startup with nothing to restore writes no line. The line is written only
                // when a snapshot existed or the work took at least StartupRestoreNoticeMs.
                if (hadSnapshot || elapsedMs >= StartupRestoreNoticeMs)
                {
                    AppLog.Write("startup_restore done elapsed_ms=" + elapsedMs.ToString(CultureInfo.InvariantCulture) + " snapshot=" + (hadSnapshot ? "yes" : "no"),
                        "startup_restore status=done elapsed_ms=" + elapsedMs.ToString(CultureInfo.InvariantCulture) + " snapshot=" + (hadSnapshot ? "1" : "0"));
                }
                // Posted to the UI thread only when the window is already visible. The callee
                // returns at once unless the failure flag is set.
                if (_windowShown)
                {
                    OnUi(delegate
                    {
                        ShowNetworkRestoreFailureOnce();
                    });
                }
            });
        }

        /// <summary>
        /// Any exception while reading the route store counts as "snapshot present", so a broken
        /// store still leads to a restore attempt instead of being silently skipped.
        /// </summary>
        private bool SafeHasPendingSnapshot()
        {
            try
            {
                return _routes.HasPendingSnapshot;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Does nothing unless the route store holds a backup. Failures go to the log and to
        /// _networkRestoreFailed, and are never rethrown, so the caller's finally block and timing
        /// log still run.
        /// </summary>
        private void RestoreNetworkAfterCrash()
        {
            try
            {
                if (!_routes.HasPendingSnapshot) { return; }
                AppLog.Write("route_backup found, restoring network settings");
                // The route store gets both timeout values as they stand, and its result decides
                // success. Warnings are logged below whatever the outcome.
                RestoreResult result = _routes.RestoreFromBackupIfAny(RouteToolTimeoutMs, 20000);
                foreach (string w in _routes.Warnings)
                {
                    AppLog.Write("route_restore_warning " + w);
                }
                // Warnings alone do not count as failure. Only an unsuccessful result sets the
                // flag that produces the user notice.
                if (!result.Success)
                {
                    AppLog.Write("route_restore_fail " + result.ErrorSummary);
                    _networkRestoreFailed = true;
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("route_restore_fail " + ex.GetType().Name + ": " + ex.Message);
                _networkRestoreFailed = true;
            }
        }

        /// <summary>
        /// Stops tunnel processes left over from an earlier session. Exceptions are logged and
        /// swallowed, so the network restore that follows still runs.
        /// </summary>
        private void StopOrphanedTunAtStart()
        {
            try
            {
                TunOrphanStopResult result = TunProcess.StopOwnedOrphans(TunExePath);
                // Writes a line only when something was found or the process listing failed, so a
                // clean start stays quiet.
                if (result.OwnedCount > 0 || result.InventoryFailed)
                {
                    AppLog.Write("tun_orphan_start " + result.Summary());
                }
                // The adapter inventory is logged whenever a cleanup result is attached, even when
                // no processes were stopped.
                LegacyTunCleanupResult cleanup = result.AdapterCleanup;
                if (cleanup != null)
                {
                    AppLog.Write("tun_adapter inventory=" + (cleanup.InventoryAvailable ? "ok" : "failed")
                        + " wintun=" + cleanup.WintunAdapters.ToString(CultureInfo.InvariantCulture)
                        + " owned_shape=" + cleanup.StrictOwnedShape.ToString(CultureInfo.InvariantCulture)
                        + " marker=" + cleanup.MarkerState);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("tun_orphan_start_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private bool HasDeviceId
        {
            // Based only on DeviceId.IsUsable. ApplyDeviceId stores an empty string for null, so
            // this property never sees a null id set through that method.
            get { return DeviceId.IsUsable(_deviceId); }
        }

        /// <summary>
        /// Pipes the shared PayFunnel trace into telemetry. Passing null
        /// clears the sink.
        /// </summary>
        internal static void WirePayFunnel(TelemetryClient telemetry)
        {
            // Replaces the static sender for the whole process, not for this window. Each funnel
            // event is passed to Track with the same type, level, message and data.
            PayFunnel.Sender = (telemetry == null)
                ? null
                : new PayFunnel.EventSink(delegate(string type, string level,
                      string message, Dictionary<string, string> data)
                  {
                      telemetry.Track(type, level, message, data);
                  });
        }

        internal static void SeedAttributionHwid(AttributionCoordinator attribution, string deviceId)
        {
            // Leaves any hwid already on the coordinator unchanged when the candidate id is
            // unusable or there is no coordinator.
            if (attribution == null || !DeviceId.IsUsable(deviceId)) { return; }
            attribution.DeviceHwid = deviceId;
        }

        /// <summary>
        /// Pushes one id to every client this form holds, so requests from all of them carry the
        /// same device id. Null is stored as an empty string. The optional clients are skipped when
        /// absent. OnLocationsDeviceIdReady runs last, after each client already has the new id.
        /// </summary>
        private void ApplyDeviceId(string deviceId)
        {
            _deviceId = deviceId ?? string.Empty;
            _api.DeviceId = _deviceId;
            _billing.DeviceId = _deviceId;
            _auth.DeviceId = _deviceId;
            _chat.DeviceId = _deviceId;
            _quest.DeviceId = _deviceId;
            _referral.DeviceId = _deviceId;
            _subscription.DeviceId = _deviceId;
            if (_bypassListApi != null) { _bypassListApi.DeviceId = _deviceId; }
            if (_attribution != null) { _attribution.DeviceHwid = _deviceId; }
            if (_telemetry != null) { _telemetry.DeviceId = _deviceId; }
            if (_pulse != null) { _pulse.DeviceId = _deviceId; }
            OnLocationsDeviceIdReady();
        }

        private PulseSnapshot BuildPulseSnapshot()
        {
            DateTime now = DateTime.UtcNow;
            // Connected stays Connected. Connecting and Disconnecting are both reported as
            // Connecting, and every other state, Error included, becomes Idle.
            PulseState state = (_state == ConnectionState.Connected)
                ? PulseState.Connected
                : ((_state == ConnectionState.Connecting || _state == ConnectionState.Disconnecting)
                    ? PulseState.Connecting
                    : PulseState.Idle);
            // The access key in use is the manual subscription URL when one
            // is set, otherwise the signed-in account's subscription. Only
            // its fingerprint is reported.
            string keyUrl = SafeManualSubUrl();
            string accountSub = _account == null ? null : _account.SubUrl;
            string keyValue;
            KeySource keySource;
            if (!string.IsNullOrEmpty(keyUrl))
            {
                keyValue = keyUrl;
                keySource = KeySource.Manual;
            }
            else if (!string.IsNullOrEmpty(accountSub))
            {
                keyValue = accountSub;
                keySource = KeySource.Server;
            }
            else
            {
                keyValue = string.Empty;
                keySource = KeySource.None;
            }
            // The casts truncate toward zero, so 90.7 seconds becomes 90. Session byte counters
            // are fixed at zero in this snapshot.
            return new PulseSnapshot
            {
                State = state,
                SinceSeconds = (int)(now - _stateSince).TotalSeconds,
                UptimeSeconds = (int)(now - _startedAt).TotalSeconds,
                LaunchSeq = _launchSeq,
                Node = _activeProfile == null ? null : _activeProfile.Host,
                SessionUpBytes = 0,
                SessionDownBytes = 0,
                KeyFingerprint = HeartbeatClient.AccessKeyFingerprint(keyValue),
                KeySource = keySource
            };
        }

        // Both accessors degrade to "nothing saved" when the setting cannot
        // be read.
        private static string SafeManualSubUrl()
        {
            try { return AppSettings.SubscriptionUrl; }
            catch (Exception) { return null; }
        }

        private static bool SafeAutoConnectEnabled()
        {
            // Returning false on a read failure means a broken setting never starts a connection
            // by itself.
            try { return AppSettings.AutoConnectEnabled; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Consume the update relaunch mark. If it was set and is fresh,
        /// auto-connect is armed for this launch. A failed read or clear
        /// means no resume, and the user connects manually.
        /// </summary>
        private static bool ConsumeUpdateResumeMark()
        {
            DateTime mark;
            try { mark = AppSettings.ResumeAfterUpdateMark; }
            catch (Exception) { return false; }
            // DateTime.MinValue is the "no mark" value, and it is also what the mark is reset to
            // below.
            if (mark == DateTime.MinValue) { return false; }
            // The mark is cleared before its freshness is checked, so a stale mark is used up too.
            // If clearing fails, this launch does not resume.
            try { AppSettings.ResumeAfterUpdateMark = DateTime.MinValue; }
            catch (Exception ex)
            {
                AppLog.Write("update_resume_mark_clear_fail " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
            return UpdateResumePolicy.ShouldResume(mark, DateTime.UtcNow);
        }

        private void ResolveDeviceIdAsync(Action onReady)
        {
            // In preview, onReady is never called.
            if (_demo) { return; } // the preview never resolves a device id
            if (HasDeviceId)
            {
                // When an id already exists, onReady runs at once on the calling thread and no
                // worker is queued.
                if (onReady != null) { onReady(); }
                return;
            }
            // _deviceIdResolution records onReady. When Begin returns false, no new worker is
            // started, and the waiter is released by the Complete call of the resolution that is
            // already running.
            if (!_deviceIdResolution.Begin(onReady)) { return; }
            // Captured now so that a failure arriving after the connect epoch has moved on does
            // not show an error card for a superseded attempt.
            int resolutionEpoch = _connectEpoch;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string resolved = null;
                int hwidStart = Environment.TickCount;
                try { resolved = DeviceIdCache.Resolve(12000); }
                catch (Exception ex) { AppLog.Write("hwid_resolve_error " + ex.GetType().Name); }
                // The elapsed time and the success flag are logged on the worker, before any UI
                // work, so a stalled UI thread still leaves the resolution outcome in the log.
                AppLog.Write(DeviceIdResolution.ResolvedLine(
                    Environment.TickCount - hwidStart, resolved != null));
                // One watch covers the whole apply on the UI thread; every
                // exit below disarms it through stall.Done().
                UiStallWatch stall = new UiStallWatch("hwid_apply", AppLog.Write);
                OnUi(delegate
                {
                    stall.Enter();
                    try
                    {
                        // Complete hands back every waiter collected since Begin and ends the
                        // in-flight resolution, on failure as well as on success.
                        Action[] waiters = _deviceIdResolution.Complete(resolved != null);
                        if (resolved == null)
                        {
                            // Native exception and timeout both surface here as fail.
                            AppLog.Write("hwid_resolve_fail");
                            // A pending connect intent decides staleness before the epoch captured
                            // at the start of resolution. The intent is cleared in both outcomes,
                            // so it can't affect a later resolution.
                            int? connectIntent = _hwidConnectIntentEpoch;
                            _hwidConnectIntentEpoch = null;
                            if (connectIntent.HasValue ? !IsStale(connectIntent.Value) : !IsStale(resolutionEpoch))
                            {
                                ShowDeviceIdFailure();
                            }
                            // On failure the waiters are dropped without running. Only a later
                            // successful resolution can serve new callers.
                            return;
                        }
                        ApplyDeviceId(resolved);
                        _hwidConnectIntentEpoch = null;
                        string gatherReport = DeviceId.LastGatherReport;
                        AppLog.Write(gatherReport.Length > 0 ? "hwid_ready " + gatherReport : "hwid_ready");
                        // The account refresh starts before the waiters run, and each waiter runs
                        // on the UI thread with the id already applied.
                        RefreshAccountAsync();
                        foreach (Action waiting in waiters) { waiting(); }
                    }
                    finally
                    {
                        stall.Done();
                    }
                });
                // Armed only after the apply is queued, so a slow message pump
                // does not look like a hang. A torn-down form drops the apply,
                // so the watch is not armed then.
                if (!IsDisposed && !Disposing) { stall.Watch(UiStallWatch.DefaultCapMs); }
            });
        }

        /// <summary>
        /// Clears the error-card flags and the remembered manual key before a new error is shown,
        /// so buttons from the previous error don't carry over.
        /// </summary>
        private void ResetErrorCardButtons()
        {
            _errorNeedsSubscription = false;
            _errorDeviceLimit = false;
            _errorSupport = false;
            _errorChoosePlan = false;
            _errorManualKeyDead = false;
            _errorManualKeyDeadKey = null;
            _errorLocalCause = false;
        }

        /// <summary>
        /// HWID is not ready. Surface it as its own failure instead of letting a
        /// later call report it as a different problem.
        /// </summary>
        private void ShowDeviceIdFailure()
        {
            // Flags and headline are set before SetState is called, so the Error state is entered
            // with this card's content in place.
            ResetErrorCardButtons();
            _errorHeadline = "Не удалось определить устройство";
            SetState(ConnectionState.Error,
                "Sylevik не смогла прочитать идентификатор этого компьютера. "
                + "Нажмите «Повторить»; если не помогает — пришлите журнал в поддержку.");
        }

        /// <summary>
        /// The startup network restore failed earlier. Tell the user once.
        /// </summary>
        private void ShowNetworkRestoreFailureOnce()
        {
            if (!_networkRestoreFailed) { return; }
            // The flag is cleared before the modal notice opens. A second call made while the
            // dialog is pumping messages therefore finds it false and shows nothing.
            _networkRestoreFailed = false;
            ShowNotice(LineIcons.Glyph.TriangleAlert, GlyphTone.Warn,
                "Сеть после прошлого сеанса не вернулась",
                "Прошлый сеанс завершился нештатно, и вернуть сетевые настройки этого компьютера не "
                + "удалось. Если сайты не открываются — помогает перезагрузка. Sylevik попробует вернуть "
                + "их ещё раз при следующем запуске.");
        }

        // The actual dialog lives in NoticeDialog; it is parented to the window.
        private void ShowNotice(LineIcons.Glyph glyph, GlyphTone tone, string title, string text)
        {
            // The dialog is disposed as soon as ShowDialogShell returns.
            using (NoticeDialog notice = NoticeDialog.Message(glyph, tone, title, text))
            {
                ShowDialogShell(notice);
            }
        }

        /// <summary>
        /// For a notice that asks a question. Returns the dialog's answer.
        /// </summary>
        private int AskNotice(NoticeDialog dialog)
        {
            // Takes ownership of the caller's dialog and disposes it after the answer is read, so
            // the caller must not touch the dialog afterwards.
            using (dialog)
            {
                ShowDialogShell(dialog);
                return dialog.Answer;
            }
        }

        // Warns when the computer clock is broken, which can make a paid
        // subscription look expired. The clock form offers a repair.
        private void ShowClockWarningOnce()
        {
            ClockCheck check;
            try
            {
                // If the inspection itself fails, only a log line is written and no warning is
                // shown.
                check = ClockHealth.Inspect();
            }
            catch (Exception ex)
            {
                AppLog.Write("clock_check_fail " + ex.GetType().Name + ": " + ex.Message);
                return;
            }
            if (!check.Broken) { return; }
            // Timestamps use the round-trip "o" format with the invariant culture, so local and
            // reference times compare exactly in the log.
            AppLog.Write("clock_broken " + check.Verdict.ToString()
                + " local=" + check.LocalNowUtc.ToString("o", CultureInfo.InvariantCulture)
                + " reference=" + check.ReferenceUtc.ToString("o", CultureInfo.InvariantCulture));
            using (ClockForm notice = new ClockForm(check, null))
            {
                // Modal over this window. The account refresh happens only when the clock form
                // reports a repair.
                notice.ShowDialog(this);
                if (notice.Repaired)
                {
                    // With the clock fixed, re-check the account.
                    AppLog.Write("clock_repaired, refreshing account");
                    RefreshAccountAsync();
                }
            }
        }

        internal static async Task EmergencyCleanupAsync()
        {
            // Clearing the static instance first makes a second or concurrent emergency call
            // return at once instead of tearing down the same form twice.
            MainForm form = _liveInstance;
            if (form == null) { return; }
            _liveInstance = null;
            form._teardownActive = true;
            // The teardown flag and epoch advance come before any cleanup, so work already in
            // flight can see it is stale.
            form.AdvanceConnectEpoch(true);
            try
            {
                if (form._trayIcon != null)
                {
                    // The icon is hidden before it is disposed. Any failure here is ignored so
                    // that it can't block the session cleanup.
                    form._trayIcon.Visible = false;
                    form._trayIcon.Dispose();
                }
            }
            catch (Exception)
            {
                // best effort: the session cleanup below matters more
            }
            // ConfigureAwait(false) means the rest of this method does not need the UI thread to
            // resume.
            await form.QueueSessionCleanup(TunStopReasonCrash, true, true, 0).ConfigureAwait(false);
        }

        internal static MainForm CreateForPreview(string demoState)
        {
            // Each Take helper receives demoState by reference and can rewrite it, so their order
            // decides what ApplyDemoState and ApplyLocationPreview finally receive.
            PreviewShrink = TakePreviewShrink(ref demoState);
            bool questPreview = TakePreviewQuest(ref demoState);
            string previewDialog = TakePreviewDialog(ref demoState);
            // A null telemetry client means clicks and screens in preview reach only the local
            // log. The id is a hash of a fixed string, so every preview uses the same identifier.
            MainForm form = new MainForm((TelemetryClient)null, DeviceId.Hash("sylevik-ui-preview"), true);
            form._previewDialog = previewDialog;
            if (questPreview)
            {
                form._questTab = true;
                form._questTabTitle = "Дни за друзей";
                form._questDotPreview = true;
                form.UpdateSideNav();
            }
            form.ApplyDemoState(demoState);
            form.ApplyTelegramPreviewDocument();
            form.ApplyServerDocPreviewDocuments();
            form.ApplyLocationPreview(demoState);
            return form;
        }

        internal static MainForm CreateForSectionPreview(string section)
        {
            // Null is treated as empty, then trimmed and lowercased. For example, " Quest:intro "
            // becomes "quest:intro", and that section gets the "active+quest" demo state; any
            // other section gets "active".
            string normalized = (section ?? string.Empty).Trim().ToLowerInvariant();
            MainForm form = CreateForPreview(normalized.StartsWith("quest", StringComparison.Ordinal) ? "active+quest" : "active");
            form._demoSection = normalized;
            return form;
        }

        private void EmbedDemoSection(string name)
        {
            string variant = string.Empty;
            // Splits at the first colon only. "pc:arm" gives name "pc" and variant "arm", which
            // turns into the preview key "pc-arm"; "pc:a:b" keeps "a:b" as the variant.
            int colon = name.IndexOf(':');
            if (colon >= 0)
            {
                variant = name.Substring(colon + 1);
                name = name.Substring(0, colon);
            }
            // PrepareColumn runs before any section form is created and is matched by TakeColumn
            // on both the known and the unknown path, so the two calls stay paired.
            SectionFit.PrepareColumn(SectionFit.ColumnFor(this));
            Form section;
            string navName;
            switch (name)
            {
                case "profile":
                    section = ProfileForm.CreateForPreview(variant);
                    navName = "profile";
                    break;
                case "payment":
                case "plans":
                    section = PaymentForm.CreateForPreview(variant);
                    navName = "plans";
                    break;
                case "notices":
                case "bell":
                    section = NoticesForm.CreateForPreview(variant);
                    navName = "notices";
                    break;
                case "adddevice":
                case "add_device":
                    section = AddDeviceForm.CreateForPreview(variant);
                    navName = "add_device";
                    break;
                case "phone":
                    section = PhoneForm.CreateForPreview(variant);
                    navName = "phone";
                    break;
                case "tv":
                    section = InstallPartForm.CreateForPreview("tv");
                    navName = "tv";
                    break;
                case "pc":
                    section = InstallPartForm.CreateForPreview("pc" + (variant.Length > 0 ? "-" + variant : string.Empty));
                    navName = "pc";
                    break;
                case "mac":
                    section = InstallPartForm.CreateForPreview("mac" + (variant.Length > 0 ? "-" + variant : string.Empty));
                    navName = "mac";
                    break;
                case "quest":
                    section = QuestForm.CreateForPreview(variant);
                    navName = "quest";
                    break;
                case "tg":
                case "telegram":
                    section = TelegramProxyForm.CreateForPreview(variant);
                    navName = "tg";
                    break;
                case "device2":
                    section = ServerDocForm.CreateForPreview("device2", variant);
                    navName = "device2";
                    break;
                case "site":
                    section = ServerDocForm.CreateForPreview("site", variant);
                    navName = "site";
                    break;
                case "location":
                    // When the live picker has an empty catalog, the preview falls back to the
                    // built-in sample model so the section is not blank.
                    LocationPickerModel model = LocationPickerModelNow();
                    section = LocationForm.CreateForPreview(variant, model.Catalog.IsEmpty ? LocationForm.PreviewModel(null) : model);
                    navName = "location";
                    break;
                case "support":
                case "chat":
                    section = ChatForm.CreateForPreview(variant);
                    navName = "support";
                    break;
                case "login":
                case "auth":
                    section = AuthForm.CreateForPreview(variant);
                    navName = "auth";
                    break;
                case "billing":
                    section = BillingForm.CreateForPreview(variant);
                    navName = "billing";
                    break;
                case "legal":
                case "docs":
                    section = LegalForm.CreateForPreview(variant);
                    navName = "legal";
                    break;
                case "settings":
                    section = SettingsForm.CreateForPreview(variant);
                    navName = "settings";
                    break;
                case "bypass":
                    section = BypassForm.CreateForPreview(variant);
                    navName = "bypass";
                    break;
                case "devices":
                    section = DevicesForm.CreateForPreview(variant);
                    navName = "devices";
                    break;
                case "history":
                case "payments":
                    section = PaymentsHistoryForm.CreateForPreview(variant);
                    navName = "payments";
                    break;
                case "logs":
                    // The logs section ignores the variant and is built directly rather than
                    // through a preview factory.
                    section = new LogsForm();
                    navName = "logs";
                    break;
                default:
                    // An unknown name attaches nothing and returns after releasing the column.
                    SectionFit.TakeColumn();
                    return;
            }
            SectionFit.TakeColumn();
            // Several aliases share one navigation key, for example "payment" and "plans". If
            // navigation refuses that key, the section that was built is disposed instead of
            // attached.
            if (_nav.Enter(navName))
            {
                AttachSection(section, null);
                return;
            }
            section.Dispose();
        }

        private void BuildUi()
        {
            Text = "Sylevik";
            StartPosition = FormStartPosition.CenterScreen;
            Rectangle workArea;
            float scale;
            HomeWorkArea(out workArea, out scale);
            int clientWidth = HomeClientWidth(workArea.Width, scale);
            int stageWidth = StageWidthFor(clientWidth);
            // The grid is sized from the work-area height, the DPI scale and a ceiling derived
            // from the stage width. In preview, a shrink value taken from the demo state replaces
            // this result.
            _grid = GridFor(WindowFit.MainShrink(640, workArea.Height, scale, MainShrinkCeilingFor(stageWidth)), stageWidth);
            if (_demo && PreviewShrink.HasValue)
            {
                _grid = GridFor(PreviewShrink.Value, stageWidth);
            }
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            // The height comes from the grid chosen above, so the grid must be settled before this
            // line.
            ClientSize = new Size(clientWidth, HomeWindowHeight(_grid));
            BackColor = Brand.Bg;
            Padding = new Padding(1);
            Icon = LoadAppIcon();
            _content = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_content);
            _sectionPanel = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Brand.Bg, Visible = false };
            Controls.Add(_sectionPanel);
            KeyPreview = true;
            _titleBar = new TitleBar { Text = string.Empty, ShowLogo = false, ShowDivider = false, BackColor = Brand.Bg };
            _titleBar.MinimizeRequested += delegate { WindowState = FormWindowState.Minimized; };
            _titleBar.BadgeClicked += delegate { OnUpdateBadgeClicked(); };
            // Closing from the custom title bar hides the window to the tray rather than closing
            // the form.
            _titleBar.CloseRequested += delegate { HideToTray(); };
            Controls.Add(_titleBar);
            BuildBroadcastBar();
            BuildSideNav(clientWidth);
            BuildHeroCard();
            BuildTray();
            BuildTimers();
            FormClosing += OnFormClosing;
            Resize += delegate { OnWindowBackOnScreen(); };
            VisibleChanged += delegate { OnWindowBackOnScreen(); };
            // Saved settings, notices and broadcasts are loaded only outside preview. In preview
            // that state comes from the demo data instead.
            if (!_demo)
            {
                _accountEmail = ReadAccountEmail();
                _selectedMode = ReadTrafficMode();
                _activeMode = _selectedMode;
                _fallbackNoticeReason = ReadFallbackNoticeShownFor();
                InitTrialNotices();
                InitServiceNotices();
                InitBroadcasts();
            }
            // The window always opens in the Disconnected state. The mode line, plan strip, bell
            // and counters are then drawn from whatever state was loaded.
            SetState(ConnectionState.Disconnected, "Отключено");
            UpdateModeLine();
            UpdatePlanStrip();
            UpdateBell();
            UpdateCounters();
        }

        private void OnAndroidPromoClick(string screen)
        {
            // The click is recorded before the section opens, so the log still shows the press if
            // opening fails.
            NoteUiClick("home_android_promo", screen);
            OpenAddDevice();
        }

        // ---------------------------------------------------------------
        // UI click telemetry
        // ---------------------------------------------------------------

        /// <summary>
        /// Fires once per button press, so the click path can be
        /// reconstructed when a user reports "I pressed X and nothing
        /// happened".
        /// </summary>
        private void NoteUiClick(string button, string screen) { NoteUiClick(button, screen, null); }
        /// <summary>
        /// Writes to the local log even when there is no telemetry client. The map uses ordinal
        /// keys, and extra fields can't overwrite "button" or "screen".
        /// </summary>
        private void NoteUiClick(string button, string screen, Dictionary<string, string> extra)
        {
            // Local trace first, then telemetry.
            AppLog.Write("ui_click " + button + " screen=" + screen);
            if (_telemetry == null) { return; }
            var data = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "button", button },
                { "screen", screen }
            };
            if (extra != null)
            {
                foreach (KeyValuePair<string, string> kv in extra)
                {
                    // The first value for a key wins: a "screen" entry in extra is ignored here,
                    // unlike in NoteUiScreen.
                    if (!data.ContainsKey(kv.Key)) { data[kv.Key] = kv.Value; }
                }
            }
            _telemetry.Track("ui_click", "info", button, data);
        }

        private void NoteUiScreen(string screen) { NoteUiScreen(screen, null); }
        private void NoteUiScreen(string screen, Dictionary<string, string> extra)
        {
            AppLog.Write("ui_screen " + screen);
            if (_telemetry == null) { return; }
            var data = new Dictionary<string, string> { { "screen", screen } };
            // Here extra fields are allowed to overwrite "screen", which is the reverse of the
            // click path.
            if (extra != null) { foreach (var kv in extra) { data[kv.Key] = kv.Value; } }
            _telemetry.Track("ui_screen", "info", screen, data);
        }

        // Tags a click with the current quest campaign's id and revision.
        private Dictionary<string, string> QuestEventFields()
        {
            QuestCampaign campaign = _questSnapshot == null ? null : _questSnapshot.Campaign;
            // Returns null when there is no quest snapshot or campaign, which callers can pass
            // straight through as "no extra fields".
            if (campaign == null) { return null; }
            return new Dictionary<string, string>
            {
                { "questId", campaign.Id ?? string.Empty },
                { "rev", campaign.Rev.ToString(CultureInfo.InvariantCulture) }
            };
        }
        private void UpdateBell()
        {
            // Does nothing in preview or before the bell and content store exist. The read marks
            // are reloaded on each call, so a mark written elsewhere is picked up on the next
            // update.
            if (_bellButton == null || _contentStore == null || _demo) { return; }
            HashSet<string> marks = ContentMarks.Load();
            int unread = _contentStore.UnreadCount(marks);
            _bellButton.Count = unread;
            // Red only for an unread critical notice.
            _bellButton.Critical = _contentStore.HasCriticalUnread(marks);
            if (_bellTip != null)
            {
                // With 3 unread items the tooltip shows the count 3. With none it shows only the
                // plain label.
                _bellTip.SetToolTip(_bellButton, unread > 0
                    ? "Уведомления: новых " + unread.ToString(CultureInfo.InvariantCulture)
                    : "Уведомления");
            }
        }

        // A no-op when the cache already produced an envelope; otherwise one
        // fetch, so the bell is not empty until the next restart.
        private void FetchContentIfCacheEmpty()
        {
            if (_contentStore == null || _contentStore.Envelope != null) { return; }
            // The cached token is passed as it stands, and the store reports its result through
            // OnContentChanged.
            _contentStore.RefreshAsync(CachedToken(), false);
        }

        // RefreshAsync's callback may fire on a worker thread.
        private void OnContentChanged(object sender, EventArgs e)
        {
            // Every view update is marshalled to the UI thread. Open section forms are notified
            // only while they are alive and not disposed.
            OnUi(delegate
            {
                UpdateBell();
                if (_installPartForm != null && !_installPartForm.IsDisposed)
                {
                    _installPartForm.ContentUpdated();
                }
                if (_noticesForm != null && !_noticesForm.IsDisposed)
                {
                    _noticesForm.ContentUpdated();
                }
                OnTelegramContentChanged();
                // The same envelope also carries the broadcast notices; show
                // new ones now.
                RefreshBroadcastViews();
                OnServerDocContentChanged();
            });
        }
    }
}
