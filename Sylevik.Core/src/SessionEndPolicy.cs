/*
 * Answers session-end questions from its inputs: whether a shutdown signal is recent enough to
 * count, whether a cleanup reason is the shutdown one, and whether a child's exit should latch the
 * session as ending.
 */
using System;

namespace Sylevik.Core
{
    public static class SessionEndPolicy
    {
        public const int WindowMs = 300000;
        public const int ShutdownLevel = 0x380;
        public const string ShutdownCleanupReason = "shutdown";

        public static bool IsEndingNow(bool signalSeen, int msSinceSignal)
        {
            return signalSeen && msSinceSignal < WindowMs;
        }

        public static bool ProxyFirst(string where)
        {
            return string.Equals(where, ShutdownCleanupReason, StringComparison.Ordinal);
        }

        public static bool ChildExitLatchesSessionEnd(
            ProcessExitKind kind, int? exitCode, bool systemShuttingDown)
        {
            // A SessionEnd exit latches whenever the system is shutting down; otherwise only the
            // exact code 0x40010004 latches it.
            if (kind != ProcessExitKind.SessionEnd) return false;
            if (systemShuttingDown) return true;
            return exitCode.HasValue && exitCode.Value == 0x40010004;
        }
    }
}
