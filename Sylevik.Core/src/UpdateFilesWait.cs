/*
 * Waits for a running update installer to put its files in place. UpdateFilesWaitPolicy holds the
 * pure rules: which files must exist, the first decision (Decide), the per-poll decision (Step)
 * and the log words. UpdateFilesWaiter drives the loop through injected delegates: Begin records
 * the start time and decides whether any wait is needed, then Wait sleeps and polls until Step
 * returns something other than Pending; Run does both. InstallerPresence supplies the live check
 * for a running installer, using a named mutex or a process name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

namespace Sylevik.Core
{
    public static class UpdateFilesWaitPolicy
    {
        public const int MaxWaitMs = 90000;

        public const int PollMs = 1000;

        /// <summary>
        /// Counts consecutive polls that must miss the installer before the wait ends, so one or
        /// two missed polls do not end it.
        /// </summary>
        public const int InstallerGoneGracePolls = 3;

        public const string WaitHintText = "Ждём, пока завершится обновление";

        /// <summary>
        /// A null directory becomes empty, which leaves bare file names that resolve against the
        /// current directory.
        /// </summary>
        public static IList<string> RequiredFiles(string installDir)
        {
            string dir = installDir ?? string.Empty;
            return new List<string>
            {
                Path.Combine(dir, "sylevik-core7.exe"),
                Path.Combine(dir, "sylevik-tun.exe"),
                Path.Combine(dir, "wintun.dll"),
            };
        }

        /// <summary>
        /// Any exception during the check, such as an invalid path, reads as "not all present"
        /// instead of propagating.
        /// </summary>
        public static bool AllPresent(string installDir)
        {
            try
            {
                foreach (string file in RequiredFiles(installDir))
                {
                    if (!File.Exists(file)) return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Present files win even when an installer is running; waiting starts only when files are
        /// missing and an installer is seen.
        /// </summary>
        public static UpdateFilesWaitOutcome Decide(bool filesPresent, bool installerRunning)
        {
            if (filesPresent) return UpdateFilesWaitOutcome.NotNeeded;
            if (!installerRunning) return UpdateFilesWaitOutcome.NoInstaller;
            return UpdateFilesWaitOutcome.Pending;
        }

        public static UpdateFilesWaitOutcome Step(
            bool filesPresent, bool installerRunning, int waitedMs,
            int pollsWithoutInstaller, bool cancelled)
        {
            // The order sets precedence: cancellation beats everything, present files beat a
            // vanished installer, and the timeout comes last, so files that appear on the poll
            // that crosses 90000 ms still give Ready. For example, an installer missing for 3
            // polls at 40000 ms gives InstallerGone, while 2 polls gives Pending.
            if (cancelled) return UpdateFilesWaitOutcome.Cancelled;
            if (filesPresent) return UpdateFilesWaitOutcome.Ready;
            if (!installerRunning && pollsWithoutInstaller >= InstallerGoneGracePolls)
            {
                return UpdateFilesWaitOutcome.InstallerGone;
            }
            if (waitedMs >= MaxWaitMs) return UpdateFilesWaitOutcome.Timeout;
            return UpdateFilesWaitOutcome.Pending;
        }

        public static string OutcomeWord(UpdateFilesWaitOutcome outcome)
        {
            switch (outcome)
            {
                case UpdateFilesWaitOutcome.NotNeeded: return "not_needed";
                case UpdateFilesWaitOutcome.NoInstaller: return "no_installer";
                case UpdateFilesWaitOutcome.Pending: return "pending";
                case UpdateFilesWaitOutcome.Ready: return "ready";
                case UpdateFilesWaitOutcome.Timeout: return "timeout";
                case UpdateFilesWaitOutcome.InstallerGone: return "installer_gone";
                case UpdateFilesWaitOutcome.Cancelled: return "cancelled";
                default: return "unknown";
            }
        }

        public static string LogLine(UpdateFilesWaitOutcome outcome, int waitedMs)
        {
            // Only NoInstaller changes the reason; every other outcome is logged as
            // reason=installer_running.
            string reason = outcome == UpdateFilesWaitOutcome.NoInstaller
                ? "no_installer" : "installer_running";
            return "update_files_wait reason=" + reason
                 + " waited_ms=" + Math.Max(0, waitedMs).ToString(CultureInfo.InvariantCulture)
                 + " outcome=" + OutcomeWord(outcome);
        }

        /// <summary>
        /// Uses a case-insensitive prefix match, so names with extra text after either prefix also
        /// match.
        /// </summary>
        public static bool LooksLikeInstallerProcess(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return false;
            return processName.StartsWith("SylevikLegacySetup",
                    StringComparison.OrdinalIgnoreCase)
                || processName.StartsWith("SylevikSetup",
                    StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>🎓 Само ожидание поверх UpdateFilesWaitPolicy: внешние проверки передаются делегатами, поэтому здесь нет диска, процессов и UI.</summary>
    public sealed class UpdateFilesWaiter
    {
        private readonly Func<bool> _filesPresent;
        private readonly Func<bool> _installerRunning;
        private readonly Func<bool> _cancelled;
        private readonly Action<int> _sleep;
        private readonly Func<int> _nowTicks;

        /// <summary>
        /// _begun stops Wait from running before Begin; _startTicks is the tick reading that
        /// WaitedMs is measured from.
        /// </summary>
        private bool _begun;
        private int _startTicks;

        public UpdateFilesWaiter(
            Func<bool> filesPresent,
            Func<bool> installerRunning,
            Func<bool> cancelled,
            Action<int> sleep,
            Func<int> nowTicks)
        {
            if (filesPresent == null) throw new ArgumentNullException("filesPresent");
            if (installerRunning == null) throw new ArgumentNullException("installerRunning");
            if (cancelled == null) throw new ArgumentNullException("cancelled");
            if (sleep == null) throw new ArgumentNullException("sleep");
            if (nowTicks == null) throw new ArgumentNullException("nowTicks");
            _filesPresent = filesPresent;
            _installerRunning = installerRunning;
            _cancelled = cancelled;
            _sleep = sleep;
            _nowTicks = nowTicks;
        }

        public int WaitedMs { get; private set; }

        public int Polls { get; private set; }

        /// <summary>
        /// Resets the counters on each call, so a waiter can be begun again. The outcome comes from
        /// a single probe of the files and the installer.
        /// </summary>
        public UpdateFilesWaitOutcome Begin()
        {
            _begun = true;
            _startTicks = _nowTicks();
            WaitedMs = 0;
            Polls = 0;
            return UpdateFilesWaitPolicy.Decide(Probe(_filesPresent), Probe(_installerRunning));
        }

        public UpdateFilesWaitOutcome Wait()
        {
            if (!_begun) throw new InvalidOperationException("Wait() без Begin()");
            // Counts consecutive polls without the installer, and any poll that sees it resets the
            // count to zero. The count starts at zero on each Wait call, so Begin's probe does not
            // count toward the grace polls.
            int emptyPolls = 0;
            for (;;)
            {
                // Sleeps before the first probe because Begin has just probed. Elapsed time comes
                // from the tick delegate, not Polls × PollMs, so slow probes count too; a negative
                // difference is clamped to 0.
                _sleep(UpdateFilesWaitPolicy.PollMs);
                Polls++;
                WaitedMs = Math.Max(0, _nowTicks() - _startTicks);
                bool filesPresent = Probe(_filesPresent);
                bool running = Probe(_installerRunning);
                emptyPolls = running ? 0 : emptyPolls + 1;
                UpdateFilesWaitOutcome outcome = UpdateFilesWaitPolicy.Step(
                    filesPresent, running, WaitedMs, emptyPolls, Probe(_cancelled));
                if (outcome != UpdateFilesWaitOutcome.Pending) return outcome;
            }
        }

        public UpdateFilesWaitOutcome Run()
        {
            UpdateFilesWaitOutcome first = Begin();
            if (first != UpdateFilesWaitOutcome.Pending) return first;
            return Wait();
        }

        /// <summary>
        /// A throwing probe reads as false: files missing, no installer, or not cancelled,
        /// depending on which delegate threw.
        /// </summary>
        private static bool Probe(Func<bool> probe)
        {
            try { return probe(); }
            catch (Exception) { return false; }
        }
    }

    /// <summary>🎓 Запущен ли сейчас установщик обновления — по двум независимым следам: мьютексу тихого установщика и процессу с именем, с какими он стартует.</summary>
    public static class InstallerPresence
    {
        public const string SilentSetupMutexName = "Sylevik.Setup.Silent";

        public static bool IsRunning()
        {
            // Either trace is enough; the process scan runs only when no mutex is found.
            return SilentMutexExists() || SetupProcessAlive();
        }

        public static bool SilentMutexExists()
        {
            // Tries both the plain name and the Global\ name, because a mutex in the global
            // namespace is not found under the plain name.
            return MutexExists(SilentSetupMutexName)
                || MutexExists("Global\\" + SilentSetupMutexName);
        }

        private static bool MutexExists(string name)
        {
            Mutex mutex = null;
            try
            {
                return Mutex.TryOpenExisting(name, MutexRights.Synchronize, out mutex);
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied means a mutex with this name exists but cannot be opened, so it
                // counts as present.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (mutex != null) mutex.Close();
            }
        }

        public static bool SetupProcessAlive()
        {
            Process[] all;
            try
            {
                all = Process.GetProcesses();
            }
            catch (Exception)
            {
                return false;
            }
            bool found = false;
            // Every Process is disposed, even after a match. A process that exits mid-scan can
            // throw on ProcessName and is then skipped.
            foreach (Process process in all)
            {
                try
                {
                    if (!found && UpdateFilesWaitPolicy.LooksLikeInstallerProcess(process.ProcessName))
                    {
                        found = true;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
            return found;
        }
    }
}
