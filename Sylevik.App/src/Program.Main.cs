/*
 * Main reads command-line flags and picks one launch mode. It can run a headless job (network
 * restore, adapter warmup or retention offer), a UI preview, an update-guard check, or the full
 * application. For the full application it takes a machine-wide named mutex so only one instance
 * runs, and it repairs a dead system proxy left by an earlier crash. It then builds the telemetry
 * client, logs start-up facts and runs MainForm until the form closes, then flushes telemetry.
 * Crash handlers are subscribed before anything else and lead to ReportCrashAsync, which logs,
 * undoes network state and exits. HwidStep paces device-id gathering by flushing pending logs
 * within a shared time budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    // Точка входа Windows Forms-версии Sylevik.
    internal static partial class Program
    {
        private const string PreviewArgument = "--ui-preview";
        /// <summary>
        /// Hidden mode that only restores network state. Main checks it before every other flag and
        /// returns right after the restore.
        /// </summary>
        private const string RestoreNetworkArgument = "--restore-network";
        // Только для RestoreNetworkArgument.
        internal const string AfterInstallArgument = "--after-install";
        /// <summary>
        /// Set when an update-guard task starts the app. Main exits early unless no installer is
        /// running, installer phases are fresh and no other instance holds the mutex.
        /// </summary>
        internal const string UpdateGuardArgument = "--update-guard";

        /// <summary>
        /// Each step flush waits at most HwidStepFlushMs, and all waits since the last gather start
        /// share HwidStepBudgetMs. For example, after 900 ms spent the next wait is min(250, 100) =
        /// 100 ms.
        /// </summary>
        internal const int HwidStepFlushMs = 250;
        internal const int HwidStepBudgetMs = 1000;
        /// <summary>
        /// Milliseconds already spent flushing in the current gather. HwidStep resets it on the
        /// smbios step line, and it is only read or changed through Interlocked and Volatile.
        /// </summary>
        private static int _hwidStepSpentMs;

        /// <summary>
        /// Returns the remaining allowance, clamped to the range 0..HwidStepFlushMs, and a negative
        /// spent value counts as 0. Spent -5 gives 250, spent 800 gives 200, and spent 1200 gives
        /// 0.
        /// </summary>
        internal static int HwidStepWaitMs(int spentMs)
        {
            return Math.Max(
                0,
                Math.Min(HwidStepFlushMs, HwidStepBudgetMs - Math.Max(0, spentMs)));
        }

        /// <summary>
        /// Ordinal, exact match against the line DeviceId produces for the smbios step. HwidStep
        /// treats this line as the start of a new gather and resets the budget.
        /// </summary>
        internal static bool HwidStepStartsGather(string line)
        {
            return string.Equals(
                line,
                DeviceId.StepLine("smbios"),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Installed as DeviceId.StepSink, so it sees every step. Each step is logged, then up to
        /// the allowed wait is spent persisting pending telemetry and flushing the log. Both calls
        /// get the same wait value.
        /// </summary>
        private static void HwidStep(string line)
        {
            AppLog.Write(line);
            if (HwidStepStartsGather(line))
            {
                Interlocked.Exchange(ref _hwidStepSpentMs, 0);
            }
            int wait = HwidStepWaitMs(Volatile.Read(ref _hwidStepSpentMs));
            if (wait <= 0)
            {
                return;
            }
            // The time actually elapsed is charged, not the planned wait, so a fast flush leaves
            // budget for later steps.
            int started = Environment.TickCount;
            TelemetryClient telemetry = _telemetry;
            if (telemetry != null)
            {
                telemetry.PersistPending(wait);
            }
            AppLog.Flush(wait);
            Interlocked.Add(ref _hwidStepSpentMs, Math.Max(0, Environment.TickCount - started));
        }
        /// <summary>
        /// Trace text from the start-up proxy check. RepairSystemProxyAtStart sets it to null when
        /// StartupTrace reports nothing, and Main then skips WatchProxyFromStart.
        /// </summary>
        private static string _proxyTraceAtStart = "unknown";

        /// <summary>
        /// The Global\ prefix makes the mutex visible across Windows sessions, so an instance
        /// running under another user is detected too.
        /// </summary>
        internal const string SingleInstanceMutexName = @"Global\Sylevik.Legacy.SingleInstance";
        private const int RestoreNetworkMutexWaitMs = 250;
        /// <summary>
        /// Restore mode is forced to end after 20 s. The watchdog then waits up to 1 s for its log
        /// line, calls exit with code 3, and kills the process if it is still alive 2 s later.
        /// </summary>
        private const int RestoreNetworkHardLimitMs = 20000;
        private const int RestoreNetworkWatchdogExitCode = 3;
        private const int RestoreNetworkWatchdogLogWaitMs = 1000;
        private const int RestoreNetworkWatchdogKillAfterMs = 2000;
        private static Mutex _singleInstanceMutex;
        private static TelemetryClient _telemetry;
        /// <summary>
        /// Filled by RepairSystemProxyAtStart before telemetry exists, and sent later by
        /// ReportProxyRepair.
        /// </summary>
        private static Dictionary<string, string> _proxyRepair; // null — чисто: чинить не понадобилось
        // Момент входа в Main.
        private static long _mainStartTimestamp;
        /// <summary>
        /// A 0/1 flag swapped with Interlocked.Exchange, so the late environment timer is armed at
        /// most once per process.
        /// </summary>
        private static int _lateEnvironmentArmed;
        /// <summary>
        /// Kept in a static field so the one-shot timer stays referenced until it fires.
        /// </summary>
        private static System.Threading.Timer _lateEnvironmentTimer;
        /// <summary>
        /// Once set to 1 it is never cleared, so only the first crash is reported, whichever
        /// handler sees it.
        /// </summary>
        private static int _reportingCrash; // обработчики независимы: параллельного flush'а не устраиваем

        [STAThread]
        static void Main(string[] args)
        {
            // Captured before anything else and handed to MainForm as ProcessStartTimestamp.
            _mainStartTimestamp = Stopwatch.GetTimestamp();

            // Подписка первой строкой: цепочка static-инициализаторов TelemetryClient/DeviceId на этой
            // машине роняла процесс ДО подписки на UnhandledException — тихое закрытие без записи.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            Application.ThreadException += OnThreadException;
            // Connects Core logging to AppLog before any Core call, so Core lines from the rest of
            // start-up reach the app log.
            CoreLog.SetSink(AppLog.Write, AppLog.Write);
            DeviceId.StepSink = HwidStep;
            LogBuildPair();
            // Each headless mode returns before the single-instance mutex and the telemetry client
            // below are created. The restore mode takes the mutex itself.
            if (HasArgument(args, RestoreNetworkArgument))
            {
                RunNetworkRestore(HasArgument(args, AfterInstallArgument));
                return;
            }
            if (HasArgument(args, "--prepare-adapter"))
            {
                Environment.ExitCode = AdapterWarmupRunner.Run();
                return;
            }
            if (HasArgument(args, "--retention-offer"))
            {
                Environment.ExitCode = RetentionRunner.Run();
                return;
            }

            // ReadPreviewMode returns an empty string for a bare flag, so only null means no
            // preview.
            string previewMode = ReadPreviewMode(args);
            if (previewMode != null)
            {
                RunUiPreview(previewMode, args); // без мьютекса и телеметрии — превью не трогает сеть
                return;
            }
            bool updateGuard = HasArgument(args, UpdateGuardArgument);
            if (updateGuard)
            {
                // If the installer's silent mutex exists, the guard exits without doing anything.
                if (InstallerPresence.SilentMutexExists())
                {
                    AppLog.Write("update_guard skip reason=setup_running", null);
                    FlushLocalLogBeforeExit();
                    return;
                }
                // Without fresh installer-phase evidence the guard launch is stale. It removes its
                // scheduled task, logs the removal only when something was there, and exits.
                if (!InstallerPhasesFile.HasFreshEvidence(DateTime.UtcNow))
                {
                    UpdateGuardRemoveResult removal = UpdateGuardTask.RemoveIfPresent();
                    if (removal.Kind != UpdateGuardRemoveKind.Absent)
                    {
                        AppLog.Write(UpdateGuardTask.ResultLine(removal, 0, "guard_start"), null);
                    }
                    AppLog.Write("update_guard skip reason=stale", null);
                    FlushLocalLogBeforeExit();
                    return;
                }
            }
            bool autostart = HasArgument(args, "--autostart");
            // Parsed before the mutex so that a second instance can forward the command to the one
            // already running.
            UriCommand pendingCommand = UriScheme.ParseCommand(args);

            bool createdNew;
            try
            {
                // Opened with initiallyOwned true, and createdNew reports whether this process
                // created it. Any exception is treated as another instance already running.
                _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);
            }
            catch (UnauthorizedAccessException)
            {
                createdNew = false; // чей-то мьютекс из другой сессии — не валим запуск, просто уступаем свет
            }
            catch (System.IO.IOException)
            {
                createdNew = false;
            }
            catch (Exception ex)
            {
                AppLog.Write("single_instance_mutex_fail " + ex.GetType().Name + ": " + ex.Message);
                createdNew = false;
            }
            if (!createdNew)
            {
                // Guard launches never forward anything. User launches forward their command, or
                // Show when there is none, and the message box appears only when forwarding
                // reports false.
                if (updateGuard)
                {
                    AppLog.Write("update_guard skip reason=already_running", null);
                    FlushLocalLogBeforeExit();
                    return;
                }
                if (UriScheme.ForwardToRunningInstance(pendingCommand == UriCommand.None ? UriCommand.Show : pendingCommand) == false)
                {
                    MessageBox.Show(
                        "Sylevik уже запущена — возможно, под другим пользователем Windows.\r\n\r\nОдновременно работать может только один экземпляр: программа меняет сетевые настройки всего компьютера, и два экземпляра сломали бы их друг другу.",
                        "Sylevik",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                return;
            }

            // Страховка против прошлого падения между propagate и откатом: пока это был последний
            // локальный прокси, рубильник в браузерах торчал на мёртвом порту — «не работает ни один сайт».
            try
            {
                // Runs before telemetry exists, so its outcome is parked in _proxyRepair and sent
                // later by ReportProxyRepair.
                RepairSystemProxyAtStart();
            }
            catch (Exception)
            {
            }

            // Becomes an empty string when there is no cached id, which is later reported as
            // hwid_cached=false.
            string deviceId = DeviceIdCache.Load() ?? String.Empty;

            // Телеметрию инициализируем как можно раньше — чтобы фиксировать даже падения запуска.
            bool telemetryEnabled;
            try
            {
                telemetryEnabled = AppSettings.TelemetryEnabled;
            }
            catch (Exception telemetryReadEx)
            {
                AppLog.Write("telemetry_setting_read_fail " + telemetryReadEx.GetType().Name + ": " + telemetryReadEx.Message);
                telemetryEnabled = true; // если ключ не читается — считаем, что телеметрия включена
            }
            _telemetry = new TelemetryClient("https://sylevik.example", deviceId, AppSettings.AppTag)
            {
                Enabled = telemetryEnabled,
            };
            // From here on, every app log line is also sent as an app_log telemetry event. The
            // second delegate always returns true, so streaming is never switched off here.
            AppLogStream.Configure(
                line => _telemetry.Track("app_log", "info", line, null),
                () => true,
                () => _telemetry.Flush());
            // Needs _telemetry, so it runs right after the client is built.
            ReportProxyRepair();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Регистрируем обработчик URI-схемы — чтобы страницы на сайте могли открывать программу с командами.
            try
            {
                UriScheme.EnsureRegistered();
            }
            catch (Exception)
            {
            }

            int launchCount = 0;
            try
            {
                // launchCount stays 0 when the settings store cannot be updated.
                launchCount = AppSettings.BumpLaunchCount();
            }
            catch (Exception)
            {
            }

            // Computed before the app_start line so that launch_by is logged right after it.
            LaunchByKind launchBy = ComputeLaunchBy(updateGuard, autostart);
            AppLog.Write("app_start Sylevik 1.4.132 (legacy, " + AppSettings.ProcessArch + " на " + AppSettings.OsDescription
                + "), запуск: " + (autostart ? "Windows при входе" : "вручную")
                + ", since_boot_s=" + (SystemUptime.Milliseconds() / 1000).ToString(CultureInfo.InvariantCulture));
            AppLog.Write("launch_by=" + LaunchByPolicy.Wire(launchBy));
            if (updateGuard)
            {
                // A guard launch that reached this point removes its own scheduled task on a pool
                // thread and logs the result without delaying start-up.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        AppLog.Write(UpdateGuardTask.ResultLine(UpdateGuardTask.RemoveIfPresent(), 0, "guard_start"));
                    }
                    catch (Exception deleteEx)
                    {
                        AppLog.Write("update_guard delete_fail " + deleteEx.GetType().Name);
                    }
                });
            }
            string osHeader = OsVersion.Header();
            // An empty OS header is logged as unknown and sent as '?' in telemetry.
            AppLog.Write(osHeader.Length == 0 ? "windows version unknown, X-Ion-OS not sent" : "X-Ion-OS: " + osHeader);
            ReportAdapterWarmup();
            // Telemetry gets only the text before the first space, so a header 'abc def' gives os
            // 'abc'. A header with no space is sent whole.
            int osSpace = osHeader.IndexOf(' ');
            _telemetry.Track("app_start", "info", null, new Dictionary<string, string>
            {
                  { "version", "1.4.132" },
                  { "build", "legacy" },
                  { "os", osHeader.Length == 0 ? "?" : osSpace > 0 ? osHeader.Substring(0, osSpace) : osHeader },
                  { "os_arch", AppSettings.Arch },
                  { "arch", AppSettings.Arch },
                  { "process_arch", AppSettings.ProcessArch },
                  { "launch_count", AppSettings.FormatInt(launchCount) },
                  { "hwid_cached", deviceId.Length > 0 ? "true" : "false" },
              });
            // Sends app_start before the environment report and the main window are started.
            _telemetry.Flush();
            ReportEnvironment();

            MainForm mainForm = new MainForm(_telemetry, deviceId);
            // Null means StartupTrace found nothing, so there is nothing for the form to watch.
            if (_proxyTraceAtStart != null)
            {
                mainForm.WatchProxyFromStart(_proxyTraceAtStart);
            }
            mainForm.PendingCommand = pendingCommand;
            mainForm.LaunchedByWindows = autostart;
            mainForm.LaunchBy = launchBy;
            mainForm.StartedByUpdateGuard = updateGuard;
            mainForm.ProcessStartTimestamp = _mainStartTimestamp;
            // Blocks until the main form closes. The lines after it are the normal shutdown path.
            Application.Run(mainForm);

            AppLog.Write("app_stop");
            _telemetry.Track("app_stop", "info");
            // Waits up to 3 s for queued events before disposing the client.
            _telemetry.FlushBlocking(3000);
            _telemetry.Dispose();
            GC.KeepAlive(_singleInstanceMutex); // Mutex освобождается автоматически при завершении процесса
        }

        /// <summary>
        /// Runs on a pool thread. It refreshes the tunnel diagnosis, logs the environment report
        /// (or a freshly collected one when TunnelGate has none), and arms a late collection if the
        /// report is incomplete. It then sends the data as a second app_start event tagged env,
        /// with tunnel set to ok or the failure reason.
        /// </summary>
        private static void ReportEnvironment()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    TunnelDiagnosis diagnosis = TunnelGate.Refresh(false);
                    EnvironmentReport report = TunnelGate.Environment ?? EnvironmentReport.Collect(null);
                    foreach (string line in report.LogLines())
                    {
                        AppLog.Write(line);
                    }
                    string tunnel = diagnosis.Available ? "ok" : diagnosis.Reason.ToString();
                    AppLog.Write("env tunnel=" + tunnel);
                    if (!report.Complete)
                    {
                        ScheduleLateEnvironment();
                    }
                    TelemetryClient telemetry = _telemetry;
                    if (telemetry != null)
                    {
                        Dictionary<string, string> data = report.TelemetryData();
                        data["tunnel"] = tunnel;
                        telemetry.Track("app_start", "info", "env", data);
                        telemetry.Flush();
                    }
                }
                catch (Exception envEx)
                {
                    // An exception escaping a pool thread ends the process, so even the failure
                    // log is guarded.
                    try
                    {
                        AppLog.Write("env_report_fail " + envEx.GetType().Name + ": " + envEx.Message);
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Returns true only on the first call. Later calls find the flag already set and return
        /// false, even if creating the timer failed. The timer fires once after LateCollectDelayMs,
        /// because its period is Infinite, and only logs LateLogLines.
        /// </summary>
        internal static bool ScheduleLateEnvironment()
        {
            if (Interlocked.Exchange(ref _lateEnvironmentArmed, 1) != 0)
            {
                return false;
            }
            try
            {
                _lateEnvironmentTimer = new System.Threading.Timer(delegate
                {
                    try
                    {
                        foreach (string line in EnvironmentReport.Collect(null).LateLogLines())
                        {
                            AppLog.Write(line);
                        }
                    }
                    catch (Exception lateEx)
                    {
                        try
                        {
                            AppLog.Write("env_report_fail late " + lateEx.GetType().Name);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }, null, EnvironmentReport.LateCollectDelayMs, Timeout.Infinite);
            }
            catch (Exception)
            {
            }
            return true;
        }

        private static void ReportAdapterWarmup()
        {
            try
            {
                bool resultFileRemoved;
                // A null result means nothing is logged. Otherwise the result is logged, plus a
                // note when its result file was not removed.
                string result = AdapterWarmup.TryTakeOnce(null, out resultFileRemoved);
                if (result == null)
                {
                    return;
                }
                AppLog.Write("adapter_warmup_result=" + result);
                if (!resultFileRemoved)
                {
                    AppLog.Write("adapter_warmup_result_file_kept");
                }
            }
            catch (Exception warmupEx)
            {
                AppLog.Write("adapter_warmup_result_fail " + warmupEx.GetType().Name);
            }
        }

        /// <summary>
        /// Reads the start-up proxy trace and logs the current proxy state, including whether
        /// anything listens on our port. It then restores the proxy backup. When the policy says
        /// the proxy should be turned off, it rereads the state and records fixed or failed in
        /// _proxyRepair.
        /// </summary>
        private static void RepairSystemProxyAtStart()
        {
            SystemProxy proxy = new SystemProxy(null)
            {
                ListenerConfirmDelayMs = 3000,
            };
            string trace;
            SystemProxyState startupState = null;
            try
            {
                // The existence of the config file is passed in. A throw becomes trace read_fail,
                // so the checks and restore below still run.
                trace = proxy.StartupTrace(File.Exists(AppPaths.ConfigPath), out startupState);
            }
            catch (Exception traceEx)
            {
                AppLog.Write("proxy_trace_read_fail " + traceEx.GetType().Name + ": " + traceEx.Message);
                trace = "read_fail";
            }
            // A null trace means the state is logged and both the backup restore and the repair
            // are skipped.
            if (trace == null)
            {
                _proxyTraceAtStart = null;
                AppLog.Write("env " + startupState.Describe() + " listener=? trace=none");
                return;
            }
            _proxyTraceAtStart = trace;

            SystemProxyState before = null;
            try
            {
                before = proxy.ReadState();
            }
            catch (Exception readEx)
            {
                AppLog.Write("proxy_state_read_fail " + readEx.GetType().Name + ": " + readEx.Message);
            }
            // Only a proxy marked Ours has a port worth probing. Otherwise port stays 0, the log
            // shows listener=?, and listening stays false.
            int port = before != null && before.Ours ? before.Port : 0;
            bool listening = port > 0 && proxy.SomeoneListensOn(before.Server);
            if (before != null)
            {
                AppLog.Write("env " + before.Describe() + " listener=" + (port <= 0 ? "?" : listening ? "да" : "нет") + " trace=" + trace);
            }
            // ShouldTurnOff decides from the enable flag, server and listener result whether the
            // proxy is dead. The backup restore below runs either way.
            bool repairing = before != null && ProxyRepairPolicy.ShouldTurnOff(before.Enable, before.Server, listening, false);
            if (repairing)
            {
                AppLog.Write("proxy_repair_start " + before.Describe());
            }
            bool restored;
            try
            {
                restored = proxy.RestoreFromBackupIfAny();
            }
            catch (Exception repairEx)
            {
                AppLog.Write("proxy_repair_fail " + repairEx.GetType().Name + ": " + repairEx.Message);
                restored = false;
            }
            // When no repair is under way, only the restore has happened and nothing is recorded.
            if (!repairing)
            {
                return;
            }
            SystemProxyState after = null;
            try
            {
                after = proxy.ReadState();
            }
            catch (Exception)
            {
            }
            // Success is judged from a fresh read showing Enable 0. A failed read counts as
            // failure.
            bool turnedOff = after != null && after.Enable == 0;
            AppLog.Write(turnedOff
                ? "proxy_repair_done: мёртвый системный прокси выключен, интернет вернулся"
                : "proxy_repair_failed: выключить системный прокси не удалось");
            _proxyRepair = new Dictionary<string, string>
            {
                { "proxyRepair", turnedOff ? "fixed" : "failed" },
                { "proxyPort", before.Port.ToString(CultureInfo.InvariantCulture) },
                { "proxyFromConnections", before.ConnectionsProxyOn ? "true" : "false" },
                { "proxyRestore", restored ? "ok" : "blocked" },
            };
        }

        /// <summary>
        /// Sends the parked repair result as an app_start warning. A null dictionary means no
        /// repair was needed.
        /// </summary>
        private static void ReportProxyRepair()
        {
            Dictionary<string, string> repair = _proxyRepair;
            if (repair == null)
            {
                return;
            }
            try
            {
                _telemetry.Track("app_start", "warning", "dead system proxy found at start", repair);
                _telemetry.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Trimmed, case-insensitive exact match. A null array or null items never match.
        /// </summary>
        internal static bool HasArgument(string[] args, string name)
        {
            if (args == null)
            {
                return false;
            }
            foreach (string arg in args)
            {
                if (arg != null && string.Equals(arg.Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the active installer-phases snapshot, if any, for its age and relaunch value. Any
        /// failure leaves phasesFresh false and relaunch null, and LaunchByPolicy.Compute combines
        /// these with the two launch flags.
        /// </summary>
        private static LaunchByKind ComputeLaunchBy(bool startedByGuard, bool startedByWindows)
        {
            bool phasesFresh = false;
            string relaunch = null;
            try
            {
                InstallerPhasesFile.Snapshot snapshot = InstallerPhasesFile.TryLoadActive();
                if (snapshot != null)
                {
                    phasesFresh = LaunchByPolicy.PhasesFreshForInstaller(DateTime.UtcNow - snapshot.ModifiedUtc);
                    relaunch = snapshot.Parse().Relaunch;
                }
            }
            catch (Exception)
            {
            }
            return LaunchByPolicy.Compute(startedByGuard, startedByWindows, phasesFresh, relaunch);
        }

        /// <summary>
        /// Gives the local log up to 1 s to write before an early return from Main. Any failure is
        /// ignored.
        /// </summary>
        private static void FlushLocalLogBeforeExit()
        {
            try
            {
                AppLog.Flush(1000);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles exceptions on the WinForms UI thread without blocking the handler. The first
        /// report ends with Environment.Exit.
        /// </summary>
        private static async void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            await ReportCrashAsync(e.Exception);
        }

        /// <summary>
        /// Blocks until the report finishes, because the runtime can end the process once this
        /// handler returns. A non-Exception object is passed on as null.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ReportCrashAsync(e.ExceptionObject as Exception).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Compares the app and Core assembly versions and logs build_mismatch only when
        /// InstallIntegrity says they differ. Any failure is swallowed.
        /// </summary>
        private static void LogBuildPair()
        {
            try
            {
                Version appVersion = typeof(Program).Assembly.GetName().Version;
                Version coreVersion = typeof(AppLog).Assembly.GetName().Version;
                if (!InstallIntegrity.Mismatched(appVersion, coreVersion))
                {
                    return;
                }
                AppLog.Write("build_mismatch app=" + (appVersion == null ? null : appVersion.ToString())
                    + " core=" + (coreVersion == null ? null : coreVersion.ToString()));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only the first caller gets past the flag. It logs a summary and detail lines (limits 450
        /// and 64), sends the sanitized summary, and runs MainForm emergency cleanup. It then
        /// restores the proxy backup, flushes telemetry and the log for up to 3 s each, shows a
        /// message and exits with code 1. The message offers reinstall advice when InstallIntegrity
        /// recognises the exception.
        /// </summary>
        private static async Task ReportCrashAsync(Exception ex)
        {
            if (Interlocked.Exchange(ref _reportingCrash, 1) != 0)
            {
                return;
            }
            string report = CrashReportFormatter.Format(ex);
            string summary = "uncaught_exception " + CrashReportFormatter.Summary(report);
            try
            {
                AppLog.Write(summary);
                foreach (string detail in WireLines.PrepareTail(
                    report.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), 450, 64))
                {
                    AppLog.Write("crash_detail " + detail);
                }
                TelemetryClient telemetry = _telemetry;
                if (telemetry != null)
                {
                    telemetry.Track("uncaught_exception", "error", AppLogStream.SanitizeForWire(summary), null);
                }
            }
            catch (Exception)
            {
            }
            try
            {
                await MainForm.EmergencyCleanupAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            try
            {
                // Runs even if the cleanup above failed, so a saved proxy backup is still applied
                // before exit.
                new SystemProxy(null).RestoreFromBackupIfAny();
            }
            catch (Exception)
            {
            }
            try
            {
                if (_telemetry != null)
                {
                    _telemetry.FlushBlocking(3000);
                }
                AppLog.Flush(3000);
            }
            catch (Exception)
            {
            }
            // Shown after the flushes, so the report is already written while the user reads the
            // message.
            MessageBox.Show(
                InstallIntegrity.ShouldOfferReinstall(ex)
                    ? "Обновление установилось не полностью, поэтому программа не запускается.\n\nСкачайте Sylevik с сайта sylevik.example и установите поверх — подписка и настройки сохранятся."
                    : "Произошла непредвиденная ошибка, приложение будет закрыто.\n\nПодробности записаны в журнал.",
                "Sylevik",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            Environment.Exit(1);
        }
    }
}
