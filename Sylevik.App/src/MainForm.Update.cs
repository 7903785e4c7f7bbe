/*
 * Checks for newer releases, tracks an update notice and badge, asks about or silently starts an
 * install, and downloads the installer with resumable retries. QueueUpdateCheck runs
 * CheckUpdateWorker on a thread-pool thread, with an Interlocked flag so only one check runs at a
 * time. UI work is marshalled back through OnUi. The notice (_pendingUpdate, _updateNoticeVersion)
 * is mirrored to AppSettings so it survives restarts. OfferUpdate opens _installGuard per version
 * and closes it again unless OfferUpdateBody handed the work to a background download.
 * ShowConnectionLost resets per-session fields when the tunnel drops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Clock;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App {
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost {
        /// <summary>
        /// Puts the form into the error state after a tunnel failure. A null diagnosis falls back
        /// to generic retry text, and _errorFix keeps the diagnosis (possibly null) for the error
        /// card. The session fields are cleared so that leftovers from the dead session do not
        /// carry into the next connect.
        /// </summary>
        private void ShowConnectionLost(TunnelDiagnosis diagnosis) {
            ResetErrorCardButtons();
            _errorFix = diagnosis;
            _errorHeadline = diagnosis == null ? "Соединение прервано" : diagnosis.Headline;
            SetState(ConnectionState.Error, diagnosis == null ? "Фоновая часть Sylevik остановилась — обычно помогает повтор." : diagnosis.Short + ".");
            _nodeName = null;
            _sessionDialAddress = null;
            _sessionOwnedProbeAllowed = true;
            _modeFallbackReason = null;
            _modeFallbackDiagnosis = null;
            _modeCaveat = null;
            // Сессия упала — дальше показываем то, что будет при повторном подключении.
            _activeMode = _selectedMode;
            UpdateModeLine();
            // The balloon is shown only when the window is hidden or minimized, because otherwise
            // the error card is already on screen. Its time is stamped in _trayServiceBalloonTick
            // just before showing.
            if (_trayIcon != null && (!Visible || WindowState == FormWindowState.Minimized)) {
                _trayServiceBalloonTick = Environment.TickCount;
                _trayIcon.ShowBalloonTip(5000, _errorHeadline, diagnosis == null ? "Фоновая часть Sylevik остановилась — обычно помогает повтор." : diagnosis.Short + ".", ToolTipIcon.Warning);
            }
        }

        /// <summary>
        /// Runs on a pool thread queued by QueueUpdateCheck, so every UI touch goes through OnUi.
        /// The manifest comes from the signed channel when release trust is configured, and from
        /// the plain manifest endpoint otherwise. The manifest is then classified against the
        /// built-in version. Both catch blocks report the failure and show the failure notice only
        /// for user-initiated checks.
        /// </summary>
        private void CheckUpdateWorker(string source, bool userAsked) {
            try {
                bool signedLeftMachine;
                UpdateManifest manifest = CheckSignedUpdate(out signedLeftMachine);
                // With release trust configured, a null signed result ends the check here: there
                // is no fallback to the unsigned endpoint. signedLeftMachine tells the startup
                // note whether the request actually reached the network.
                if (ReleaseTrust.Production.IsConfigured) {
                    if (manifest == null) {
                        OnUi(delegate {
                            NoteStartupUpdateCheckFailed(signedLeftMachine);
                        });
                        if (userAsked) {
                            ShowUpdateCheckFailed();
                        }
                        return;
                    }
                } else {
                    // Used only when no release trust is configured; any exception thrown here
                    // lands in the catch blocks below.
                    manifest = _api.GetUpdateManifest("legacy", AppSettings.Arch, "stable");
                }
                // The manifest version, or null when there is no manifest, is compared with the
                // compiled-in current version.
                UpdateCheckOutcome outcome = UpdateNoticePolicy.Classify("1.4.132", manifest == null ? null : manifest.Version);
                // EffectiveSource is computed before _updateFirstCheckDone is updated below, so it
                // sees the flag as it stood before this check.
                string effectiveSource = UpdateCheckSchedule.EffectiveSource(source, _updateFirstCheckDone, userAsked);
                if (outcome != UpdateCheckOutcome.NoManifest) {
                    // Результат показали — дальше проверка уже не «первая».
                    _updateFirstCheckDone = true;
                }
                if (outcome == UpdateCheckOutcome.NoManifest) {
                    AppLog.Write("update_check: no manifest (source=" + source + ")");
                    OnUi(delegate {
                        NoteStartupUpdateCheckFailed();
                    });
                    if (userAsked) {
                        ShowUpdateCheckFailed();
                    }
                    return;
                }
                if (outcome == UpdateCheckOutcome.UpToDate) {
                    OnUi(delegate {
                        ClearUpdateNotice();
                        if (userAsked) {
                            Sylevik.App.Ui.Toast.Show(this, "У вас уже последняя версия — 1.4.132.", null, null);
                        }
                    });
                    return;
                }
                AppLog.Write("update available: " + manifest.Version + " (source=" + source + " effective=" + effectiveSource + ")");
                // A dialog is offered when the user asked, when the update is mandatory, or when
                // this version is not the one stored as skipped. For example, if the user skipped
                // a version and a background check finds that same non-mandatory version, only the
                // notice and badge are registered.
                bool offer = userAsked || manifest.Mandatory || manifest.Version != AppSettings.SkippedUpdateVersion;
                OnUi(delegate {
                    RegisterUpdateNotice(manifest, effectiveSource);
                    if (offer) {
                        OfferUpdate(manifest, effectiveSource, userAsked);
                    }
                });
            } catch (ApiException e) {
                // ApiException and every other exception are handled the same way; failures are
                // tracked for telemetry and noted on the startup screen.
                ReportUpdateCheckFailure(e);
                if (userAsked) {
                    ShowUpdateCheckFailed();
                }
            } catch (Exception e) {
                ReportUpdateCheckFailure(e);
                if (userAsked) {
                    ShowUpdateCheckFailed();
                }
            }
        }


        /// <summary>
        /// Records the failure (deduplicated) on the calling thread, then updates the startup note
        /// on the UI thread.
        /// </summary>
        private void ReportUpdateCheckFailure(Exception error) {
            bool leftMachine = TrackUpdateCheckFailure(error);
            OnUi(delegate {
                NoteStartupUpdateCheckFailed(leftMachine);
            });
        }


        /// <summary>
        /// Turns the exception into a wire string that includes whether a real uplink is up. Each
        /// distinct string is sent to telemetry at most once, and at most 16 distinct strings are
        /// sent per set. The lock is needed because both the pool-thread worker and the signed
        /// check call this. The return value tells whether the request left the machine.
        /// </summary>
        private bool TrackUpdateCheckFailure(Exception error) {
            string wire = UpdateCheckFailure.Wire(error, SafeUplinkUp());
            lock (_updateCheckFailReported) {
                // Count is checked before Add, so once 16 strings are stored, new strings are
                // neither added nor sent. A repeated string makes Add return false and is not sent
                // again.
                if (_updateCheckFailReported.Count < 16 && _updateCheckFailReported.Add(wire)) {
                    _telemetry.Track("update_check_fail", "warning", wire, null, null);
                }
            }
            return UpdateCheckFailure.RequestLeftMachine(error);
        }


        /// <summary>
        /// Any exception from the uplink probe counts as "down", so building the failure wire
        /// string never throws.
        /// </summary>
        private static bool SafeUplinkUp() {
            try {
                return UplinkAvailability.IsRealUplinkUp();
            } catch (Exception) {
                return false;
            }
        }

        private void ShowUpdateCheckFailed() {
            OnUi(delegate {
                ShowNotice(LineIcons.Glyph.CloudOff, GlyphTone.Warn, "Не удалось связаться с сервером", "Проверьте интернет и повторите.");
            });
        }

        /// <summary>
        /// Restores the notice at startup from the persisted version. If the settings read fails,
        /// nothing is shown. A version that ShouldShow accepts against the current build becomes
        /// the notice, is trimmed, and is reported with source "startup". A non-empty stored
        /// version that is rejected is cleared, so stale state does not stay in settings.
        /// </summary>
        private void LoadUpdateNotice() {
            string seen = null;
            try {
                seen = AppSettings.UpdateNoticeSeenVersion;
            } catch (Exception e) {
                AppLog.Write("update_notice_read_fail " + e.GetType().Name + ": " + e.Message);
                return;
            }
            if (UpdateNoticePolicy.ShouldShow("1.4.132", seen)) {
                _updateNoticeVersion = seen.Trim();
                UpdateNoticeBadge();
                ReportUpdatePromptShown(_updateNoticeVersion, false, "startup");
                return;
            }
            if (!string.IsNullOrEmpty(seen)) {
                ClearUpdateNotice();
            }
        }

        /// <summary>
        /// Resets both the in-memory and the persisted notice. A failure to persist is only logged;
        /// the badge is still refreshed to match the in-memory state.
        /// </summary>
        private void ClearUpdateNotice() {
            _pendingUpdate = null;
            _updateNoticeVersion = null;
            try {
                AppSettings.UpdateNoticeSeenVersion = null;
                AppSettings.UpdateNoticeShownCount = 0;
            } catch (Exception e) {
                AppLog.Write("update_notice_clear_fail " + e.GetType().Name + ": " + e.Message);
            }
            UpdateNoticeBadge();
        }

        /// <summary>
        /// Merge decides which version the notice should point at. Only when that result changes is
        /// it persisted and the shown count reset to 0, so the count is kept per noticed version.
        /// The prompt report is deduplicated by ReportUpdatePromptShown.
        /// </summary>
        private void RegisterUpdateNotice(UpdateManifest manifest, string source) {
            _pendingUpdate = manifest;
            string noticed = UpdateNoticePolicy.Merge("1.4.132", _updateNoticeVersion, manifest.Version);
            if (!string.Equals(noticed, _updateNoticeVersion, StringComparison.Ordinal)) {
                _updateNoticeVersion = noticed;
                try {
                    AppSettings.UpdateNoticeSeenVersion = noticed;
                    AppSettings.UpdateNoticeShownCount = 0;
                } catch (Exception e) {
                    AppLog.Write("update_notice_save_fail " + e.GetType().Name + ": " + e.Message);
                }
            }
            UpdateNoticeBadge();
            ReportUpdatePromptShown(manifest.Version, manifest.Mandatory, source);
        }

        /// <summary>
        /// Does nothing until the side navigation exists. Otherwise the badge text is derived from
        /// the noticed version and the downloading flag, and the promo slot and settings row are
        /// refreshed with it.
        /// </summary>
        private void UpdateNoticeBadge() {
            if (_sideNav == null) {
                return;
            }
            _sideNav.SetUpdateBadge(UpdateMenuPolicy.BadgeText(_updateNoticeVersion, UpdateDownloading()));
            UpdatePromoSlot();
            RefreshSettingsUpdateRow();
        }

        private bool UpdateDownloading() {
            return !string.IsNullOrEmpty(_updateDownloadingVersion);
        }

        /// <summary>
        /// A non-empty version marks a download as in progress, which feeds UpdateDownloading. A
        /// badge refresh failure is logged and swallowed so the install path that calls this keeps
        /// going.
        /// </summary>
        private void SetUpdateDownloading(string version) {
            _updateDownloadingVersion = version;
            try {
                UpdateNoticeBadge();
            } catch (Exception e) {
                AppLog.Write("update_downloading_badge_fail " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Reports at most once per version in each process run, because _updateShownReportedFor
        /// lives only in memory. Each report raises the persisted shown count by one. If settings
        /// fail, the event is still sent with count 1.
        /// </summary>
        private void ReportUpdatePromptShown(string version, bool mandatory, string source) {
            if (string.Equals(_updateShownReportedFor, version, StringComparison.Ordinal)) {
                return;
            }
            _updateShownReportedFor = version;
            int count = 1;
            try {
                count = AppSettings.UpdateNoticeShownCount + 1;
                AppSettings.UpdateNoticeShownCount = count;
            } catch (Exception) {
            }
            _telemetry.Enqueue(ConnectivityEvents.UpdatePrompt("update_prompt_shown", version, mandatory, source, count));
        }

        private static int UpdateNoticeShownCountSafe() {
            try {
                return AppSettings.UpdateNoticeShownCount;
            } catch (Exception) {
                return 0;
            }
        }

        /// <summary>
        /// CompareExchange with 0 and 0 never changes the flag; it is used as an atomic read of the
        /// value QueueUpdateCheck sets.
        /// </summary>
        private bool UpdateCheckInFlight() {
            return Interlocked.CompareExchange(ref _updateCheckBusy, 0, 0) != 0;
        }


        /// <summary>
        /// Demo mode never checks. Swapping the flag from 0 to 1 lets only one check run at a time,
        /// and a second request is logged and dropped even if the user asked for it. The worker
        /// clears the flag in finally, so a throwing check cannot leave it stuck. Afterwards the
        /// settings row is refreshed on the UI thread.
        /// </summary>
        private void QueueUpdateCheck(string source, bool userAsked) {
            if (_demo) {
                return;
            }
            if (Interlocked.CompareExchange(ref _updateCheckBusy, 1, 0) != 0) {
                AppLog.Write("update_check: пропущен, проверка уже идёт (source=" + source + ")");
                return;
            }
            // Refreshed before queuing so the settings row can reflect the busy flag just set.
            RefreshSettingsUpdateRow();
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    CheckUpdateWorker(source, userAsked);
                } finally {
                    Interlocked.Exchange(ref _updateCheckBusy, 0);
                    OnUi(delegate {
                        RefreshSettingsUpdateRow();
                    });
                }
            });
        }
        private void RequestUpdateCheck() {
            AppLog.Write("update_check: запрошена человеком (Настройки → Дополнительно)");
            QueueUpdateCheck("manifest", true);
        }
        /// <summary>
        /// Reuses the manifest from the last check when it is still newer than the running build;
        /// otherwise starts a fresh user-initiated check.
        /// </summary>
        private void OnUpdateBadgeClicked() {
            if (_demo) {
                return;
            }
            UpdateManifest known = _pendingUpdate;
            if (known != null && UpdateNoticePolicy.IsNewerSafe("1.4.132", known.Version)) {
                OfferUpdate(known, "manifest", true);
                return;
            }
            QueueUpdateCheck("manifest", true);
        }
        private void OnPulseUpdateFlag(HeartbeatUpdateFlag flag) {
            OnUi(delegate {
                HandlePulseUpdateFlag(flag);
            });
        }

        /// <summary>
        /// A heartbeat flag triggers a background check only for a version newer than the build.
        /// Each version string triggers at most once in a process run, because
        /// _pulseUpdateFlagChecked remembers the last one. The check uses userAsked false, so
        /// failures are not shown as notices.
        /// </summary>
        private void HandlePulseUpdateFlag(HeartbeatUpdateFlag flag) {
            if (_demo || flag == null || !UpdateNoticePolicy.IsNewerSafe("1.4.132", flag.Version)) {
                return;
            }
            if (string.Equals(flag.Version, _pulseUpdateFlagChecked, StringComparison.Ordinal)) {
                return;
            }
            _pulseUpdateFlagChecked = flag.Version;
            QueueUpdateCheck("heartbeat", false);
        }

        /// <summary>
        /// requestLeftMachine starts as true and is changed only in the catch blocks, from
        /// TrackUpdateCheckFailure. The release context marks whether the clock is trustworthy: the
        /// last argument is true unless ClockHealth reports it broken. A null result with a
        /// non-empty wire string is a rejection and is logged.
        /// </summary>
        private UpdateManifest CheckSignedUpdate(out bool requestLeftMachine) {
            requestLeftMachine = true;
            if (!ReleaseTrust.Production.IsConfigured) {
                return null;
            }
            try {
                SignedUpdateChannel channel = new SignedUpdateChannel(_api, ReleaseTrust.Production, new Action<string>(AppLog.Write));
                ReleaseContext context = new ReleaseContext("legacy", AppSettings.Arch, "stable", "1.4.132", DateTime.UtcNow, !ClockHealth.Check(DateTime.UtcNow, ClockHealth.BuildStampUtc, ClockHealth.ReadLastSeen()).Broken);
                string wire;
                SignedReleaseCheck result = channel.Check(context, out wire);
                if (result == null) {
                    if (!string.IsNullOrEmpty(wire)) {
                        AppLog.Write("signed update rejected: " + wire);
                        // This call goes straight to telemetry, so it does not pass through the
                        // 16-entry deduplication in TrackUpdateCheckFailure.
                        _telemetry.Track("update_check_fail", "warning", wire, null, null);
                    }
                    return null;
                }
                ReleaseDocument document = result.Document;
                // Only an installer release with exactly one file can be turned into an
                // UpdateManifest; anything else is logged and treated as no update.
                if (document.Kind != ReleaseKind.Installer || document.Files.Count != 1) {
                    AppLog.Write("signed update: релиз вида " + document.Kind + " с " + document.Files.Count + " файлами эта сборка ставить не умеет");
                    return null;
                }
                ReleaseFile file = document.Files[0];
                // An empty BlobBase falls back to the default blob path. The download URL is then
                // the backend base, the blob path and the file's SHA-256 joined together.
                string blobBase = document.BlobBase.Length > 0 ? document.BlobBase : "/app/v1/update/blob/";
                return new UpdateManifest {
                    Version = document.Version,
                    Url = "https://backend.example".TrimEnd('/') + blobBase + file.Sha256,
                    Sha256 = file.Sha256,
                    Mandatory = document.Mandatory,
                    Notes = document.Notes,
                    ReleasedAt = document.IssuedAt == DateTime.MinValue ? string.Empty : document.IssuedAt.ToString("o", CultureInfo.InvariantCulture)
                };
            } catch (ApiException e) {
                requestLeftMachine = TrackUpdateCheckFailure(e);
                return null;
            } catch (Exception e) {
                AppLog.Write("signed update failed: " + e.GetType().Name + ": " + e.Message);
                requestLeftMachine = TrackUpdateCheckFailure(e);
                return null;
            }
        }

        /// <summary>
        /// When ShouldShow rejects the recorded attempt version for the current build, the attempt
        /// record is cleared before the retry policy sees it. The policy then decides from the
        /// attempted version, time and count. If settings cannot be read, the launch is allowed
        /// rather than blocked.
        /// </summary>
        private static InstallerLaunch DecideInstallerLaunch(string version) {
            try {
                string attempted = AppSettings.SilentUpdateAttemptVersion;
                if (!string.IsNullOrEmpty(attempted) && !UpdateNoticePolicy.ShouldShow("1.4.132", attempted)) {
                    AppSettings.SilentUpdateAttemptVersion = null;
                    AppSettings.SilentUpdateAttemptAtUtc = null;
                    AppSettings.SilentUpdateAttemptCount = 0;
                    attempted = null;
                }
                return UpdateRetryPolicy.ShouldLaunchInstaller("1.4.132", version, attempted, AppSettings.SilentUpdateAttemptAtUtc, AppSettings.SilentUpdateAttemptCount, DateTime.UtcNow);
            } catch (Exception e) {
                AppLog.Write("silent_attempt_read_fail " + e.GetType().Name + ": " + e.Message);
                return InstallerLaunch.Allow;
            }
        }

        private static int SilentAttemptCountSafe() {
            try {
                return AppSettings.SilentUpdateAttemptCount;
            } catch (Exception) {
                return 0;
            }
        }


        private static void ForgetSilentAttempt() {
            try {
                AppSettings.SilentUpdateAttemptVersion = null;
                AppSettings.SilentUpdateAttemptAtUtc = null;
                AppSettings.SilentUpdateAttemptCount = 0;
            } catch (Exception e) {
                AppLog.Write("silent_attempt_forget_fail " + e.GetType().Name);
            }
        }


        /// <summary>
        /// Deletes any old setup.log and its ".queued" companion, then confirms both paths can be
        /// created. If either still exists or cannot be created, it returns an empty string and the
        /// installer runs without /LOG. Otherwise the result starts with a space so it can be
        /// appended to other arguments.
        /// </summary>
        private static string BuildSetupLogArg() {
            try {
                string log = Path.Combine(UpdateDownloadDirectory(), "setup.log");
                string queued = log + ".queued";
                if (File.Exists(log)) {
                    File.Delete(log);
                }
                if (File.Exists(queued)) {
                    File.Delete(queued);
                }
                if (File.Exists(log) || File.Exists(queued) || !PathFreeForCreate(log) || !PathFreeForCreate(queued)) {
                    AppLog.Write("installer_log_arg skipped reason=busy");
                    return string.Empty;
                }
                return " /LOG=\"" + log + "\"";
            } catch (Exception) {
                AppLog.Write("installer_log_arg skipped reason=busy");
                return string.Empty;
            }
        }

        /// <summary>
        /// CreateNew throws if the file exists. DeleteOnClose removes the probe file when the using
        /// block ends, so a successful check leaves nothing behind.
        /// </summary>
        private static bool PathFreeForCreate(string path) {
            try {
                using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) {
                }
                return true;
            } catch (Exception) {
                return false;
            }
        }


        private static string ResumeReasonAfterInstallFailure(bool markSetByThisFlow, string reason, int? exitCode) {
            // The presence checks are passed as delegates so the policy can call them only when it
            // needs them. A null result means the update should not be resumed.
            if (!UpdateResumePolicy.ShouldResumeAfterInstallFailure(markSetByThisFlow, exitCode, new Func<bool>(InstallerPresence.SilentMutexExists), new Func<bool>(InstallerPresence.IsRunning))) {
                return null;
            }
            return reason;
        }

        /// <summary>
        /// The next count is computed from the previous version and count before they are
        /// overwritten. The version, the current UTC time and the count are then stored together.
        /// </summary>
        private static void RememberSilentAttempt(string version) {
            try {
                int next = UpdateRetryPolicy.NextAttemptCount(AppSettings.SilentUpdateAttemptVersion, version, AppSettings.SilentUpdateAttemptCount);
                AppSettings.SilentUpdateAttemptVersion = version;
                AppSettings.SilentUpdateAttemptAtUtc = DateTime.UtcNow;
                AppSettings.SilentUpdateAttemptCount = next;
            } catch (Exception e) {
                AppLog.Write("silent_attempt_save_fail " + e.GetType().Name + ": " + e.Message);
            }
        }




        /// <summary>
        /// TryBegin fails when an install is already in flight; the repeat is logged and a user who
        /// asked gets a toast. The body sets handedOff once a background download owns the work. In
        /// every other case, including exceptions and early returns, finally ends the guard for
        /// this version.
        /// </summary>
        private void OfferUpdate(UpdateManifest manifest, string source, bool userAsked) {
            if (!_installGuard.TryBegin(manifest.Version)) {
                AppLog.Write("update: установка " + _installGuard.InFlightVersion + " уже идёт — повтор пропущен (source=" + source + ")");
                if (userAsked) {
                    Sylevik.App.Ui.Toast.Show(this, "Обновление уже скачивается и будет установлено.", null, null);
                }
                return;
            }
            bool handedOff = false;
            try {
                OfferUpdateBody(manifest, source, ref handedOff);
            } finally {
                if (!handedOff) {
                    _installGuard.End(manifest.Version);
                }
            }
        }

        private void OfferUpdateBody(UpdateManifest manifest, string source, ref bool handedOff) {
            // The silent path is chosen by ShouldInstallMandatory from the manifest flag, the
            // source and whether the tunnel is connected. The retry policy can then cancel it:
            // SkipCooldown drops the offer entirely, while AskHuman falls through to the dialog.
            bool mandatory = UpdateNoticePolicy.ShouldInstallMandatory(manifest.Mandatory, source, _state == ConnectionState.Connected);
            if (mandatory) {
                InstallerLaunch decision = DecideInstallerLaunch(manifest.Version);
                if (decision == InstallerLaunch.SkipCooldown) {
                    AppLog.Write(UpdateRetryPolicy.DecisionLine(decision, manifest.Version, SilentAttemptCountSafe()));
                    return;
                }
                if (decision == InstallerLaunch.AskHuman) {
                    AppLog.Write(UpdateRetryPolicy.DecisionLine(decision, manifest.Version, SilentAttemptCountSafe()));
                    mandatory = false;
                }
            }
            if (mandatory) {
                UpdateManifest mandatoryManifest = manifest;
                AppLog.Write("update: обязательное на старте — ставим " + mandatoryManifest.Version + " молча");
                _telemetry.Enqueue(ConnectivityEvents.UpdatePrompt("update_prompt_accepted", mandatoryManifest.Version, mandatoryManifest.Mandatory, source, UpdateNoticeShownCountSafe()));
                // The snapshot is captured before RememberSilentAttempt overwrites the attempt
                // record. handedOff is set before MarkWorking and the queueing, so OfferUpdate's
                // finally leaves the guard open for the background install.
                SilentAttemptSnapshot preAttempt = SilentAttemptSnapshot.Capture();
                RememberSilentAttempt(mandatoryManifest.Version);
                handedOff = true;
                _installGuard.MarkWorking();
                SetUpdateDownloading(mandatoryManifest.Version);
                UpdateDownload update = new UpdateDownload { form = this, manifest = mandatoryManifest };
                ThreadPool.QueueUserWorkItem(new SnapshotInstall { preAttempt = preAttempt, update = update }.Run);
                return;
            }
            // When the window is off screen, non-mandatory updates, or any update while the
            // session is ending, are parked until the window is shown. A mandatory one first tries
            // to restore the window, and is parked only if it is still not visible.
            if (!Visible || WindowState == FormWindowState.Minimized) {
                if (!manifest.Mandatory || SessionEndingNow()) {
                    ParkUpdateQuestion(manifest, source);
                    AppLog.Write("update: вопрос по " + manifest.Version + " отложен — окно не на экране, спросим при показе окна");
                    return;
                }
                AppLog.Write("update: срочное " + manifest.Version + " — поднимаем окно для вопроса");
                RestoreWindow();
                if (!Visible || WindowState == FormWindowState.Minimized) {
                    ParkUpdateQuestion(manifest, source);
                    return;
                }
            }
            ParkUpdateQuestion(null, null);
            bool donotaskagain;
            bool wantsInstall = UpdateDialog.Ask(this, manifest.Mandatory, manifest.Version, manifest.Notes, _state == ConnectionState.Connected, out donotaskagain);
            // A declined mandatory update is parked again, so it is asked once more when the
            // window is next shown.
            if (manifest.Mandatory && !wantsInstall) {
                ParkUpdateQuestion(manifest, source);
                AppLog.Write("update: срочное " + manifest.Version + " — окно закрыто без ответа (" + (donotaskagain ? "в трей" : "иначе") + "), спросим при показе окна");
                return;
            }
            // A declined optional update is stored as skipped, and CheckUpdateWorker compares
            // against that value to stop re-offering the same version automatically.
            if (!manifest.Mandatory && !wantsInstall) {
                try {
                    AppSettings.SkippedUpdateVersion = manifest.Version;
                } catch (Exception e) {
                    AppLog.Write("skip_update_save_fail " + e.GetType().Name + ": " + e.Message);
                }
                _telemetry.Enqueue(ConnectivityEvents.UpdatePrompt("update_prompt_later", manifest.Version, manifest.Mandatory, source, UpdateNoticeShownCountSafe()));
                return;
            }
            _telemetry.Enqueue(ConnectivityEvents.UpdatePrompt("update_prompt_accepted", manifest.Version, manifest.Mandatory, source, UpdateNoticeShownCountSafe()));
            // Same hand-off order as the silent path, but the download goes through RunInstall
            // without a snapshot.
            handedOff = true;
            _installGuard.MarkWorking();
            SetUpdateDownloading(manifest.Version);
            ThreadPool.QueueUserWorkItem(new UpdateDownload { form = this, manifest = manifest }.RunInstall);
        }

        /// <summary>
        /// Null notes become empty and are appended right after the main sentence. Mandatory text
        /// depends only on whether the tunnel is connected. Optional text mentions the interruption
        /// only when connected and ends with a question.
        /// </summary>
        internal static string UpdateQuestionText(string version, bool mandatory, string notes, bool connected) {
            notes = notes ?? string.Empty;
            if (mandatory) {
                if (!connected) {
                    return "Нужно обновление до " + version + ". Без него подключение не работает. Sylevik скачает его и перезапустится." + notes;
                }
                return "Нужно обновление до " + version + ". Sylevik скачает его и перезапустится — подключение прервётся примерно на минуту и вернётся само." + notes;
            }
            return "Доступна новая версия " + version + "." + notes + "\n" + "\n" + "Sylevik скачает её в фоне и перезапустится" + (connected ? " — подключение прервётся примерно на минуту и вернётся само" : string.Empty) + ".\n" + "\n" + "Скачать и установить сейчас?";
        }

        private static bool IsTrustedDownloadUrl(string raw) {
            return UpdateDownloadPolicy.IsTrustedDownloadUrl(raw, "https://backend.example", BackendEndpoints.Instance);
        }


        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, so every caller gets an
        /// existing directory.
        /// </summary>
        private static string UpdateDownloadDirectory() {
            string dir = Path.Combine(UpdateState.ProgramDirectory, TunStopReasonUpdate);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The file counts as downloaded only if it exists and its SHA-256 matches; any exception
        /// counts as not downloaded.
        /// </summary>
        private static bool InstallerAlreadyDownloaded(string target, string sha256) {
            try {
                return File.Exists(target) && UpdateChecker.VerifyFileSha256(target, sha256);
            } catch (Exception) {
                return false;
            }
        }

        private void DownloadAndRunUpdate(UpdateManifest manifest, SilentAttemptSnapshot preAttempt, bool manual) {
            string failure = DownloadAndRunInstaller(manifest, false, false, preAttempt, manual);
            if (failure != null) {
                ShowUpdateError(failure);
            }
        }

        // Докачка: каждая попытка продолжает с того, что уже на диске.
        private void DownloadInstallerWithRetries(string url, string target) {
            // failures counts retryable errors, while stalls counts attempts in a row where the
            // .part file did not grow. lastTotal carries the server's total size across attempts.
            // For example, if the part is 1000 bytes before and after a failed attempt, stalls
            // becomes 1; if it grows to 5000, stalls resets to 0. Exceptions that are not
            // retryable transport errors escape the loop at once.
            int failures = 0;
            string part = ResumeDownloadPolicy.PartPathFor(target);
            int stalls = 0;
            long lastTotal = 0;
            while (true) {
                // The guard is touched at the start of every attempt and again before each sleep,
                // so long downloads keep showing activity.
                _installGuard.Touch();
                long size = PartSize(part);
                try {
                    DownloadToPart(url, part, ref lastTotal);
                    PromotePart(part, target);
                    break;
                } catch (Exception ex) when (UpdateDownloadPolicy.IsRetryableTransport(ex)) {
                    failures++;
                    HttpStatusCode? status = UpdateDownloadPolicy.StatusOf(ex);
                    // When the server rejects the range, the part and the known total are dropped,
                    // and the next attempt starts from zero.
                    if (status.HasValue && ResumeDownloadPolicy.MustRestartOnRangeRejected((int)status.Value)) {
                        TryDelete(part);
                        stalls = 0;
                        lastTotal = 0;
                        AppLog.Write("installer download restart: сервер отверг диапазон (416)");
                    }
                    // throw without an argument rethrows the original exception with its stack
                    // once the policy stops retrying.
                    if (!UpdateDownloadPolicy.ShouldRetry(failures, status)) {
                        throw;
                    }
                    long now = PartSize(part);
                    stalls = now > size ? 0 : stalls + 1;
                    if (ResumeDownloadPolicy.ShouldGiveUpResuming(size, now, stalls)) {
                        TryDelete(part);
                        stalls = 0;
                        AppLog.Write("installer download restart: докачка не двигается");
                    }
                    string detail = NetworkFailureDetail.Describe(ex);
                    AppLog.Write("installer download retry " + failures + "/" + 3 + ": " + ex.GetType().Name + (!status.HasValue ? string.Empty : " HTTP " + (int)status.Value) + " got=" + now.ToString(CultureInfo.InvariantCulture) + (detail.Length > 0 ? " " + detail : string.Empty));
                    _installGuard.Touch();
                    // The wait comes from the retry policy and depends on how many failures have
                    // happened so far.
                    System.Threading.Thread.Sleep(UpdateDownloadPolicy.RetryDelayMs(failures));
                }
            }
        }

        /// <summary>
        /// A missing or unreadable file counts as 0 bytes, which the resume logic treats as nothing
        /// downloaded.
        /// </summary>
        private static long PartSize(string path) {
            try {
                return File.Exists(path) ? new FileInfo(path).Length : 0L;
            } catch (Exception) {
                return 0L;
            }
        }

        private static void TryDelete(string path) {
            try {
                if (File.Exists(path)) {
                    File.Delete(path);
                }
            } catch (Exception e) {
                AppLog.Write("installer part delete failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// File.Move fails when the target exists, so any old installer is deleted first.
        /// </summary>
        private static void PromotePart(string part, string target) {
            if (File.Exists(target)) {
                File.Delete(target);
            }
            File.Move(part, target);
        }

        private void DownloadToPart(string url, string part, ref long expectedTotal) {
            // A part that already matches the known total is not fetched again; the caller only
            // has to move it. A part longer than the server's file is discarded. expectedTotal is
            // 0 until a response reveals the size.
            long existing = PartSize(part);
            if (ResumeDownloadPolicy.IsComplete(existing, expectedTotal)) {
                AppLog.Write("installer already downloaded to .part, повторяем только переезд");
                return;
            }
            if (ResumeDownloadPolicy.ShouldDiscardPart(existing, expectedTotal)) {
                AppLog.Write("installer part отброшен: длиннее файла на сервере");
                TryDelete(part);
                existing = 0L;
            }
            HttpWebRequest request = ApiHttp.CreateRequest(url);
            request.UserAgent = AppSettings.AppTag;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 60000;
            // When resuming, a Range request starts at the current part length. For example, a
            // 40000-byte part asks for bytes from 40000 onward, and a 206 reply carrying a
            // Content-Range total of 100000 sets expectedTotal to 100000.
            if (ResumeDownloadPolicy.ShouldResume(existing, expectedTotal)) {
                request.AddRange(existing);
            }
            using (HttpWebResponse response = ApiHttp.GetResponse(request)) {
                HttpStatusCode status = response.StatusCode;
                if (status == HttpStatusCode.PartialContent) {
                    long total = ResumeDownloadPolicy.TotalFromContentRange(response.Headers["Content-Range"]);
                    if (total > 0) {
                        expectedTotal = total;
                    }
                } else if (existing == 0 && response.ContentLength > 0) {
                    expectedTotal = response.ContentLength;
                }
                // When the policy says this status cannot be appended to the existing bytes, the
                // part is dropped and written fresh.
                if (ResumeDownloadPolicy.MustRestartFile((int)status, existing)) {
                    TryDelete(part);
                    existing = 0L;
                }
                using (Stream stream = response.GetResponseStream()) {
                    // The file is appended when bytes remain and created fresh otherwise. The part
                    // is opened with no sharing while it is written.
                    using (FileStream target = new FileStream(part, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None)) {
                        if (stream == null) {
                            throw new IOException("пустой ответ сервера");
                        }
                        byte[] buffer = new byte[64 * 1024];
                        int read;
                        int lastTouch = Environment.TickCount;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                            target.Write(buffer, 0, read);
                            // Subtracting TickCount values still gives the right interval when the
                            // counter wraps, so the guard is touched about every five seconds
                            // during long reads.
                            if (Environment.TickCount - lastTouch >= 5000) {
                                _installGuard.Touch();
                                lastTouch = Environment.TickCount;
                            }
                        }
                    }
                }
            }
        }

        private string DownloadAndRunInstaller(UpdateManifest manifest, bool repair) {
            // This overload and the next fill in defaults: no after-refresh, a default snapshot,
            // and repair also used as the manual flag.
            return this.DownloadAndRunInstaller(manifest, repair, false);
        }

        private string DownloadAndRunInstaller(UpdateManifest manifest, bool repair, bool afterRefresh) {
            return this.DownloadAndRunInstaller(manifest, repair, afterRefresh, default(SilentAttemptSnapshot), repair);
        }
    }
}
