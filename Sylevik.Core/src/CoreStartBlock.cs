using System;
using System.ComponentModel;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Recognises a start refused by Windows itself: the program file is gone (often taken by an
    /// antivirus), or a policy or antivirus blocks it from running. Retrying another node cannot
    /// cure either, so the caller shows a card instead.
    /// </summary>
    public static class CoreStartBlock
    {
        const int ErrorFileNotFound = 2;
        const int ErrorPathNotFound = 3;
        const int ErrorAccessDenied = 5;
        const int ErrorVirusInfected = 225;
        const int ErrorVirusDeleted = 226;
        const int ErrorAccessDisabledByPolicy = 1260;
        const int ErrorIntegrityPolicyViolation = 4551;

        static readonly object Sync = new object();
        static Win32Exception _restartSpawn;

        /// <summary>
        /// The hit for a refused start, or null when the error is no refused start. The side is the
        /// TUN helper when the failing phase is the tunnel's or no core path is given.
        /// </summary>
        public static CoreStartBlockHit Inspect(string phase, Exception error, string coreExePath,
            string tunExePath, Func<string, bool> fileExists)
        {
            Win32Exception spawn = SpawnError(error);
            if (spawn == null) return null;
            int code = spawn.NativeErrorCode;
            bool tun = string.IsNullOrEmpty(coreExePath)
                || (phase != null && phase.StartsWith("tun", StringComparison.Ordinal));
            if (code == ErrorFileNotFound || code == ErrorPathNotFound || code == ErrorVirusDeleted)
            {
                // The file that is really gone decides the side.
                if (!tun && !Exists(fileExists, coreExePath)) return new CoreStartBlockHit(CoreStartBlockKind.CoreMissing, code, false);
                if (!string.IsNullOrEmpty(tunExePath) && !Exists(fileExists, tunExePath))
                    return new CoreStartBlockHit(CoreStartBlockKind.CoreMissing, code, true);
                if (tun && !string.IsNullOrEmpty(coreExePath) && !Exists(fileExists, coreExePath))
                    return new CoreStartBlockHit(CoreStartBlockKind.CoreMissing, code, false);
                return null;
            }
            if (code == ErrorAccessDenied || code == ErrorVirusInfected || code == ErrorAccessDisabledByPolicy
                || code == ErrorIntegrityPolicyViolation)
                return new CoreStartBlockHit(CoreStartBlockKind.CoreBlocked, code, tun);
            return null;
        }

        /// <summary>A log line for a refused spawn, or null when the error is no spawn failure.</summary>
        public static string SpawnBlockedLine(Exception error)
        {
            Win32Exception spawn = SpawnError(error);
            if (spawn == null) return null;
            bool restart;
            lock (Sync) restart = ReferenceEquals(spawn, _restartSpawn);
            return "spawn_blocked os_code=" + spawn.NativeErrorCode.ToString(CultureInfo.InvariantCulture)
                + " restart=" + (restart ? "1" : "0");
        }

        /// <summary>Marks a spawn failure as coming from a restart of a running core.</summary>
        public static void MarkCoreRestartSpawn(Win32Exception error)
        {
            lock (Sync) _restartSpawn = error;
        }

        public static string LogLine(int? osCode, string av)
        {
            return "core_start_blocked os_code=" + (osCode.HasValue ? osCode.Value.ToString(CultureInfo.InvariantCulture) : "none")
                + " av=" + (string.IsNullOrEmpty(av) ? "none" : av);
        }

        static Win32Exception SpawnError(Exception error)
        {
            for (Exception e = error; e != null; e = e.InnerException)
            {
                // Process.Start throws a plain Win32Exception; socket and listener errors derive
                // from it but are no refused start.
                if (e.GetType() == typeof(Win32Exception)) return (Win32Exception)e;
            }
            return null;
        }

        static bool Exists(Func<string, bool> fileExists, string path)
        {
            if (string.IsNullOrEmpty(path) || fileExists == null) return true;
            try { return fileExists(path); } catch (Exception) { return true; }
        }
    }
}
