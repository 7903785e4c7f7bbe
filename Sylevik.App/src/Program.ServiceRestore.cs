/*
 * Hidden restore mode. Under a hard 20 s watchdog it waits briefly for the single-instance mutex
 * and, if it gets it, undoes network changes in a fixed order. The order is: stop orphan TUN
 * processes, kill orphan core processes, restore routes and DNS from a pending snapshot, then
 * restore the system proxy backup. Each phase logs a rollback_phase line with status and elapsed
 * time. A failing phase is logged and does not stop the next one, and a busy mutex skips the whole
 * restore.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>Скрытое восстановление маршрутов без UI.</summary>
    internal static partial class Program
    {
        /// <summary>
        /// The watchdog starts before the mutex wait, so even that wait is bounded. The mutex is
        /// released and closed in finally whatever the restore does.
        /// </summary>
        private static void RunNetworkRestore(bool afterInstall)
        {
            StartRestoreNetworkWatchdog();
            Mutex restoreMutex = null;
            bool abandoned = false;
            try
            {
                restoreMutex = TryAcquireNamedMutex(
                    SingleInstanceMutexName,
                    RestoreNetworkMutexWaitMs,
                    out abandoned);
            }
            catch (Exception mutexEx)
            {
                AppLog.Write("rollback_phase phase=instance_lock status=fail error=" + mutexEx.GetType().Name);
                return;
            }
            if (restoreMutex == null)
            {
                AppLog.Write("rollback_phase phase=instance_lock status=busy action=skip");
                return;
            }
            try
            {
                AppLog.Write("rollback_phase phase=instance_lock status=acquired abandoned=" + (abandoned ? "yes" : "no"));
                RunNetworkRestoreOwned(afterInstall);
            }
            finally
            {
                // ReleaseMutex throws ApplicationException when this thread does not own the
                // mutex. The exception is ignored so that Close still runs.
                try { restoreMutex.ReleaseMutex(); }
                catch (ApplicationException) { }
                restoreMutex.Close();
            }
        }

        /// <summary>
        /// A background thread, so it does not keep the process alive if the restore ends first.
        /// After 20 s it logs the timeout, starts a thread that kills the process 2 s later, and
        /// calls Environment.Exit(3).
        /// </summary>
        private static void StartRestoreNetworkWatchdog()
        {
            try
            {
                Thread watchdog = new Thread(delegate()
                {
                    Thread.Sleep(RestoreNetworkHardLimitMs);
                    try
                    {
                        // Logging runs on its own thread, joined for at most 1 s, so a blocked log
                        // cannot hold up the exit.
                        Thread logThread = new Thread(delegate()
                        {
                            AppLog.Write("rollback_phase phase=watchdog status=timeout limit_ms="
                                + RestoreNetworkHardLimitMs.ToString(CultureInfo.InvariantCulture));
                        });
                        logThread.IsBackground = true;
                        logThread.Name = "restore-network-watchdog-log";
                        logThread.Start();
                        logThread.Join(RestoreNetworkWatchdogLogWaitMs);
                    }
                    catch
                    {
                        // best-effort diagnostics only
                    }
                    try
                    {
                        Thread killThread = new Thread(delegate()
                        {
                            Thread.Sleep(RestoreNetworkWatchdogKillAfterMs);
                            try { Process.GetCurrentProcess().Kill(); }
                            catch { }
                        });
                        killThread.IsBackground = true;
                        killThread.Name = "restore-network-watchdog-kill";
                        killThread.Start();
                    }
                    catch
                    {
                        // best-effort
                    }
                    Environment.Exit(RestoreNetworkWatchdogExitCode);
                });
                watchdog.IsBackground = true;
                watchdog.Name = "restore-network-watchdog";
                watchdog.Start();
            }
            catch (Exception watchdogEx)
            {
                AppLog.Write("rollback_phase phase=watchdog status=fail error=" + watchdogEx.GetType().Name);
            }
        }

        /// <summary>
        /// Waits up to waitMs for the named mutex, which is opened unowned. Returns it owned, or
        /// returns null on timeout after closing the handle. An AbandonedMutexException still
        /// grants ownership, so it returns the mutex with abandoned set. Any other exception closes
        /// the handle and rethrows. An empty name or a negative wait throws, and the caller must
        /// release and close the returned mutex.
        /// </summary>
        internal static Mutex TryAcquireNamedMutex(string name, int waitMs, out bool abandoned)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            if (waitMs < 0)
            {
                throw new ArgumentOutOfRangeException("waitMs");
            }
            abandoned = false;
            Mutex mutex = new Mutex(false, name);
            try
            {
                try
                {
                    if (!mutex.WaitOne(waitMs, false))
                    {
                        mutex.Close();
                        return null;
                    }
                }
                catch (AbandonedMutexException)
                {
                    abandoned = true;
                }
                return mutex;
            }
            catch
            {
                mutex.Close();
                throw;
            }
        }

        /// <summary>
        /// Same start-up trace as a normal launch. A read failure yields read_fail, so the proxy
        /// restore still runs.
        /// </summary>
        private static string AfterInstallProxyTrace(SystemProxy proxy)
        {
            try
            {
                SystemProxyState ignored;
                return proxy.StartupTrace(File.Exists(AppPaths.ConfigPath), out ignored);
            }
            catch (Exception traceEx)
            {
                AppLog.Write("proxy_trace_read_fail " + traceEx.GetType().Name + ": " + traceEx.Message);
                return "read_fail";
            }
        }

        /// <summary>
        /// Phases run in order, each in its own try block, so one failure is logged and the next
        /// phase still runs. The final line reports the total time.
        /// </summary>
        private static void RunNetworkRestoreOwned(bool afterInstall)
        {
            int started = Environment.TickCount;
            AppLog.Write("rollback_phase phase=begin source=service");
            try
            {
                int tunStarted = Environment.TickCount;
                // Passes the path of the TUN executable in the application's base directory.
                TunOrphanStopResult tunOrphanStop = TunProcess.StopOwnedOrphans(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sylevik-tun.exe"));
                AppLog.Write("rollback_phase phase=tun_stop status=done elapsed_ms="
                    + (Environment.TickCount - tunStarted).ToString(CultureInfo.InvariantCulture)
                    + " detail={" + tunOrphanStop.Summary() + "}");
            }
            catch (Exception tunEx)
            {
                AppLog.Write("rollback_phase phase=tun_stop status=fail error=" + tunEx.GetType().Name);
            }
            try
            {
                int coreStarted = Environment.TickCount;
                bool coreKilled = XrayProcess.KillOrphans();
                AppLog.Write("rollback_phase phase=core_stop status=done killed=" + (coreKilled ? "yes" : "no")
                    + " elapsed_ms=" + (Environment.TickCount - coreStarted).ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception coreEx)
            {
                AppLog.Write("rollback_phase phase=core_stop status=fail error=" + coreEx.GetType().Name);
            }
            try
            {
                int routesStarted = Environment.TickCount;
                NetworkRoutes routes = new NetworkRoutes(null);
                // Runs only when a route snapshot is pending. Warnings are logged first. A failed
                // restore is logged with its error summary and reported as status partial, not
                // fail, because the call itself returned.
                if (routes.HasPendingSnapshot)
                {
                    RestoreResult routesRestore = routes.RestoreFromBackupIfAny(2500);
                    foreach (string warning in routes.Warnings)
                    {
                        AppLog.Write("route_restore_warning " + warning);
                    }
                    if (!routesRestore.Success)
                    {
                        AppLog.Write("route_restore_fail " + routesRestore.ErrorSummary);
                    }
                    AppLog.Write("rollback_phase phase=routes_dns status=" + (routesRestore.Success ? "ok" : "partial")
                        + " elapsed_ms="
                        + (Environment.TickCount - routesStarted).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    AppLog.Write("rollback_phase phase=routes_dns status=nothing elapsed_ms="
                        + (Environment.TickCount - routesStarted).ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception restoreEx)
            {
                AppLog.Write("route_restore_fail " + restoreEx.GetType().Name + ": " + restoreEx.Message);
                AppLog.Write("rollback_phase phase=routes_dns status=fail error=" + restoreEx.GetType().Name);
            }
            try
            {
                int proxyStarted = Environment.TickCount;
                SystemProxy systemProxy = new global::Sylevik.Core.SystemProxy(null)
                {
                    ListenerConfirmDelayMs = 3000,
                };
                // After install, the backup is restored only when a proxy trace exists, and a null
                // trace logs status nothing. Without afterInstall the backup is always restored
                // and no trace is logged.
                string trace = afterInstall
                    ? AfterInstallProxyTrace(systemProxy)
                    : null;
                if (afterInstall && trace == null)
                {
                    AppLog.Write("rollback_phase phase=system_proxy status=nothing trace=none elapsed_ms="
                        + (Environment.TickCount - proxyStarted).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    systemProxy.RestoreFromBackupIfAny();
                    AppLog.Write("rollback_phase phase=system_proxy status=done"
                        + (afterInstall ? " trace=" + trace : string.Empty)
                        + " elapsed_ms="
                        + (Environment.TickCount - proxyStarted).ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception systemEx)
            {
                AppLog.Write("rollback_phase phase=system_proxy status=fail error=" + systemEx.GetType().Name);
            }
            AppLog.Write("rollback_phase phase=complete elapsed_ms="
                + (Environment.TickCount - started).ToString(CultureInfo.InvariantCulture));
        }
    }
}
