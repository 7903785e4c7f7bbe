using System;
using System.Globalization;
using System.IO;

namespace Sylevik.Core
{
    /// <summary>
    /// The rules of the hidden --prepare-adapter run, which the installer starts elevated to
    /// prove the tunnel adapter comes up: what blocks it, how its outcome maps to an exit code,
    /// and the one-line result it leaves for the next normal start.
    /// </summary>
    public static class AdapterWarmup
    {
        public const string ResultName = "adapter-warmup.txt";

        /// <summary>
        /// Ok means the warmup may run. Otherwise detail names what stops it.
        /// </summary>
        public static AdapterWarmupOutcome Preflight(bool mutexFree, bool tunPresent, bool wintunPresent,
            bool? driverInstalled, bool? isWindows7, TunnelBlockReason gate, ref string detail)
        {
            if (!mutexFree) { detail = "instance_running"; return AdapterWarmupOutcome.Busy; }
            if (!tunPresent || !wintunPresent)
            {
                detail = !tunPresent && !wintunPresent ? "tun,wintun" : !tunPresent ? "tun" : "wintun";
                return AdapterWarmupOutcome.NoFiles;
            }
            // A machine that cannot run the tunnel at all gains nothing from a warmup.
            if (gate != TunnelBlockReason.None) { detail = "gate_" + gate; return AdapterWarmupOutcome.Skipped; }
            return AdapterWarmupOutcome.Ok;
        }

        /// <summary>
        /// An adapter that came is Ok; a helper still waiting is a Timeout; a helper that died
        /// first is Died.
        /// </summary>
        public static AdapterWarmupOutcome ClassifyWait(bool ready, bool alive)
        {
            if (ready) return AdapterWarmupOutcome.Ok;
            return alive ? AdapterWarmupOutcome.Timeout : AdapterWarmupOutcome.Died;
        }

        /// <summary>
        /// The process exit code the installer reads: 0 only for Ok.
        /// </summary>
        public static int ExitCodeFor(AdapterWarmupOutcome outcome)
        {
            switch (outcome)
            {
                case AdapterWarmupOutcome.Ok: return 0;
                case AdapterWarmupOutcome.Busy: return 3;
                case AdapterWarmupOutcome.NoFiles: return 5;
                case AdapterWarmupOutcome.Skipped: return 6;
                case AdapterWarmupOutcome.Timeout: return 7;
                case AdapterWarmupOutcome.Died: return 8;
                default: return 4;
            }
        }

        /// <summary>
        /// The result line, e.g. "outcome=timeout elapsed_ms=60000 exit=? detail=-".
        /// </summary>
        public static string FormatValue(AdapterWarmupOutcome outcome, int elapsedMs, int? exitCode, string detail)
        {
            return "outcome=" + outcome.ToString().ToLowerInvariant()
                + " elapsed_ms=" + Math.Max(0, elapsedMs).ToString(CultureInfo.InvariantCulture)
                + " exit=" + (exitCode.HasValue ? exitCode.Value.ToString(CultureInfo.InvariantCulture) : "?")
                + " detail=" + (string.IsNullOrEmpty(detail) ? "-" : detail.Replace(' ', '_'));
        }

        /// <summary>
        /// Leaves the result line for the next start; a null path means the default file.
        /// </summary>
        public static bool TrySave(string value, string path)
        {
            try
            {
                string file = path ?? DefaultPath();
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(file, value ?? string.Empty);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Reads the result line once and deletes it. Null when there is none; removed says
        /// whether the file is gone, so a result that could not be deleted is not read again as
        /// new without saying so.
        /// </summary>
        public static string TryTakeOnce(string path, out bool removed)
        {
            string file = path ?? DefaultPath();
            removed = false;
            if (!File.Exists(file)) { removed = true; return null; }
            string value = File.ReadAllText(file).Trim();
            try { File.Delete(file); removed = true; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return value.Length == 0 ? null : value;
        }

        private static string DefaultPath()
        {
            // Common application data, because the elevated installer run and the user's start
            // must see the same file.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Sylevik", ResultName);
        }
    }

    /// <summary>
    /// Ok is 0, so a field never assigned reads as Ok.
    /// </summary>
    public enum AdapterWarmupOutcome {
        Ok,
        Busy,
        NoFiles,
        Skipped,
        Timeout,
        Died,
        Error
    }

    public enum AdapterWaitHint {
        Default,
        FirstTime,
        LongWait
    }
}
