using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// When a mandatory update may be installed silently again. A silent attempt is remembered with
    /// its version, time and count: the same version is not started again within
    /// <see cref="Cooldown"/>, and after <see cref="MaxSilentAttempts"/> attempts the user is asked.
    /// </summary>
    public static class UpdateRetryPolicy
    {
        public const int MaxSilentAttempts = 3;
        public static readonly TimeSpan Cooldown = TimeSpan.FromHours(6);

        public static InstallerLaunch ShouldLaunchInstaller(string currentVersion, string version, string attemptedVersion,
            DateTime? attemptAtUtc, int attemptCount, DateTime nowUtc)
        {
            // A different version, or nothing attempted yet, starts from a clean slate.
            if (!SameVersion(attemptedVersion, version)) return InstallerLaunch.Allow;
            if (attemptCount >= MaxSilentAttempts) return InstallerLaunch.AskHuman;
            if (attemptAtUtc.HasValue)
            {
                TimeSpan since = nowUtc - attemptAtUtc.Value;
                // A time in the future is a clock that moved back; it does not hold the update.
                if (since >= TimeSpan.Zero && since < Cooldown) return InstallerLaunch.SkipCooldown;
            }
            return InstallerLaunch.Allow;
        }

        /// <summary>The count to store with a new attempt of <paramref name="version"/>.</summary>
        public static int NextAttemptCount(string storedVersion, string version, int storedCount)
        {
            return SameVersion(storedVersion, version) ? Math.Max(0, storedCount) + 1 : 1;
        }

        public static string DecisionLine(InstallerLaunch decision, string version, int attempts)
        {
            string word = decision == InstallerLaunch.SkipCooldown ? "skip_cooldown"
                : decision == InstallerLaunch.AskHuman ? "ask_human" : "start";
            return "update_silent_decision=" + word + " version=" + (version ?? "?")
                + " attempts=" + attempts.ToString(CultureInfo.InvariantCulture);
        }

        private static bool SameVersion(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try { return UpdateChecker.CompareSemver(a, b) == 0; }
            catch (FormatException) { return string.Equals(a.Trim(), b.Trim(), StringComparison.Ordinal); }
        }
    }
}
