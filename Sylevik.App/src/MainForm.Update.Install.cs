/*
 * Downloads, verifies and silently launches the update or repair installer, then puts connection
 * state back when the hand-off fails. DownloadAndRunInstaller takes one pass: URL check, reuse or
 * download, SHA-256 check, skip if setup is already running, take the per-version launch latch,
 * tear down tunnel and core through PrepareForUpdate, start the installer and wait up to five
 * minutes. Its locals feed one finally block that clears the teardown flag, releases the latch,
 * resumes the connection and removes the update guard. The rest of the file builds and sends
 * support reports and drives connection state. FailOnUi stores the _error* fields before calling
 * SetState, which reads them to label and show the error card.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// Returns null on success, or when an update is skipped quietly; any other value is text
        /// for the user. afterRefresh limits the refresh on HTTP 404 to one per call chain.
        /// preAttempt is restored when a non-repair run is skipped. manual adds ManualInstallerArg
        /// to the installer command line.
        /// </summary>
        private string DownloadAndRunInstaller(UpdateManifest manifest, bool repair, bool afterRefresh,
            SilentAttemptSnapshot preAttempt, bool manual)
        {
            // This check runs before any folder, latch or tunnel state is touched, so the finally
            // block has nothing to undo.
            if (SessionEndingNow())
            {
                AppLog.Write("installer_skip reason=session_ending version=" + manifest.Version);
                ForgetSilentAttempt();
                return repair
                    ? "Windows завершает работу — переустановить Sylevik сейчас нельзя. Включите компьютер и попробуйте починку снова."
                    : "Windows завершает работу — обновление сейчас не установить. Sylevik вернётся к нему при следующем запуске.";
            }
            string path;
            try
            {
                // The file name comes from the normalized manifest version, so a second attempt at
                // the same version finds the same file and can reuse it.
                path = Path.Combine(UpdateDownloadDirectory(),
                    "SylevikLegacySetup-" + UpdateChecker.NormalizeVersion(manifest.Version) + ".exe");
            }
            catch (Exception prepEx)
            {
                AppLog.Write("installer path failed: " + prepEx.GetType().Name + ": " + prepEx.Message);
                return "Не удалось подготовить папку для установщика.";
            }
            // The flags below are written along the way and read only by the finally block. They
            // decide which cleanup steps apply to how far this call got.
            var releasedTun = false;
            var updateCoreRestored = false;
            string resumeMarkReason = null;
            int? resumeExitCode = null;
            var handoffLatched = false;
            var latchHeld = false;
            var resumeSoon = false;
            var handoffStarted = DateTime.MinValue;
            try
            {
                SecureTransport.Ensure();
                // The host is checked before any byte is downloaded. A foreign URL returns at once
                // and changes no tunnel or latch state.
                if (!IsTrustedDownloadUrl(manifest.Url))
                {
                    AppLog.Write("update rejected: ссылка ведёт не на наш хост — " +
                        BackendEndpoints.RedactHosts(manifest.Url ?? string.Empty), "update rejected reason=foreign_url");
                    _telemetry.Track("update_download_fail", "error", "foreign url");
                    return "Ссылка на установщик ведёт не на сервер Sylevik.";
                }
                // A file already on disk with a matching hash skips the network. Otherwise the
                // download runs with its own retries.
                var reused = InstallerAlreadyDownloaded(path, manifest.Sha256);
                if (!reused)
                {
                    try
                    {
                        DownloadInstallerWithRetries(manifest.Url, path);
                    }
                    catch (System.Net.WebException webFailure)
                        when (!afterRefresh &&
                              UpdateDownloadPolicy.ShouldRefreshManifest(UpdateDownloadPolicy.StatusOf(webFailure)))
                    {
                        // HTTP 404 — манифест обещал файл, которого на сервере
                        // нет. Один раз перечитываем свежий манифест.
                        var refreshed = RefreshManifestAfterGone(repair);
                        // A null refresh rethrows the original WebException. The outer catch then
                        // reports it as an ordinary download failure.
                        if (refreshed == null) throw;
                        // The nested call passes afterRefresh: true, so a second 404 no longer
                        // meets the catch filter and is not refreshed again. None of this frame's
                        // cleanup flags are set yet, so its finally block does nothing.
                        return DownloadAndRunInstaller(refreshed, repair, afterRefresh: true, preAttempt, manual);
                    }
                }
                else
                {
                    AppLog.Write("installer reused (sha256 совпал): " + path,
                        "installer_reused version=" + manifest.Version);
                }
                // Both the reused file and the fresh download are checked here. Deleting on
                // mismatch stops the next attempt from reusing the bad file.
                if (!UpdateChecker.VerifyFileSha256(path, manifest.Sha256))
                {
                    File.Delete(path);
                    _telemetry.Track("update_download_fail", "error", "sha256 mismatch");
                    return "Файл установщика повреждён (не совпала контрольная сумма).";
                }
                AppLog.Write((repair ? TunStopReasonRepair : TunStopReasonUpdate) + " downloaded and verified: " + manifest.Version);
                // Another silent setup already holds its mutex. An update skip returns null, so
                // the user sees no message; a repair gets the "already running" text.
                if (InstallerPresence.SilentMutexExists())
                {
                    if (!repair) preAttempt.Restore();
                    AppLog.Write("installer_skip reason=setup_running version=" + manifest.Version);
                    // Вторая установка не нужна — первая уже разбирает файлы.
                    return repair ? InstallAlreadyRunningText : null;
                }
                // The latch is keyed by version and stamped with the tick count. If it is refused,
                // an installer for this version was launched recently and is not started twice.
                if (!_launchLatch.TryAcquire(manifest.Version, Environment.TickCount))
                {
                    if (!repair) preAttempt.Restore();
                    AppLog.Write("installer_skip reason=already_launched version=" + manifest.Version);
                    return repair ? InstallAlreadyRunningText : null;
                }
                // From here on, finally releases the latch unless handoffLatched is set, that is,
                // unless the latch is kept on purpose after launch.
                latchHeld = true;
                var setupLogArg = BuildSetupLogArg();
                var manualArg = manual ? ManualInstallerArg : string.Empty;
                // This is set before PrepareForUpdate, which sets _teardownActive first. If
                // preparation throws, finally still clears the flag.
                releasedTun = true;
                // repairByHand is true only for a repair started while the connection is in Error.
                // PrepareForUpdate returns whether a resume-after-update mark was saved.
                updateCoreRestored = PrepareForUpdate(repair && _state == ConnectionState.Error);
                _installGuard.Touch();
                var launchAttempts = 0;
                var useShellForLaunch = false;
                // This hand-off start time is passed to RemoveUpdateGuardAfterHandoffFailure when
                // the launch or the installer fails.
                handoffStarted = DateTime.UtcNow;
                Process handoffProcess;
                while (true)
                {
                    try
                    {
                        // The first start goes through the shell (UseShellExecute true). After a
                        // fallback, useShellForLaunch is true and the start goes directly, without
                        // the shell. The switches run setup silently, without cancel, message
                        // boxes or restart, and let it close running applications.
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = path,
                            Arguments = "/SILENT /NOCANCEL /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS" +
                                manualArg + setupLogArg,
                            UseShellExecute = !useShellForLaunch,
                        };
                        handoffProcess = Process.Start(startInfo);
                        break;
                    }
                    catch (Exception startEx)
                    {
                        // Each failure is counted. InstallerOutcome decides whether to wait five
                        // seconds and retry, to switch to the other start mode, or to give up.
                        launchAttempts++;
                        AppLog.Write("installer launch failed: " + startEx.GetType().Name + ": " + startEx.Message);
                        var code = InstallerOutcome.LaunchCode(startEx);
                        AppLog.Write("installer_launch_code " + code);
                        if (InstallerOutcome.ShouldRetryLaunch(startEx, launchAttempts))
                        {
                            Thread.Sleep(5000);
                            continue;
                        }
                        // The current mode is passed in, so the fallback applies only when the
                        // policy allows it for that state. The loop then retries at once, without
                        // the five-second pause.
                        if (InstallerOutcome.ShouldFallbackToCreateProcess(startEx, useShellForLaunch))
                        {
                            useShellForLaunch = true;
                            AppLog.Write(
                                InstallerOutcome.CreateProcessFallbackLine(startEx));
                            continue;
                        }
                        _telemetry.Track("update_download_fail", "error",
                            AppLogStream.SanitizeForWire(code));
                        // Giving up after teardown leaves the user disconnected. The resume reason
                        // and resumeSoon let finally reconnect and remove the update guard.
                        resumeMarkReason = ResumeReasonAfterInstallFailure(updateCoreRestored,
                            "launch_failed", null);
                        resumeExitCode = null;
                        resumeSoon = true;
                        return InstallerOutcome.LaunchText(startEx);
                    }
                }
                AppLog.Write("update setup launched: " + manifest.Version);
                _telemetry.Track("app_update_installed",
                    "info", (repair ? "repair " : string.Empty) + manifest.Version);
                // The installer may close running applications. The blocking flush tries to
                // deliver telemetry while this process is still alive.
                _telemetry.FlushBlocking(3000);
                // Process.Start with shell execute can return null when no new process was
                // started. With no handle there is no exit code, so the latch is kept for this
                // version and the resume path is armed.
                if (handoffProcess == null)
                {
                    AppLog.Write("installer_exit code=unknown elapsed_ms=0");
                    _launchLatch.Hold(manifest.Version, Environment.TickCount);
                    handoffLatched = true;
                    resumeMarkReason = ResumeReasonAfterInstallFailure(updateCoreRestored,
                        "installer_exit", null);
                    resumeExitCode = null;
                    resumeSoon = true;
                    return null;
                }
                var waitStarted = Environment.TickCount;
                int? handoffCode = null;
                try
                {
                    // The wait is bounded by 5 minutes. On timeout or a wait error,
                    // handoffCode stays null and the installer is treated as possibly still
                    // running.
                    if (handoffProcess.WaitForExit(300000))
                        handoffCode = handoffProcess.ExitCode;
                }
                catch (Exception waitEx)
                {
                    AppLog.Write("installer wait failed: " + waitEx.GetType().Name);
                }
                // The elapsed time uses Environment.TickCount. Subtracting two ticks still gives
                // the right span when the counter wraps.
                var exitLine = InstallerOutcome.ExitLine(
                    handoffCode, Environment.TickCount - waitStarted);
                AppLog.Write(exitLine);
                // The latch stays held when the policy judges the installer may still be running.
                // This covers a known exit code, or a missing one while an installer process is
                // still seen.
                if (InstallerLaunchLatch.ShouldHoldAfterLaunch(
                    false, handoffCode, !handoffCode.HasValue && InstallerPresence.IsRunning()))
                {
                    _launchLatch.Hold(manifest.Version, Environment.TickCount);
                    handoffLatched = true;
                }
                // Some exit codes mean this silent attempt is spent. Forgetting it lets a later
                // attempt try the version again.
                if (InstallerOutcome.IsLostChance(handoffCode))
                    ForgetSilentAttempt();
                // A failing exit code arms the same resume and guard-removal path as a failed
                // launch, with the real code stored for the resume log line.
                if (InstallerOutcome.IsFailure(handoffCode))
                {
                    _telemetry.Track("update_download_fail", "error", exitLine);
                    resumeMarkReason = ResumeReasonAfterInstallFailure(updateCoreRestored,
                        "installer_exit", handoffCode);
                    resumeExitCode = handoffCode;
                    var failed = InstallerOutcome.ExitText(handoffCode, true);
                    resumeSoon = true;
                    return failed;
                }
                return null;
            }
            catch (Exception dlEx)
            {
                // Exceptions thrown anywhere after the path is built land here: network, file
                // access and manifest refresh.
                var failure = "installer download failed: " + dlEx.GetType().Name + ": " + dlEx.Message;
                AppLog.Write(failure);
                // Пустая строка из деталей не выводится совсем.
                var detail = NetworkFailureDetail.Describe(dlEx);
                if (detail.Length > 0) AppLog.Write("update_download_detail " + detail);
                _telemetry.Track("update_download_fail", "error", AppLogStream.SanitizeForWire(failure));
                // A write that was denied gets its own text, based on whether the process runs
                // elevated. The log prints yes, no, or ? when elevation cannot be read.
                if (dlEx is UnauthorizedAccessException)
                {
                    var elevated = EnvironmentReport.TryIsElevated();
                    AppLog.Write("installer_write_denied elevated=" +
                        (elevated.HasValue ? (elevated.Value ? "yes" : "no") : "?"));
                    return UpdateDownloadPolicy.WriteDeniedText(elevated);
                }
                return "Не удалось скачать установщик — проверьте интернет и повторите.";
            }
            finally
            {
                // Teardown is left active while the app shuts down or the session ends, so nothing
                // restarts the tunnel while it exits.
                if (releasedTun && !_shutdownStarted && !_sessionEnding)
                    _teardownActive = false;
                // The latch is released when no installer ended up running for this version. A
                // held latch still blocks relaunches of the same version.
                if (latchHeld && !handoffLatched)
                    _launchLatch.Release(manifest.Version);
                // ConsumeUpdateResumeMark comes last in the condition, so the saved mark is used
                // up only when every other condition holds. Auto-connect then runs only if a mark
                // from PrepareForUpdate was present.
                if (resumeMarkReason != null && releasedTun && !_shutdownStarted && !_sessionEnding &&
                    ConsumeUpdateResumeMark())
                {
                    AppLog.Write("update_resume_now reason=" + resumeMarkReason + " code=" +
                        (resumeExitCode.HasValue ? resumeExitCode.Value.ToString(CultureInfo.InvariantCulture) : "unknown"));
                    OnUi(() => BeginConnect("auto"));
                }
                // This runs only on failure paths that set resumeSoon. handoffStarted ties the
                // removal to this hand-off.
                if (resumeSoon && !_shutdownStarted && !_sessionEnding)
                    RemoveUpdateGuardAfterHandoffFailure(manifest.Version, handoffStarted);
            }
        }

        /// <summary>
        /// Манифест обещал файл, которого сервер не отдал (HTTP 404). Перечитывает
        /// манифест. Отдаёт <c>null</c>, когда свежего манифеста нет или он неполон:
        /// тогда исходная ошибка честнее любой догадки.
        /// </summary>
        private UpdateManifest RefreshManifestAfterGone(bool repair)
        {
            // The manifest is requested again with fixed channel values, legacy and stable, for
            // the current architecture.
            AppLog.Write("update manifest stale (HTTP 404) — перечитываем" + (repair ? " (repair)" : string.Empty));
            try
            {
                var fresh = _api.GetUpdateManifest("legacy", AppSettings.Arch, "stable");
                // A manifest without a URL or hash cannot be downloaded and verified, so it counts
                // the same as no manifest at all.
                if (fresh == null || string.IsNullOrEmpty(fresh.Url) || string.IsNullOrEmpty(fresh.Sha256))
                {
                    AppLog.Write("update manifest refresh пуст — отдаём исходный отказ");
                    return null;
                }
                AppLog.Write("update manifest refreshed: " + fresh.Version);
                return fresh;
            }
            catch (Exception ex)
            {
                AppLog.Write("update manifest refresh failed: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Готовит текст обращения в поддержку: причину, версию, снимок машины,
        /// сведения о сторонних программах и хвост журнала, не длиннее 2000 знаков.
        /// </summary>
        private string BuildSupportReport(TunnelDiagnosis diagnosis)
        {
            // With no diagnosis the report is a plain log submission. Otherwise it opens with the
            // diagnosis headline and code.
            var failure = diagnosis == null ? "Обращение из программы: журнал и описание компьютера."
                : "Не удаётся подключиться. Что показала программа: " + diagnosis.Headline +
                  " (" + diagnosis.Code + ").";
            var header = failure + Environment.NewLine + "Версия: 1.4.132 (legacy)" + Environment.NewLine;
            try
            {
                // The machine snapshot and the third-party software line each have their own
                // catch. A failure adds a short note and does not drop the whole report.
                var owner = EnvironmentReport.CollectDetailed(null);
                header += owner.ToText() + Environment.NewLine;
            }
            catch (Exception ex)
            {
                header += "снимок машины собрать не удалось: " + ex.GetType().Name + Environment.NewLine;
            }
            try
            {
                header += ForeignSoftware.SupportLine(ForeignSoftware.Inspect(
                    ForeignSoftware.ReadImageNames(ForeignSoftware.LookReason.SupportLetter),
                    TunProcess.CollectCandidates(), ForeignVpnPresence.SafeReadMarker())) + Environment.NewLine;
            }
            catch (Exception)
            {
                header += ForeignSoftware.SupportLine(null) + Environment.NewLine;
            }
            // The 32 characters held back cover the separator added later, which is 16 characters
            // with a CRLF newline. Example: a 600-character header leaves 1368 for the log, and
            // 600 + 16 + 1368 = 1984 stays under 2000.
            var budget = 2000 - header.Length - 32;
            // If the header alone fills the limit, it is cut to 2000 characters and no log is
            // attached.
            if (budget <= 0) return header.Substring(0, Math.Min(header.Length, 2000));
            var log = string.Empty;
            try
            {
                // The app log is used with no diagnosis, with reason None, or for proxy and
                // browser-proxy diagnoses. Every other diagnosis uses the tunnel log.
                log = (diagnosis == null || diagnosis.Reason == TunnelBlockReason.None ||
                       ProxyCapability.IsMine(diagnosis) || BrowserProxyPolicy.IsMine(diagnosis))
                    ? XrayProcess.ReadLogTail(AppPaths.AppLogPath, budget)
                    : TunProcess.ReadLogTail(AppPaths.TunLogPath, budget);
            }
            catch (Exception) { }
            // If reading the log failed, the catch above left it empty and the report is the
            // header alone.
            if (string.IsNullOrEmpty(log)) return header;
            // Граница вписывается в бюджет, а не поверх него: иначе с полным
            // хвостом письмо выходило бы за предел.
            var separator = "--- журнал ---" + Environment.NewLine;
            var report = header + separator + log;
            // The final cut caps the report at 2000 characters whatever length the log tail comes
            // back with.
            return report.Length > 2000
                ? report.Substring(0, 2000)
                : report;
        }

        /// <summary>
        /// Demo mode sends nothing. Otherwise the report is built and sent on a thread-pool thread,
        /// and the result is shown back on the UI thread.
        /// </summary>
        private void SendLogToSupport()
        {
            if (_demo) return;
            // _errorFix is read on the calling thread before queueing, so the report describes the
            // error shown when the user asked for it.
            var fix = _errorFix;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string error;
                try { error = SendSupportReport(BuildSupportReport(fix)); }
                catch (Exception ex)
                {
                    AppLog.Write("support_log_fail " + ex.GetType().Name + ": " + ex.Message);
                    error = "Не удалось отправить — проверьте интернет и повторите.";
                }
                var captured = error;
                OnUi(() =>
                {
                    // null from SendSupportReport means success and shows a toast. Any other value
                    // is failure text and goes into a warning notice.
                    if (captured == null)
                        Toast.Show(this, "Журнал отправлен в поддержку. Ответ придёт в «Поддержку».", null, null);
                    else
                        ShowNotice(LineIcons.Glyph.CloudOff, GlyphTone.Warn,
                            "Журнал не отправлен", captured);
                });
            });
        }

        /// <summary>
        /// Отправляет текст в чат поддержки. Возвращает <c>null</c> при успехе,
        /// иначе — текст для пользователя.
        /// </summary>
        private string SendSupportReport(string text)
        {
            // An empty report is refused before any token is fetched or network call made.
            if (string.IsNullOrEmpty(text)) return "Нечего отправлять.";
            try
            {
                var token = EnsureClientToken();
                // No token means no signed-in client, so no chat message can be sent.
                if (string.IsNullOrEmpty(token))
                    return "Не удалось войти в аккаунт — попробуйте позже.";
                _chat.SendMessage(token, text);
                AppLog.Write("support_report_sent " + text.Length.ToString() + " chars");
                return null;
            }
            catch (ApiException apiEx)
            {
                AppLog.Write("support_report_fail " + apiEx.Code + ": " + apiEx.Message);
                // Only the auth-required API code gets the sign-in text. Every other failure gets
                // the same retry text.
                return string.Equals(apiEx.Code, AuthRequiredCode, StringComparison.Ordinal)
                    ? "Вы вышли из аккаунта — войдите, чтобы написать в поддержку."
                    : "Не удалось отправить — проверьте интернет и повторите.";
            }
            catch (Exception ex)
            {
                AppLog.Write("support_report_fail " + ex.GetType().Name + ": " + ex.Message);
                return "Не удалось отправить — проверьте интернет и повторите.";
            }
        }

        /// <summary>
        /// Гасит туннель и ядро перед запуском установщика. Возвращает <c>true</c>,
        /// когда поставлена отметка о возобновлении подключения после обновления.
        /// </summary>
        private bool PrepareForUpdate(bool repairByHand)
        {
            // The order matters. The stopping marks go first, the resume decision reads _state
            // before it becomes Disconnected, and the proxy and UI reset come before the slow
            // tunnel and core stops.
            var marked = false;
            _teardownActive = true;
            _core.MarkStopping();
            _tun.MarkStopping();
            // The resume mark is decided from what the user had: connected, connecting,
            // reconnecting, a startup auto-connect still pending, or a repair started by hand.
            var markState = UpdateResumePolicy.ShouldMark(
                _state == ConnectionState.Connected,
                _state == ConnectionState.Connecting,
                _reconnecting,
                UpdateResumePolicy.StartupAutoconnectStillPending(_startupAutoconnectPending,
                    Environment.TickCount - _startupAutoconnectTick),
                repairByHand);
            try
            {
                if (markState != ResumeMarkState.None)
                {
                    // A failure to save the mark is logged, and marked stays false, so finally
                    // will not resume from a mark that was never stored.
                    AppSettings.ResumeAfterUpdateMark = DateTime.UtcNow;
                    marked = true;
                    AppLog.Write("update_resume_mark_set state=" + UpdateResumePolicy.MarkWire(markState));
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("update_resume_mark_fail " + ex.GetType().Name + ": " + ex.Message);
            }
            // The epoch is advanced so queued UI work from earlier connection attempts no longer
            // applies. The Disconnected state is posted under the new epoch.
            var epoch = AdvanceConnectEpoch(false);
            RestoreSystemProxy(TunStopReasonUpdate);
            OnCurrentUi(epoch, () => SetState(ConnectionState.Disconnected, "Отключено"));
            try
            {
                // Tunnel and core stops are wrapped apart, so a failure in one still lets the
                // other run and the installer launch go ahead.
                StopTunnel(TunStopReasonUpdate, true, 4500);
            }
            catch (Exception ex)
            {
                AppLog.Write("update_prepare_tun_fail " + ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                StopCore();
            }
            catch (Exception ex)
            {
                AppLog.Write("update_prepare_core_fail " + ex.GetType().Name + ": " + ex.Message);
            }
            return marked;
        }

        /// <summary>
        /// Returns Ready when all install files are present. Otherwise it can block the calling
        /// thread, sleeping between checks, while a setup process runs and this epoch stays
        /// current.
        /// </summary>
        private UpdateFilesWaitOutcome WaitForInstallFilesIfSetupRunning(int epoch)
        {
            var installDir = Path.GetDirectoryName(AppPaths.CoreExePath);
            var waiter = new UpdateFilesWaiter(
                () => UpdateFilesWaitPolicy.AllPresent(installDir),
                InstallerPresence.IsRunning,
                () => IsStale(epoch),
                ms => Thread.Sleep(ms),
                () => Environment.TickCount);
            // Begin decides without waiting. Only a Pending result shows the hint and enters the
            // blocking wait.
            var outcome = waiter.Begin();
            if (outcome == UpdateFilesWaitOutcome.Pending)
            {
                SetStatusHint("Ждём, пока завершится обновление");
                outcome = waiter.Wait();
            }
            // Only outcomes other than Ready are logged, with the time waited.
            if (outcome != UpdateFilesWaitOutcome.Ready)
                AppLog.Write(UpdateFilesWaitPolicy.LogLine(outcome, waiter.WaitedMs));
            return outcome;
        }

        private void ShowUpdateError(string message)
        {
            // During session end no notice is shown. The failure has already been logged by the
            // caller.
            if (SessionEndingNow())
            {
                AppLog.Write("update_error_suppressed reason=session_ending");
                return;
            }
            // Calls from a worker thread re-enter this method on the UI thread.
            if (InvokeRequired)
            {
                OnUi(() => ShowUpdateError(message));
                return;
            }
            ShowNotice(LineIcons.Glyph.Download, GlyphTone.Warn, "Обновление не установилось", message);
        }

        /// <summary>
        /// The FailOnUi overloads each fill the next parameter with its default: false, null or
        /// SubscriptionDeniedCard.None. All of them end in the nine-parameter version.
        /// </summary>
        private void FailOnUi(string message)
        {
            FailOnUi(message, false);
        }

        private void FailOnUi(string message, bool needsSubscription)
        {
            FailOnUi(message, needsSubscription, null, false);
        }

        private void FailOnUi(string message, bool needsSubscription, TunnelDiagnosis fix)
        {
            FailOnUi(message, needsSubscription, fix, false);
        }

        private void FailOnUi(string message, bool needsSubscription, TunnelDiagnosis fix, bool deviceLimit)
        {
            FailOnUi(message, needsSubscription, fix, deviceLimit, null, false, SubscriptionDeniedCard.None);
        }

        private void FailOnUi(string message, bool needsSubscription, TunnelDiagnosis fix, bool deviceLimit,
            string headline, bool support, SubscriptionDeniedCard card)
        {
            FailOnUi(message, needsSubscription, fix, deviceLimit, headline, support, card, false);
        }

        private void FailOnUi(string message, bool needsSubscription, TunnelDiagnosis fix, bool deviceLimit,
            string headline, bool support, SubscriptionDeniedCard card, bool manualKeyDead)
        {
            FailOnUi(message, needsSubscription, fix, deviceLimit, headline, support, card, manualKeyDead, false);
        }

        private void FailOnUi(string message, bool needsSubscription, TunnelDiagnosis fix, bool deviceLimit,
            string headline, bool support, SubscriptionDeniedCard card, bool manualKeyDead, bool localCause)
        {
            // Off the UI thread the call is posted. If a resource attempt is tracked, it goes
            // through OnCurrentUi with that attempt's value, which ties the failure to that
            // attempt.
            if (InvokeRequired)
            {
                var attempt = _resourceAttempt;
                if (attempt.HasValue)
                {
                    OnCurrentUi(attempt.Value, () => FailOnUi(message, needsSubscription, fix, deviceLimit,
                        headline, support, card, manualKeyDead, localCause));
                    return;
                }
                OnUi(() => FailOnUi(message, needsSubscription, fix, deviceLimit,
                    headline, support, card, manualKeyDead, localCause));
                return;
            }
            // Tunnel, core and system proxy are torn down first, so an error state never leaves
            // traffic pointed at a dead local proxy. A failed core stop is ignored.
            DetachTunnel();
            try
            {
                if (_core.IsRunning) StopCore();
            }
            catch (Exception) { }
            RestoreSystemProxy("connect-fail");
            // These fields are set before SetState, which reads them to pick the retry button
            // label and error card.
            _lastConnectFailureText = message;
            _errorNeedsSubscription = needsSubscription;
            _errorDeviceLimit = deviceLimit;
            _errorSupport = support;
            _errorManualKeyDead = manualKeyDead;
            _errorManualKeyDeadKey = null;
            _errorFix = fix;
            _errorLocalCause = localCause;
            var expiredTitle = needsSubscription && TrialNoticeWasTrial()
                ? TrialEndedNoticeTitle
                : "Подписка закончилась";
            // Headline precedence: the diagnosis headline, then an explicit headline, then the
            // subscription-expired title, then the generic failure text.
            _errorHeadline = fix != null ? fix.Headline
                : !string.IsNullOrEmpty(headline) ? headline
                : needsSubscription ? expiredTitle
                : "Не удалось подключиться";
            // Without a denial card, the plan choice follows whether the user was on a trial; with
            // a card, SubscriptionAccessPolicy decides.
            _errorChoosePlan = needsSubscription && (card == SubscriptionDeniedCard.None
                ? TrialNoticeWasTrial()
                : SubscriptionAccessPolicy.ChoosePlan(card));
            SetState(ConnectionState.Error, message);
            // Session details are cleared after SetState, and the active mode falls back to the
            // selected one, so the mode line shows the user's choice again.
            _nodeName = null;
            _sessionDialAddress = null;
            _sessionOwnedProbeAllowed = true;
            _modeFallbackReason = null;
            _modeFallbackDiagnosis = null;
            _modeCaveat = null;
            _activeMode = _selectedMode;
            UpdateModeLine();
            _telemetry.Flush();
        }

        private void SetState(ConnectionState state, string statusText)
        {
            // Off the UI thread the call is posted, so every step below runs on the UI thread.
            if (InvokeRequired)
            {
                OnUi(() => SetState(state, statusText));
                return;
            }
            // The revision goes up on every entry into Error, even from Error to Error, so code
            // that tracks the error card can see a new failure.
            if (state == ConnectionState.Error)
                Interlocked.Increment(ref _errorCardRevision);
            if (state == ConnectionState.Connected)
            {
                ClearSessionEndLatch("connected");
                _paywallBlocked = false;
                _autoTrialGate.NoteGranted();
            }
            if (state != ConnectionState.Connecting)
                _statusHint = null;
            // _stateSince changes only on a real transition, so repeated calls with the same state
            // keep the original time.
            if (_state != state)
                _stateSince = DateTime.UtcNow;
            // Leaving Connected tells the loop detector and the persist series about the loss and
            // stops the node address watch.
            if (_state == ConnectionState.Connected && state != ConnectionState.Connected)
            {
                var lostAt = DateTime.UtcNow;
                _loopDetector.OnConnectionLost(lostAt);
                _persistSeries.OnConnectionLost(lostAt);
                StopNodeAddressWatch();
            }
            _state = state;
            ResolveChatActionOnState(state);
            OnLocationStateChanged(state);
            // Any state change resets the health failure count. The timer runs every 30 seconds
            // only while connected outside demo mode.
            if (_healthTimer != null)
            {
                _healthFailures = 0;
                if (state == ConnectionState.Connected && !_demo)
                {
                    _healthTimer.Interval = 30000;
                    _healthTimer.Start();
                }
                else
                {
                    _healthTimer.Stop();
                }
            }
            if (state == ConnectionState.Connected)
            {
                AppLogStream.SetLoopThrottle(false);
                _portBusySelfRetryUsed = false;
                _portBusyRepickUsed = false;
            }
            if (state == ConnectionState.Connected && _selfHeal != null)
            {
                var host = _activeProfile == null ? null : _activeProfile.Host;
                FinishSelfHeal(_selfHeal.OutcomeFor(host), _connectEpoch, _activeMode);
            }
            // A reconnect that reaches Connected resets all reconnect counters. One that reaches
            // Error posts the next step, which runs after this call has finished.
            if (_reconnecting)
            {
                if (state == ConnectionState.Connected)
                {
                    AppLog.Write("auto_reconnect_success attempt=" + _reconnectAttempt.ToString() +
                        (_reconnectPersist
                            ? " persist_round=" + _persistSeries.Round.ToString(CultureInfo.InvariantCulture)
                            : string.Empty));
                    _reconnecting = false;
                    _reconnectAttempt = 0;
                    _reconnectPersist = false;
                    _reconnectWaiting = false;
                }
                else if (state == ConnectionState.Error)
                {
                    OnUi(() => ContinueAutoReconnect());
                }
            }
            var isError = state == ConnectionState.Error;
            // In Error the headline reads only the error word, and the status text moves to the
            // error label below it.
            var headline = isError ? "Ошибка" : statusText;
            _statusLabel.Text = headline;
            _statusLabel.Font = FitHeadline(headline);
            _statusLabel.ForeColor = StatusColor(state);
            _dial.State = ToUiState(state);
            _dial.Enabled = state != ConnectionState.Disconnecting;
            if (_modeSwitch != null)
                _modeSwitch.Enabled = state != ConnectionState.Connecting && state != ConnectionState.Disconnecting;
            _errorLabel.Text = isError ? (statusText ?? string.Empty) : string.Empty;
            _errorCardText = isError ? _errorLabel.Text : null;
            _errorLabel.Visible = isError && _errorLabel.Text.Length > 0;
            _retryButton.Visible = isError;
            var renew = isError && _errorNeedsSubscription;
            var howToFix = isError && !renew && _errorFix != null && _errorFix.Fix != 0;
            var freeDevice = isError && _errorDeviceLimit;
            var writeSupport = isError && !freeDevice && _errorSupport;
            var choosePlan = renew && _errorChoosePlan;
            var manualKeyDead = isError && _errorManualKeyDead;
            var account = _account;
            // Button text priority: dead manual key, device limit, support, choose plan, renew,
            // how to fix, then plain retry. Example: a device-limit error that also sets support
            // shows "Освободить устройство", because writeSupport excludes freeDevice.
            _retryButton.Text = manualKeyDead ? ManualKeyPolicy.ConnectLabel(account == null ? null : account.Status)
                : freeDevice ? "Освободить устройство"
                : writeSupport ? "Написать в поддержку"
                : choosePlan ? "Выбрать тариф"
                : renew ? "Продлить"
                : howToFix ? "Как исправить"
                : "Повторить";
            if (_errorCancelLink != null)
                _errorCancelLink.Text = "Отмена";
            if (isError)
            {
                _retryButton.Kind = FlatButtonKind.Primary;
                _errorLabel.ForeColor = Brand.Text;
            }
            SizeRetryButton();
            _timerLabel.Visible = state == ConnectionState.Connected;
            _modeLabel.Visible = false;
            _countersLabel.Visible = !isError;
            // Leaving Connected hides the browser-extension notice and resets its shown flags, so
            // it can appear again on the next connection.
            if (state != ConnectionState.Connected && _extNotice != null)
            {
                _extNoticeShown = false;
                _extNotice.Visible = false;
                _browserExtFixedShown = false;
                SyncBrowserExtWatch();
            }
            var active = state == ConnectionState.Connected || state == ConnectionState.Connecting;
            if (_trayConnectItem != null)
            {
                _trayConnectItem.Enabled = !active;
                _trayDisconnectItem.Enabled = active;
            }
            if (_trayIcon != null)
            {
                var trayText = "Sylevik — " + statusText;
                // Tray tooltip text is capped at 63 characters. Longer text is cut to 60
                // characters plus an ellipsis; a 70-character status becomes 61.
                _trayIcon.Text = trayText.Length <= 63 ? trayText : trayText.Substring(0, 60) + "…";
            }
            UpdatePlanStrip();
            UpdateCounters();
            UpdateBroadcastBar();
        }

        private static UiConnectionState ToUiState(ConnectionState state)
        {
            // Disconnected, and any value not listed, maps to the disconnected UI state.
            switch (state)
            {
                case ConnectionState.Connecting:
                    return UiConnectionState.Connecting;
                case ConnectionState.Connected:
                    return UiConnectionState.Connected;
                case ConnectionState.Disconnecting:
                    return UiConnectionState.Disconnecting;
                case ConnectionState.Error:
                    return UiConnectionState.Error;
                default:
                    return UiConnectionState.Disconnected;
            }
        }

        private static Color StatusColor(ConnectionState state)
        {
            // Colors: success when connected, danger on error, accent while connecting, muted
            // while disconnecting, plain text otherwise.
            switch (state)
            {
                case ConnectionState.Connected:
                    return Brand.Success;
                case ConnectionState.Error:
                    return Brand.Danger;
                case ConnectionState.Connecting:
                    return Brand.Accent;
                case ConnectionState.Disconnecting:
                    return Brand.TextMuted;
                default:
                    return Brand.Text;
            }
        }

        private void UpdateCounters()
        {
            // The timer shows time since _sessionStartUtc only while connected. It is hidden
            // behind the closed-account hero.
            _timerLabel.Text = _state == ConnectionState.Connected
                ? HomeCenterPolicy.TimerText(DateTime.UtcNow - _sessionStartUtc)
                : string.Empty;
            _timerLabel.Visible = _state == ConnectionState.Connected && !_accountClosedHero;
            // While connecting, the status hint, such as the update-wait text, takes the counters
            // line.
            if (_state == ConnectionState.Connecting && !string.IsNullOrEmpty(_statusHint))
            {
                _countersLabel.Text = _statusHint;
                _countersLabel.ForeColor = Brand.TextMuted;
            }
            else if (_state == ConnectionState.Disconnected)
            {
                // When disconnected, the traffic-reset line comes first. If the policy gives none,
                // the dial hint for the plan kind is shown; no plan model or account passes null.
                var kind = _planModel != null ? _planModel.Kind : (PlanStripKind?)null;
                var resetAt = _account != null
                    ? BillingApi.ParseIsoUtc(_account.TrafficResetAt)
                    : (DateTime?)null;
                var line = HomeCenterPolicy.TrafficResetLine(kind, resetAt, DateTime.UtcNow) ??
                           HomeCenterPolicy.DialHint(kind);
                _countersLabel.Text = line ?? string.Empty;
                _countersLabel.ForeColor = Brand.TextMuted;
            }
            else
            {
                _countersLabel.Text = string.Empty;
            }
            // The counters line is hidden on error, behind the closed-account hero, or when it is
            // empty.
            _countersLabel.Visible = _state != ConnectionState.Error && !_accountClosedHero &&
                                     _countersLabel.Text.Length > 0;
            LayoutHeroText();
            TickTrialNotices();
            TickServiceNotices();
        }

        private static string NodeDisplayName(VlessLink link, int number)
        {
            // A remark, when present, is used as given. Otherwise the name is numbered: 3 gives
            // "Сервер 3", while 0 or a negative gives plain "Сервер".
            if (link == null) return string.Empty;
            if (!string.IsNullOrEmpty(link.Remark)) return link.Remark;
            if (number <= 0) return "Сервер";
            return "Сервер " + number.ToString(CultureInfo.InvariantCulture);
        }

        private static string NodeDisplayName(VlessLink link)
        {
            // Calling with 0 gives the unnumbered fallback name when the link has no remark.
            return NodeDisplayName(link, 0);
        }
    }
}
