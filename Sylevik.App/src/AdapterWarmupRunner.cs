/*
 * Runs a one-shot check that the packaged tunnel helper can bring up its adapter, and returns a
 * process exit code derived from the verdict. Run starts a watchdog thread first. RunCore then
 * probes the legacy single-instance mutex, checks the files and environment, and asks
 * AdapterWarmup.Preflight for a verdict. Only on Ok does it start TunProcess, wait for the
 * adapter, classify the result, record it and stop the helper. Both threads report through Record,
 * which keeps only the first outcome. If 75000 ms pass first, the watchdog records a timeout,
 * stops leftover helpers and ends the process.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Hidden one-shot proof that the packaged Wintun adapter comes up on this machine:
    /// start sylevik-tun.exe for real, wait for its adapter, record a verdict and stop it.
    /// A watchdog thread enforces an absolute time limit.
    /// </summary>
    internal static class AdapterWarmupRunner
    {
        /// <summary>
        /// How long the mutex probe waits before treating the legacy instance as busy.
        /// </summary>
        private const int MutexProbeMs = 250;
        private static readonly object Sync = new object();
        private static bool _recorded;
        private static int _exitCode = 4;
        /// <summary>
        /// Set by RunCore for the watchdog's orphan cleanup, so it is still null if the hard limit
        /// passes before RunCore reaches that step.
        /// </summary>
        private static string _tunExePath;

        public static int Run()
        {
            // The watchdog gets this start tick, so its 75000 ms limit counts from the entry to
            // Run and not from when the thread first runs.
            int t0 = Environment.TickCount;
            try
            {
                var watchdog = new Thread(WatchdogMain) { IsBackground = true, Name = "sylevik-warmup-watchdog" };
                watchdog.Start(t0);
            }
            catch (Exception e)
            {
                // Without a watchdog there is no hard limit, so the run gives up with Error before
                // anything else starts.
                return Record(AdapterWarmupOutcome.Error, 0, null, "watchdog " + e.GetType().Name);
            }

            AppLog.Write(
                "adapter_warmup start wait_ms="
                + 60000.ToString(CultureInfo.InvariantCulture)
                + " limit_ms="
                + 75000.ToString(CultureInfo.InvariantCulture));

            try
            {
                // If this throws after Record has already run, the catch below still returns the
                // first recorded exit code, because Record ignores later outcomes.
                return RunCore();
            }
            catch (Exception e)
            {
                AppLog.Write("adapter_warmup_fail " + e.GetType().Name + ": " + e.Message);
                return Record(AdapterWarmupOutcome.Error, 0, null, e.GetType().Name);
            }
        }

        private static int RunCore()
        {
            bool mutexFree = true;
            try
            {
                // Deliberately the legacy mutex: a warmup that coexisted with a live instance
                // would hand back a false proof.
                bool acquired;
                // A null handle (not acquired in time) marks the mutex as not free. A probe that
                // throws leaves mutexFree true, so preflight goes on.
                using (Mutex busy = Program.TryAcquireNamedMutex("Global\\Sylevik.Legacy.SingleInstance", MutexProbeMs, out acquired))
                {
                    if (busy == null) mutexFree = false;
                    else
                    {
                        // The probe only tests availability, so an acquired mutex is released at
                        // once. ReleaseMutex throws ApplicationException when this thread does not
                        // own it, and that is ignored.
                        try { busy.ReleaseMutex(); } catch (ApplicationException) { }
                    }
                }
            }
            catch (Exception e) { AppLog.Write("adapter_warmup mutex_probe_fail " + e.GetType().Name); }

            string exeDir = Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty;
            string tun = Path.Combine(exeDir, "sylevik-tun.exe");
            string wintun = Path.Combine(exeDir, "wintun.dll");
            _tunExePath = tun;
            bool tunPresent = File.Exists(tun);
            bool wintunPresent = File.Exists(wintun);

            EnvironmentReport env = null;
            try { env = EnvironmentReport.Collect(exeDir); }
            catch (Exception e) { AppLog.Write("adapter_warmup env_fail " + e.GetType().Name); }

            // DriverInstalled is passed on only from a complete snapshot and is otherwise unknown
            // (null), while IsWindows7 is passed whenever any report exists.
            bool envOk = env != null && env.Complete;
            TunnelBlockReason gate =
                TunnelCapability.Evaluate(env, TunnelBlockReason.None).Reason;

            string detail = null;
            AdapterWarmupOutcome preflight = AdapterWarmup.Preflight(
                mutexFree, tunPresent, wintunPresent,
                envOk ? env.DriverInstalled : null,
                env != null ? env.IsWindows7 : null,
                gate, ref detail);

            AppLog.Write(
                "adapter_warmup preflight busy=" + (mutexFree ? "no" : "yes")
                + " tun=" + (tunPresent ? "yes" : "no")
                + " wintun=" + (wintunPresent ? "yes" : "no")
                + " driver=" + (envOk ? Tri(env.DriverInstalled) : "?")
                + " win7=" + (env == null ? "?" : Tri(env.IsWindows7))
                + " gate=" + gate
                + " snapshot=" + (envOk ? "ok" : "partial"));

            // Any non-Ok preflight is recorded with zero elapsed time and no exit code, and the
            // helper is never started.
            if (preflight != AdapterWarmupOutcome.Ok)
                return Record(preflight, 0, null, detail);

            string log = AppPaths.TunLogPath;
            using (TunProcess tp = new TunProcess())
            {
                int bringUpStarted = Environment.TickCount;
                tp.Start(tun, log);
                AppLog.Write("adapter_warmup tun_process status=ok elapsed_ms="
                    + (Environment.TickCount - bringUpStarted).ToString(CultureInfo.InvariantCulture));

                int waitStarted = Environment.TickCount;
                int ifIndex = 0;
                // The 60000 ms wait leaves about 15000 ms of the watchdog's 75000 ms for starting,
                // recording and stopping.
                bool ready = tp.WaitForAdapter(60000, out ifIndex);
                int waitElapsed = Environment.TickCount - waitStarted;
                // Liveness is sampled right after the wait so ClassifyWait can tell a helper that
                // died from one that is still running without an adapter.
                bool alive = tp.IsRunning;

                AdapterWarmupOutcome r = AdapterWarmup.ClassifyWait(ready, alive);
                int? exitCode = null;
                string code = null;
                // Only a NoFiles result gathers diagnostics: the helper's exit code and a failure
                // code from the last 4096 bytes of its log. If reading the tail fails, the code
                // stays null.
                if (r == AdapterWarmupOutcome.NoFiles)
                {
                    exitCode = tp.LastExitCode;
                    try { code = TunnelFailureCode.Extract(TunProcess.ReadLogTail(log, 4096)); }
                    catch (Exception) { }

                    if (TunnelFailure.CodesShowPromptDeclined(code))
                        AppLog.Write(TunnelFailure.PromptDeclinedLine("warmup"));
                }

                AppLog.Write("adapter_warmup tun_adapter status=" + (ready ? "ok" : "fail")
                    + " elapsed_ms=" + waitElapsed.ToString(CultureInfo.InvariantCulture)
                    + " process=" + (alive ? "alive" : "dead")
                    + (ready ? " if=" + ifIndex.ToString(CultureInfo.InvariantCulture) : string.Empty));

                // Recording comes before Stop, so the verdict is saved even if stopping overruns
                // the hard limit. A later timeout Record from the watchdog then returns this same
                // code.
                int recordedCode = Record(r, waitElapsed, exitCode, code);

                int stopStarted = Environment.TickCount;
                tp.Stop(3000, 5000);
                AppLog.Write("adapter_warmup tun_stop elapsed_ms="
                    + (Environment.TickCount - stopStarted).ToString(CultureInfo.InvariantCulture)
                    + " process=" + (tp.IsRunning ? "alive" : "dead"));

                return recordedCode;
            }
        }

        private static int Record(AdapterWarmupOutcome outcome, int elapsedMs, int? exitCode, string detail)
        {
            lock (Sync)
            {
                // For example, once RunCore records Ok, a watchdog Record(Timeout) only gets Ok's
                // exit code back and saves nothing.
                if (_recorded) return _exitCode;
                _recorded = true;
                _exitCode = AdapterWarmup.ExitCodeFor(outcome);

                string value = AdapterWarmup.FormatValue(outcome, elapsedMs, exitCode, detail);
                // A failed save is only logged; the exit code stays the same.
                bool saved = AdapterWarmup.TrySave(value, null);

                AppLog.Write("adapter_warmup " + value
                    + " exit=" + _exitCode.ToString(CultureInfo.InvariantCulture)
                    + " saved=" + (saved ? "yes" : "no"));
                return _exitCode;
            }
        }

        /// <summary>
        /// Records "hard_limit" once the absolute time limit has passed, stops any owned
        /// sylevik-tun.exe orphans and exits the process.
        /// </summary>
        private static void WatchdogMain(object state)
        {
            int startedAt = (int)state;
            try
            {
                // For example, with a start tick of 1000 and a current tick of 6000, remain is
                // 75000 - 5000 = 70000 ms of sleep.
                int remain = 75000 - (Environment.TickCount - startedAt);
                if (remain > 0) Thread.Sleep(remain);

                int code = Record(AdapterWarmupOutcome.Timeout,
                    Environment.TickCount - startedAt, null, "hard_limit");

                try
                {
                    TunOrphanStopResult o = TunProcess.StopOwnedOrphans(_tunExePath, 1000, 1000);
                    AppLog.Write("adapter_warmup hard_limit tun_stop {" + ((OwnedProcessStopResult)o).Summary() + "}");
                }
                catch (Exception e) { AppLog.Write("adapter_warmup hard_limit tun_stop_fail " + e.GetType().Name); }

                AppLog.Write("adapter_warmup hard_limit exit="
                    + code.ToString(CultureInfo.InvariantCulture));
                // This ends the whole process, including a main thread that is still inside
                // RunCore.
                Environment.Exit(code);
            }
            // The runtime aborts this background thread when Run has returned; that is no failure.
            catch (ThreadAbortException) { }
            catch (Exception) { Environment.Exit(2); }
        }

        private static string Tri(bool? value)
        {
            // Renders a tri-state value for the preflight log line, with "?" for unknown.
            return value == null ? "?" : (value.Value ? "yes" : "no");
        }
    }
}
