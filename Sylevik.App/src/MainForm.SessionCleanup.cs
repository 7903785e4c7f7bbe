/*
 * Runs the form's background housekeeping around installs, session end, telemetry ownership and
 * the email gate. After an update it reports the installer's phases file and setup log, with at
 * most one delayed retry, and arms removal of the update guard task. At logoff it restores the
 * system proxy first, then queues tunnel and core teardown bound to the connect epoch current at
 * that moment. Cleanup helpers run inline when a connection operation is already executing, or
 * queue through _connectionOperations under the active attempt or owner, and block only off the UI
 * thread. Telemetry binding and the email-gate mark are kept as desired state, so late startup
 * loading cannot overwrite a newer account decision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App;

public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
{
    /// <summary>
    /// Builds the guard-removal helper on the calling thread, so _guardRemoval is set before the
    /// pool work runs. In demo mode it stays null, and both guard-removal paths below return early.
    /// </summary>
    private void BeginInstallerOutcomeReport()
    {
        if (_demo) return;
        // The third delegate lets the helper see shutdown, session end or an exit request as they
        // change. ProcessAliveSeconds is passed as a method group and is not evaluated here.
        _guardRemoval = new UpdateGuardRemoval(
            UpdateGuardTask.RemoveIfPresent,
            InstallerPresence.SilentMutexExists,
            () => _shutdownStarted || _sessionEnding || _exitRequested,
            line => AppLog.Write(line),
            ProcessAliveSeconds);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // Separate try blocks let a failure while arming still reach the outcome report; each
            // failure logs only the exception type name.
            try
            {
                ArmUpdateGuardRemovalByEvidence();
            }
            catch (Exception ex)
            {
                AppLog.Write("installer_report_fail " + ex.GetType().Name);
            }
            try
            {
                ReportInstallerOutcome(false);
            }
            catch (Exception ex)
            {
                AppLog.Write("installer_report_fail " + ex.GetType().Name);
            }
        });
    }

    /// <summary>
    /// Writes one summary line for the active phases file, plus an optional millisecond line and an
    /// Inno log classification with its tail. When debug logging is allowed and the outcome is
    /// settled, it then moves the files aside. The first call passes retry=false; an unsettled
    /// outcome defers to ScheduleInstallerReportRetry, which calls back with retry=true and reports
    /// whatever state exists then.
    /// </summary>
    private void ReportInstallerOutcome(bool retry) {
        var snapshot = InstallerPhasesFile.TryLoadActive();
        // No active phases file means nothing to report, and no retry is scheduled.
        if (snapshot == null) return;

        var parsed = snapshot.Parse();
        // An unsettled outcome is reported only on the single delayed retry.
        var mutex = InstallerPresence.SilentMutexExists();
        // Settlement is judged from the parsed phases together with whether the installer's silent
        // mutex exists right now.
        var settled = parsed.Settled(mutex);
        if (!settled && !retry) {
            ScheduleInstallerReportRetry();
            return;
        }

        var wall = DateTime.UtcNow;
        // Age is measured from the file's write time. It is negative when that time is ahead of
        // the clock, which the FutureTolerance bound below allows only within its limit.
        var age = wall - snapshot.ModifiedUtc;
        AppLog.Write(parsed.FormatLine((long)age.TotalSeconds, "1.4.132",
            LaunchByPolicy.Wire(LaunchBy)));
        // FormatMsLine returning null writes nothing.
        var msLine = parsed.FormatMsLine();
        if (msLine != null) AppLog.Write(msLine);

        // The Inno log is attached only while the phases file is fresh, so a
        // stale file from an older run is never reported.
        var fresh = age <= InstallerArtifactFreshness
                    && age >= -InstallPhases.FutureTolerance;
        // Only a readable snapshot of kind "legacy" looks for an Inno log, and only while fresh.
        // For example, a file dated 30 seconds in the future passes only if FutureTolerance is at
        // least 30 seconds.
        var classified = parsed.Readable && string.Equals(parsed.Kind, "legacy", StringComparison.Ordinal);
        InnoLogFile innoLog = null;
        if (fresh && classified) {
            innoLog = FindInnoLog(parsed, wall);
            if (innoLog != null) {
                var outcome = InstallerLog.Classify(innoLog.Lines, "1.4.132");
                AppLog.Write(InstallerLog.OutcomeLine(outcome, innoLog.Lines.Count,
                    (long)(wall - innoLog.ModifiedUtc).TotalSeconds,
                    innoLog.Size, "1.4.132"));
                // Tail lines are written only for a recognized outcome. Each line carries its
                // 1-based index and the tail count, e.g. 2 of 5.
                if (outcome != InstallerLogOutcome.Unknown) {
                    var tail = InstallerLog.Tail(innoLog.Lines);
                    for (var i = 0; i < tail.Count; i++) {
                        AppLog.Write(InstallerLog.TailLine(i + 1, tail.Count, tail[i]));
                    }
                }
            }
        }

        // Archiving needs both _pulse debug permission and a settled outcome, so an outcome still
        // unsettled on retry leaves the phases file in place.
        if (_pulse != null && _pulse.DebugLogAllowed && settled) {
            MoveIfUnchanged(InstallerPhasesFile.PhasesPath, InstallerPhasesFile.SentPath,
                snapshot.Size, snapshot.ModifiedUtc);
            // Only a log found at the fixed download-directory path is marked Own and renamed to
            // .queued; a temp-directory log named by the phases file is read but left in place.
            if (innoLog != null && innoLog.Own) {
                MoveIfUnchanged(innoLog.Path, innoLog.Path + ".queued",
                    innoLog.Size, innoLog.ModifiedUtc);
            }
        }
    }

    /// <summary>
    /// The interlocked exchange makes the retry one-shot for this instance: the first caller sets
    /// the flag to 1 and starts the thread, and every later caller returns.
    /// </summary>
    private void ScheduleInstallerReportRetry() {
        if (Interlocked.Exchange(ref _installerReportRetryUsed, 1) != 0) return;
        new Thread(() =>
        {
            try
            {
                // After the delay, the retry is dropped if shutdown or session end has begun; an
                // exit request alone does not cancel it. As a background thread it does not hold
                // the process open.
                Thread.Sleep(InstallerReportRetryMs);
                if (_shutdownStarted || _sessionEnding) return;
                ReportInstallerOutcome(true);
            }
            catch (Exception ex)
            {
                AppLog.Write("installer_report_fail " + ex.GetType().Name);
            }
        }) { IsBackground = true, Name = "installer-report-retry" }.Start();
    }

    /// <summary>
    /// Prefers setup.log in the update download directory when it was written within
    /// InstallerArtifactFreshness of now. Otherwise it falls back to the temp-directory file named
    /// by the phases file's LogName, after decoding and validating the name. Returns null when
    /// neither yields a readable log.
    /// </summary>
    private InnoLogFile FindInnoLog(InstallPhases parsed, DateTime now) {
        try {
            var fixedFile = Path.Combine(UpdateDownloadDirectory(), "setup.log");
            if (File.Exists(fixedFile) && now - File.GetLastWriteTimeUtc(fixedFile) <= InstallerArtifactFreshness) {
                var fixedLog = ReadInnoLog(fixedFile);
                if (fixedLog != null) {
                    fixedLog.Own = true;
                    return fixedLog;
                }
            }
        }
        catch (Exception) { }
        // Reached when the fixed file is absent, stale, unreadable or threw. Without a LogName
        // there is no fallback.
        if (string.IsNullOrEmpty(parsed.LogName)) return null;
        try {
            var name = InstallerLog.DecodeLogName(parsed.LogName);
            // A decoded name rejected by IsValidSetupLogName ends the search with null before any
            // path is built.
            if (!InstallerLog.IsValidSetupLogName(name)) return null;
            var path = Path.Combine(Path.GetTempPath(), name);
            if (!File.Exists(path)) return null;
            return ReadInnoLog(path);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Captures the write time before opening, then reads a head-and-tail window with 524288 as the
    /// limit, decodes it and splits it into lines. Sharing ReadWrite and Delete lets the read
    /// proceed while another process still holds the file open. Any I/O error returns null.
    /// </summary>
    private static InnoLogFile ReadInnoLog(string path) {
        try {
            var modified = File.GetLastWriteTimeUtc(path);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete)) {
                // Size is the full file length, not the number of bytes read; MoveIfUnchanged
                // later compares against it together with the captured write time.
                var size = stream.Length;
                var bytes = InstallerLog.ReadHeadTail(stream, size, 524288);
                return new InnoLogFile {
                    Lines = InstallerLog.SplitLines(InstallerLog.Decode(bytes)),
                    Path = path,
                    Size = size,
                    ModifiedUtc = modified,
                };
            }
        }
        catch (Exception) { return null; }
    }

    // Moves the file only while its size and timestamp still match the snapshot.
    private static void MoveIfUnchanged(string from, string to, long expectedSize,
        DateTime expectedMtimeUtc) {
        try {
            if (!File.Exists(from)) return;
            var info = new FileInfo(from);
            // A file that grew or was rewritten since the snapshot keeps its name, e.g. a phases
            // file appended to after it was reported.
            if (info.Length != expectedSize || info.LastWriteTimeUtc != expectedMtimeUtc) return;
            // An existing destination is replaced so a repeat move does not fail in File.Move. Any
            // error is swallowed, and the source stays where it is.
            if (File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Arms guard-task removal only when this process was not itself started by the update guard
    /// and the phases file shows fresh evidence. It then polls removal.OnTimer on a background
    /// thread until that returns false.
    /// </summary>
    private void ArmUpdateGuardRemovalByEvidence() {
        var removal = _guardRemoval;
        if (removal == null || StartedByUpdateGuard) return;
        if (!InstallerPhasesFile.HasFreshEvidence(DateTime.UtcNow)) return;
        if (!removal.ArmByEvidence()) return;
        new Thread(() =>
        {
            try
            {
                do
                {
                    // A do/while puts the 60-second sleep before every OnTimer call, so the first
                    // check comes a full minute after arming.
                    Thread.Sleep(60000);
                } while (removal.OnTimer());
            }
            catch (Exception ex)
            {
                AppLog.Write("update_guard delete_fail " + ex.GetType().Name);
            }
        }) { IsBackground = true, Name = "update-guard-evidence-remove" }.Start();
    }

    /// <summary>
    /// A synchronous call on the exit path that passes 2000 to RemoveBeforeExit and only logs
    /// failures. It does nothing when BeginInstallerOutcomeReport never created the helper.
    /// </summary>
    private void RemoveUpdateGuardBeforeExit() {
        var removal = _guardRemoval;
        if (removal == null) return;
        try
        {
            removal.RemoveBeforeExit(2000);
        }
        catch (Exception ex)
        {
            AppLog.Write("update_guard delete_fail " + ex.GetType().Name);
        }
    }

    private void RemoveUpdateGuardAfterHandoffFailure(string targetVersion, DateTime launchedUtc) {
        // Evidence-gated: only the attempt that proves it registered the task
        // may delete it after a failed update handoff.
        if (_demo) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // Nothing is removed while the installer's silent mutex exists.
                if (InstallerPresence.SilentMutexExists()) return;
                // Removal also requires that the phases file attributes the task registration to
                // this exact target version and launch time.
                if (!InstallerPhasesFile.RegisteredByAttempt(targetVersion, launchedUtc)) return;
                // The result line records the process age and the fixed reason handoff_failed.
                var alive = ProcessAliveSeconds();
                AppLog.Write(UpdateGuardTask.ResultLine(
                    UpdateGuardTask.RemoveIfPresent(), alive, "handoff_failed"));
            }
            catch (Exception ex)
            {
                AppLog.Write("update_guard delete_fail " + ex.GetType().Name);
            }
        });
    }

    private void MarkStartupAutoconnectPending() {
        // The tick is stamped with the pending flag. Environment.TickCount wraps after about 24.9
        // days, so any elapsed time taken from it needs subtraction, not comparison.
        _startupAutoconnectTick = Environment.TickCount;
        _startupAutoconnectPending = true;
    }

    /// <summary>
    /// Both resume checks read the same cached startup log tail. The out value stays 0 when the
    /// tail is missing or the policy finds nothing.
    /// </summary>
    private bool InterruptedLogonResume(out int prevStartSeconds) {
        prevStartSeconds = 0;
        var tail = AppLogTailAtStart();
        return tail != null && UpdateResumePolicy.InterruptedLogonFromLog(
            tail, "1.4.132", DateTime.UtcNow, out prevStartSeconds);
    }

    /// <summary>
    /// The same pattern as InterruptedLogonResume, using the manual-connect policy check and
    /// reporting the press time in seconds.
    /// </summary>
    private bool InterruptedManualConnectResume(out int pressSeconds) {
        pressSeconds = 0;
        var tail = AppLogTailAtStart();
        return tail != null && UpdateResumePolicy.InterruptedManualConnectFromLog(
            tail, "1.4.132", DateTime.UtcNow, out pressSeconds);
    }

    // Read once: the last 256 KB of the app log as it stood at startup.
    private IList<string> AppLogTailAtStart() {
        // The read flag is set before the attempt, so a missing or unreadable log is cached as
        // null and never retried.
        if (_appLogTailAtStartRead) return _appLogTailAtStart;
        _appLogTailAtStartRead = true;
        try {
            var path = AppPaths.AppLogPath;
            if (!File.Exists(path)) return null;
            string text;
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete)) {
                var length = file.Length;
                // For example, a 300000-byte log starts at 300000 − 262144 = 37856, while a
                // 1000-byte log is read whole from 0.
                var start = length > 262144L ? length - 262144L : 0;
                file.Seek(start, SeekOrigin.Begin);
                // The count is at most 262144, so the cast to int cannot overflow.
                var count = (int)(length - start);
                var raw = new byte[count];
                var done = 0;
                // Read may return fewer bytes than asked. The loop stops at count or end of file,
                // and only the bytes actually read are decoded.
                while (done < count) {
                    var n = file.Read(raw, done, count - done);
                    if (n <= 0) break;
                    done += n;
                }
                // No BOM is expected and the decoder does not throw: invalid bytes, such as a
                // UTF-8 sequence cut by the seek, become replacement characters.
                text = new UTF8Encoding(false, false).GetString(raw, 0, done);
            }
            _appLogTailAtStart = InstallerLog.SplitLines(text);
            return _appLogTailAtStart;
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// Handles both the session-ending (ended=false) and session-ended (ended=true) notifications.
    /// It captures the current epoch and mode, advances the epoch, and lets
    /// _sessionEndCleanupQueued allow at most one cleanup per instance.
    /// </summary>
    private void QueueSessionEndCleanup(bool ended) {
        // SessionEnded does not wait for Windows to drain this UI queue, so bind
        // cleanup to the exact operation current at queue time, never whatever a
        // later manual click has made current by the time the callback runs.
        var lostSeq = _connectEpoch;
        var lostMode = _activeMode;
        // The epoch advances even on a duplicate notification, so a second call still makes work
        // begun since the first stale and wakes pending waits.
        var epoch = AdvanceConnectEpoch(ended);
        if (Interlocked.Exchange(ref _sessionEndCleanupQueued, 1) == 1) {
            AppLog.Write("session_end_cleanup skipped=already_queued ended=" + (ended ? "1" : "0"));
            return;
        }

        // Detached from QueueCleanup so proxy restoration does not wait behind
        // tunnel shutdown.
        RestoreSystemProxyAtSessionEnd(ended ? "session_ended" : "session_ending");

        // Only the ending notification updates UI state. The action runs only if epoch is still
        // current when the UI gets to it.
        if (!ended) {
            OnCurrentUi(epoch, () =>
            {
                CloseSelfHealWithoutSeries("cancelled", lostSeq, lostMode, "session ending");
                CancelAutoReconnect();
                SetState(ConnectionState.Disconnecting, "Отключение…");
            });
        }

        // Teardown uses the shutdown reason with fast set. ObserveCleanup logs a fault instead of
        // leaving the task unobserved.
        var task = QueueSessionCleanup(TunStopReasonShutdown, stopTunnel: true, fast: true);
        ObserveCleanup(task);
        if (!ended) {
            // After cleanup, the state moves to Disconnected only if it is still Disconnecting
            // under the same epoch, so a state set in between is kept.
            task.ContinueWith(_ =>
            {
                OnCurrentUi(epoch, () =>
                {
                    if (_state == ConnectionState.Disconnecting)
                        SetState(ConnectionState.Disconnected, "Отключено");
                });
            });
        }
    }

    /// <summary>
    /// Queues one operation that marks the core, and the tunnel when stopping it, as stopping;
    /// stops or detaches the tunnel; stops the core; and restores the proxy.
    /// SessionEndPolicy.ProxyFirst decides whether the proxy restore runs before teardown or after
    /// it. Each step's failure is logged without skipping later steps, except the after-teardown
    /// restore, whose exception faults the returned task.
    /// </summary>
    private Task<bool> QueueSessionCleanup(string where, bool stopTunnel, bool fast = false, int gracefulMs = 0) {
        var proxyFirst = SessionEndPolicy.ProxyFirst(where);
        return QueueCleanup(() => {
            if (proxyFirst) {
                try {
                    RestoreSystemProxy(where);
                }
                catch (Exception ex) {
                    AppLog.Write("proxy_restore_first_fail " + ex.GetType().Name);
                }
            }
            _core.MarkStopping();
            if (stopTunnel) {
                _tun.MarkStopping();
            }
            try {
                if (stopTunnel) {
                    StopTunnel(where, fast, gracefulMs);
                }
                else {
                    DetachTunnel();
                }
            }
            catch (Exception ex) {
                AppLog.Write("network_cleanup_fail " + ex.GetType().Name);
            }
            try {
                StopCore();
            }
            catch (Exception ex) {
                AppLog.Write("core_stop_fail " + ex.GetType().Name);
            }
            if (!proxyFirst) {
                RestoreSystemProxy(where);
            }
        });
    }

    /// <summary>
    /// Calls RestoreSystemProxyCore directly rather than through the operation queue. The outcome
    /// is logged as ok=1 or ok=0 with the by tag, and any exception is logged by type name only.
    /// </summary>
    private void RestoreSystemProxyAtSessionEnd(string by) {
        if (_demo) return;
        try
        {
            var ok = RestoreSystemProxyCore(TunStopReasonShutdown);
            AppLog.Write("session_end_proxy first=1 by=" + by + " ok=" + (ok ? "1" : "0"));
        }
        catch (Exception ex)
        {
            AppLog.Write("session_end_proxy_fail by=" + by + " " + ex.GetType().Name);
        }
    }

    // Advances the logical owner and wakes any pending network or activation wait.
    private int AdvanceConnectEpoch(bool terminal = false) {
        // terminal is passed through to Advance. The returned epoch is the one that later
        // OnCurrentUi posts are checked against.
        var epoch = _connectionOperations.Advance(terminal);
        WakeNetworkWait();
        WakeActivation();
        return epoch;
    }

    /// <summary>
    /// Makes this epoch the resource attempt while the connect runs, so QueueCleanup and the stop
    /// helpers queue under it instead of the current owner. The previous values are saved and
    /// restored in finally, which keeps nested calls consistent. If the attempt went stale and
    /// nothing retired it, AbortStaleAttempt runs before the restore, and its failure is only
    /// logged.
    /// </summary>
    private void ConnectWorker(int epoch, string source, bool fullTunnelRequested) {
        var previousResource = _resourceAttempt;
        var previousRetired = _resourceRetired;
        _resourceAttempt = epoch;
        _resourceRetired = false;
        try
        {
            ConnectWorkerCore(epoch, source, fullTunnelRequested);
        }
        finally
        {
            try
            {
                if (!_resourceRetired && IsStale(epoch)) AbortStaleAttempt(epoch);
            }
            catch (Exception ex)
            {
                AppLog.Write("cancel_cleanup_fail " + ex.GetType().Name);
            }
            finally
            {
                _resourceAttempt = previousResource;
                _resourceRetired = previousRetired;
            }
        }
    }

    /// <summary>
    /// Blocks the caller until RunAsync completes for epoch. GetAwaiter().GetResult() rethrows the
    /// original exception rather than an AggregateException.
    /// </summary>
    private bool RunConnectOperation(int epoch, Action operation) {
        return _connectionOperations.RunAsync(epoch, operation, false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// skipped is passed to RunAsync as the fallback result of the typed operation.
    /// </summary>
    private T RunConnectOperation<T>(int epoch, Func<T> operation, T skipped) {
        return _connectionOperations.RunAsync(epoch, operation, skipped, false).GetAwaiter().GetResult();
    }

    // Low-level cleanup may run on UI, connect or another thread.
    private Task<bool> QueueCleanup(Action operation) {
        // The active connect attempt takes priority; outside ConnectWorker, the operations'
        // current Owner is used.
        var owner = _resourceAttempt ?? _connectionOperations.Owner;
        return _connectionOperations.RunAsync(owner, operation, true);
    }

    /// <summary>
    /// OnlyOnFaulted: a faulted cleanup logs its innermost exception type, and success or
    /// cancellation writes nothing.
    /// </summary>
    private void ObserveCleanup(Task task) {
        task.ContinueWith(failed =>
            AppLog.Write("connection_cleanup_fail " +
                (failed.Exception == null ? "unknown" : failed.Exception.GetBaseException().GetType().Name)),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs inline when an operation is already executing, so a call from inside a running
    /// operation does not queue behind itself. Otherwise it queues the stop: off the UI thread the
    /// caller waits, and on the UI thread it returns at once and only observes failures.
    /// </summary>
    private void StopCore() {
        if (_connectionOperations.IsExecuting) {
            _core.Stop(5000);
            return;
        }
        var task = QueueCleanup(() => _core.Stop(5000));
        if (InvokeRequired) task.GetAwaiter().GetResult();
        else ObserveCleanup(task);
    }

    /// <summary>
    /// The same inline-or-queue pattern as StopCore, applied to detaching the tunnel.
    /// </summary>
    private void DetachTunnel() {
        if (_connectionOperations.IsExecuting) {
            DetachTunnelCore();
            return;
        }
        var task = QueueCleanup(DetachTunnelCore);
        if (InvokeRequired) task.GetAwaiter().GetResult();
        else ObserveCleanup(task);
    }

    /// <summary>
    /// Returns the cleanup result when run inline or when waited for off the UI thread. On the UI
    /// thread it returns null, because the queued stop has not finished.
    /// </summary>
    private TunnelCleanupResult StopTunnel(string reason, bool fast, int gracefulMs) {
        if (_connectionOperations.IsExecuting) return StopTunnelCore(reason, fast, gracefulMs);
        var owner = _resourceAttempt ?? _connectionOperations.Owner;
        var task = _connectionOperations.RunAsync(owner,
            () => StopTunnelCore(reason, fast, gracefulMs), (TunnelCleanupResult)null, true);
        if (InvokeRequired) return task.GetAwaiter().GetResult();
        ObserveCleanup(task);
        return null;
    }

    /// <summary>
    /// The same inline-or-queue pattern as StopCore, applied to stopping the tunnel process.
    /// </summary>
    private void StopTunProcess(string reason, bool fast, int gracefulMs) {
        if (_connectionOperations.IsExecuting) {
            StopTunProcessCore(reason, fast, gracefulMs);
            return;
        }
        var task = QueueCleanup(() => StopTunProcessCore(reason, fast, gracefulMs));
        if (InvokeRequired) task.GetAwaiter().GetResult();
        else ObserveCleanup(task);
    }

    /// <summary>
    /// The result is real only inline or off the UI thread; on the UI thread it returns false
    /// whatever the queued restore later does.
    /// </summary>
    private bool RestoreSystemProxy(string where) {
        if (_connectionOperations.IsExecuting) return RestoreSystemProxyCore(where);
        var owner = _resourceAttempt ?? _connectionOperations.Owner;
        var task = _connectionOperations.RunAsync(owner,
            () => RestoreSystemProxyCore(where), false, true);
        if (InvokeRequired) return task.GetAwaiter().GetResult();
        ObserveCleanup(task);
        return false;
    }

    /// <summary>
    /// PostIfCurrent gates action on epoch and receives a poster that hands its ready callback to
    /// OnUi, so the callback runs on the UI thread.
    /// </summary>
    private void OnCurrentUi(int epoch, Action action) {
        _connectionOperations.PostIfCurrent(epoch, ready =>
            OnUi(new MethodInvoker(() => ready())), action);
    }

    /// <summary>
    /// Under _diagnosticPolicyLock, switching debug from on to off first closes the telemetry gate
    /// and issues a fresh debug epoch, and only then stores and applies the setting. Turning it on,
    /// or off when it is already off, keeps the current epoch. Any exception leaves DebugLogAllowed
    /// false.
    /// </summary>
    private void ApplyTelemetryDebugPolicy(bool allowed) {
        if (_telemetry == null) return;
        lock (_diagnosticPolicyLock) {
            try {
                // Close the worker gate and start a new debug epoch before the
                // new setting is stored.
                if (!allowed && AppSettings.DiagnosticDebugAllowed) {
                    _telemetry.DebugLogAllowed = false;
                    AppSettings.DiagnosticDebugEpoch = Guid.NewGuid().ToString("N");
                }
                AppSettings.DiagnosticDebugAllowed = allowed;
                // Faults from applying the policy are read and discarded, so they are not left
                // unobserved.
                _telemetry.ApplyDebugPolicy(
                        allowed, AppSettings.DiagnosticDebugEpoch)
                    .ContinueWith(t => _ = t.Exception,
                        TaskContinuationOptions.OnlyOnFaulted);
            }
            catch { _telemetry.DebugLogAllowed = false; }
        }
    }

    /// <summary>
    /// Creates the outbox and owner cache under local application data. It then applies the stored
    /// consent and debug settings on a pool thread and picks the initial telemetry binding. The
    /// account epoch is captured first, so an account change during loading can be detected.
    /// </summary>
    private void StartTelemetryStorage() {
        if (_demo || _telemetry == null) return;
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Sylevik", "diagnostics", "legacy");
        _telemetryOutbox = new BoundedTelemetryOutbox(Path.Combine(root, "telemetry"));
        _telemetryOwnerCache = new TelemetryOwnerCache(Path.Combine(root, "owner.json"));
        var startupEpoch = CurrentAccountEpoch();
        Task.Run(() =>
        {
            try
            {
                lock (_diagnosticPolicyLock)
                {
                    _telemetry.Enabled = AppSettings.TelemetryEnabled;
                    ObserveTelemetry(_telemetry.ApplyConsentEpoch(
                        AppSettings.DiagnosticTelemetryEpoch));
                    ObserveTelemetry(_telemetry.ApplyDebugPolicy(
                        AppSettings.DiagnosticDebugAllowed,
                        AppSettings.DiagnosticDebugEpoch));
                }
                string token = null;
                // A token-store failure is treated as no token.
                try { token = _tokenStore.Load(); } catch { }
                var cachedOwner = _telemetryOwnerCache.Load(token);
                lock (_accountSessionLock)
                {
                    // Once this flag is set under _accountSessionLock, BindTelemetryLocked also
                    // initializes storage and may write the owner cache.
                    _telemetryPolicyLoaded = true;
                    // A binding chosen by account code during loading wins. It is re-applied here
                    // because BindTelemetryLocked skipped storage initialization while the policy
                    // was not yet loaded.
                    if (_hasDesiredTelemetryBinding)
                    {
                        // Preserve an account/sign-out transition that won while
                        // policy/token/cache prerequisites were still loading.
                        if (!_desiredTelemetrySuspended)
                            BindTelemetryLocked(_desiredTelemetryToken,
                                _desiredTelemetryScope);
                        return;
                    }
                    // An account change since startup, or a sign-out in progress, leaves the
                    // binding to that path.
                    if (startupEpoch != _accountEpoch || _accountSignOutInProgress)
                        return;
                    // Order of decisions: signed out with AuthRequired binds anonymous; any other
                    // sign-out binds no scope; no token allows anonymous adoption and binds
                    // anonymous; a token with a cached owner binds to it; a token without one
                    // suspends the context.
                    if (_accountSignedOut
                            && _signedOutReason == SignInBarrier.AuthRequired)
                    {
                        // A safe signed-out page is not proof of token revocation.
                        BindTelemetry(null, "anonymous");
                    }
                    else if (_accountSignedOut)
                    {
                        BindTelemetry(null, null);
                    }
                    else if (string.IsNullOrEmpty(token))
                    {
                        _telemetry.AllowAnonymousAdoption();
                        BindTelemetry(null, "anonymous");
                    }
                    else if (cachedOwner != null)
                    {
                        BindTelemetry(token, cachedOwner);
                    }
                    else
                    {
                        _telemetry.SuspendContext();
                    }
                }
            }
            catch
            {
                // Any failure suspends the context instead of leaving a partial binding.
                _telemetry?.SuspendContext();
            }
        });
    }

    // Account decision and telemetry owner move together. Without a usable
    // account scope or token, the telemetry context is suspended.
    private void BindTelemetryAccount(string token, AccountState account) {
        // A null account, or a null scope from AccountScope, suspends even when a token is
        // present.
        var scope = account == null
            ? null
            : TelemetryOwnerCache.AccountScope(account.AccountId);
        if (scope == null || string.IsNullOrEmpty(token)) {
            SuspendTelemetryOwner();
        }
        else {
            BindTelemetry(token, scope);
        }
    }

    /// <summary>
    /// Records suspension as the desired binding and bumps _telemetryBinding, so an owner-cache
    /// save queued by an earlier binding sees a changed counter and is skipped.
    /// </summary>
    private void SuspendTelemetryOwner() {
        lock (_accountSessionLock) {
            Interlocked.Increment(ref _telemetryBinding);
            _hasDesiredTelemetryBinding = true;
            _desiredTelemetrySuspended = true;
            _desiredTelemetryToken = null;
            _desiredTelemetryScope = null;
            _telemetry?.SuspendContext();
        }
    }

    private void BindTelemetry(string token, string scope) {
        lock (_accountSessionLock) {
            BindTelemetryLocked(token, scope);
        }
    }

    /// <summary>
    /// Reads Exception only on faulted tasks, marking the fault observed.
    /// </summary>
    private static void ObserveTelemetry(Task task) {
        task.ContinueWith(t => _ = t.Exception,
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// The caller must hold _accountSessionLock. It records the desired token and scope and sets
    /// the client token, and a null scope also starts a new consent epoch. Storage is initialized
    /// only after the policy has loaded, and only a real account scope is written to the owner
    /// cache.
    /// </summary>
    private void BindTelemetryLocked(string token, string scope) {
        if (_telemetry == null || _telemetryOutbox == null) return;
        // The incremented counter identifies this binding for the staleness check in the save
        // below.
        var binding = Interlocked.Increment(ref _telemetryBinding);
        _hasDesiredTelemetryBinding = true;
        _desiredTelemetrySuspended = false;
        _desiredTelemetryToken = token;
        _desiredTelemetryScope = scope;
        ObserveTelemetry(_telemetry.SetClientToken(token, scope));
        if (scope == null) {
            // No usable owner known: start a new local consent epoch.
            try {
                var epoch = Guid.NewGuid().ToString("N");
                AppSettings.DiagnosticTelemetryEpoch = epoch;
                ObserveTelemetry(_telemetry.ApplyConsentEpoch(epoch));
            }
            catch {
                // If the new epoch cannot be stored or applied, the context is suspended and
                // storage is not initialized.
                _telemetry.SuspendContext();
                return;
            }
        }
        if (!_telemetryPolicyLoaded) return;
        ObserveTelemetry(_telemetry.InitializeStorageAsync(_telemetryOutbox,
            scope: scope));
        // Neither a null scope nor the anonymous scope is cached to disk.
        if (scope == null || scope == "anonymous") return;
        // The file write is explicitly last. Its staleness guard skips it when a
        // later binding has already replaced this one.
        Task.Run(() => {
            // _telemetryOwnerIo keeps owner-cache saves from interleaving with each other.
            lock (_telemetryOwnerIo) {
                if (binding != Volatile.Read(ref _telemetryBinding)) return;
                _telemetryOwnerCache.Save(token, scope);
            }
        });
    }

    /// <summary>
    /// Uses the line itself as the repeat key.
    /// </summary>
    private static void WriteGated(string gateKey, string line) {
        WriteGated(gateKey, line, line);
    }

    /// <summary>
    /// Always writes the line locally. The second argument is the line only when WireRepeatLogGate
    /// allows sending it to the wire, and null otherwise.
    /// </summary>
    private static void WriteGated(string gateKey, string repeatKey, string line) {
        var shouldSend = WireRepeatLogGate.ShouldSendToWire(
            gateKey, repeatKey, Environment.TickCount);
        AppLog.Write(line, shouldSend ? line : null);
    }

    /// <summary>
    /// Like WriteGated with the line as the repeat key, plus a 3600000 argument that equals one
    /// hour in Environment.TickCount milliseconds.
    /// </summary>
    private static void WriteGatedHourly(string gateKey, string line) {
        var shouldSend = WireRepeatLogGate.ShouldSendToWire(
            gateKey, line, Environment.TickCount, 3600000);
        AppLog.Write(line, shouldSend ? line : null);
    }

    private void LoadEmailGate() {
        // Demo mode never carries a mark.
        if (_demo) {
            _emailGate = null;
            return;
        }
        _emailGate = ReadEmailGateMark();
    }

    /// <summary>
    /// A stored value that fails to parse is treated as no mark.
    /// </summary>
    internal static EmailGateMark ReadEmailGateMark() {
        try {
            return EmailGateMark.Parse(AppSettings.EmailGate);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Email counts as known when PaymentForm would not require the email step for the stored
    /// account email.
    /// </summary>
    private static bool EmailKnownNow() {
        return !PaymentForm.EmailStepRequired(false, true, ReadAccountEmail(), false);
    }

    private void StoreEmailGate(EmailGateMark mark, string word, string reason) {
        // The in-memory mark changes even if persisting fails. The write failure and the
        // transition line are both logged.
        _emailGate = mark;
        try {
            AppSettings.EmailGate = mark == null ? null : mark.ToStored();
        }
        catch (Exception ex) {
            AppLog.Write("email_gate_write_fail " + ex.GetType().Name);
        }
        AppLog.Write(EmailAfterPay.MarkLine(word, reason));
    }

    // An email-less pay attempt happened for this profile (the deferred option or a
    // payment-link error).
    internal void NoteEmailDeferred() {
        NoteEmailDeferred(_account);
    }

    private void NoteEmailDeferred(AccountState account) {
        if (_demo) return;
        // The paid flag passed in is true only for an account whose status is exactly "active" and
        // that is not a trial.
        var updated = EmailAfterPay.PayCreated(
            _emailGate,
            DateTime.UtcNow,
            account == null ? null : account.AccountId,
            ParseUtc(account == null ? null : account.ExpireAt),
            account != null
                && string.Equals(account.Status, "active", StringComparison.Ordinal)
                && !account.IsTrial,
            EmailKnownNow());
        // PayCreated returns the same instance when nothing changes, so reference equality skips
        // storing and logging.
        if (ReferenceEquals(updated, _emailGate)) return;
        StoreEmailGate(updated, "deferred", "pay_created");
    }

    // The single place the mark changes state after this point; only real
    // transitions are stored and logged.
    internal void RaiseEmailGate(string reason, bool successScreen, AccountState me) {
        if (_demo) return;
        var before = _emailGate;
        var account = me ?? _account;
        var known = EmailKnownNow();
        // Status and expiry come only from a fresh me result, while the account id and HasEmail
        // fall back to _account.
        var updated = EmailAfterPay.Advance(
            before,
            DateTime.UtcNow,
            account == null ? null : account.AccountId,
            me == null ? null : me.Status,
            ParseUtc(me == null ? null : me.ExpireAt),
            account == null ? null : account.HasEmail,
            known,
            successScreen);
        // A null result means the mark was cleared. A different non-null instance means required,
        // tagged paid from the success screen and me_active otherwise.
        if (!ReferenceEquals(before, updated))
        {
            if (updated == null)
                StoreEmailGate(null, "cleared", ClearReason(before, account, known));
            else
                StoreEmailGate(updated, "required", successScreen ? "paid" : "me_active");
        }
        // becameRequired is true only for a transition to a non-null mark, but the change handler
        // runs on every call.
        OnEmailGateChanged(reason, !ReferenceEquals(before, updated) && updated != null);
    }

    // Why the mark ended: ownership first, then an email save.
    internal static string ClearReason(EmailGateMark before, AccountState account, bool emailKnown) {
        // For example, a mark for account A with current account B gives account_changed, even
        // when the email is also known. An empty id on either side skips this check.
        if (before != null
            && account != null
            && !string.IsNullOrEmpty(account.AccountId)
            && !string.IsNullOrEmpty(before.Account)
            && !string.Equals(account.AccountId, before.Account, StringComparison.Ordinal)) {
            return "account_changed";
        }
        if (emailKnown) return "email_saved";
        if (account != null && account.HasEmail == true) return "has_email";
        return "expired";
    }

    private void NoteMeForEmailGate(AccountState me) {
        // Only an existing mark is advanced from a background /me result.
        if (_demo || me == null || _emailGate == null) return;
        // Marshalled to the UI thread because RaiseEmailGate reads and writes _emailGate and may
        // open a window.
        OnUi(new MethodInvoker(() =>
            RaiseEmailGate(EmailGateReasonPaidBg, false, me)));
    }

    private void OnEmailGateChanged(string reason, bool becameRequired) {
        ShowEmailGateIfDue(reason, becameRequired);
    }

    private void ShowEmailGateIfDue(string reason, bool becameRequired) {
        // The broadcast bar is refreshed for every reason, before the panel check.
        UpdateBroadcastBar();
        if (!EmailGatePanel()) return;
        // Editor window, if ready now; tray balloon, if it is not.
        if (reason == EmailGateReasonPaidNow || reason == EmailGateReasonConnect || reason == EmailGateReasonBanner) {
            OpenEmailGateScreen(reason);
            return;
        }
        // Launch tries the screen once, through AutoShowEmailGate's visibility rules.
        if (reason == EmailGateReasonLaunch) {
            AutoShowEmailGate(reason);
            return;
        }
        // paid_bg (authoritative repair)
        if (reason == EmailGateReasonPaidBg && becameRequired) AutoShowEmailGate(reason);
    }

    private void AutoShowEmailGate(string reason) {
        if (_emailGateAutoShown) return;
        // When the window is hidden or minimized, or the launch came from Windows, a tray balloon
        // is tried instead. The auto-show flag then stays unset, so a later call can still open
        // the screen.
        if (!Visible || WindowState == FormWindowState.Minimized
            || (reason == EmailGateReasonLaunch && LaunchedByWindows)) {
            ShowEmailGateToast("Остался один шаг — укажите почту, и можно подключаться.");
            return;
        }
        _emailGateAutoShown = true;
        OpenEmailGateScreen(reason);
    }

    // Tray balloon: shown at most once per run; a failure is only logged.
    private void ShowEmailGateToast(string body) {
        if (_emailGateToastShown || _trayIcon == null) return;
        // The flag is set before the attempt, so a balloon that fails is not retried.
        _emailGateToastShown = true;
        try {
            ShowTrayNotice(TrayNoticeKind.EmailGate, "Оплата прошла", body);
        }
        catch (Exception ex) {
            AppLog.Write("email_gate_toast_fail " + ex.GetType().Name);
        }
    }
}
