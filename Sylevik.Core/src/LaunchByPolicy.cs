using System;

namespace Sylevik.Core
{
    // The "launch_by" derivation as a pure policy: update guard first, autostart
    // second, a fresh installer relaunch third, manual otherwise.
    public static class LaunchByPolicy
    {
        /// <summary>
        /// Manual and any unlisted value render "manual".
        /// </summary>
        public static string Wire(LaunchByKind kind)
        {
            switch (kind)
            {
                case LaunchByKind.Installer:
                    return "installer";
                case LaunchByKind.UpdateGuard:
                    return "update_guard";
                case LaunchByKind.Logon:
                    return "logon";
                default:
                    return "manual";
            }
        }

        // How recent a phase file must be for a relaunch to be attributed to the installer.
        public static readonly TimeSpan InstallerFreshness = TimeSpan.FromSeconds(120);

        // Fresh within InstallerFreshness, tolerating the shared future skew.
        public static bool PhasesFreshForInstaller(TimeSpan age)
        {
            // Both bounds are inclusive, and this 120-second window is far tighter than the
            // 20-minute evidence window.
            return age <= InstallerFreshness && age >= -InstallPhases.FutureTolerance;
        }

        // The guard wins unconditionally, even on staleness.
        public static LaunchByKind Compute(bool updateGuard, bool autostart,
            bool activePhasesFresh, string lastRelaunch)
        {
            if (updateGuard)
            {
                return LaunchByKind.UpdateGuard;
            }

            // --autostart on the command line means a logon launch.
            if (autostart)
            {
                return LaunchByKind.Logon;
            }

            // Only "launching" and "ok" count; null or any other relaunch result falls through to
            // Manual.
            if (activePhasesFresh
                && (lastRelaunch == "launching" || lastRelaunch == "ok"))
            {
                return LaunchByKind.Installer;
            }

            return LaunchByKind.Manual;
        }
    }
}
