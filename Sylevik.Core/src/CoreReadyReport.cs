/*
 * Turns the outcome of waiting for the core's local port into single-line key=value log records
 * and retry and time-budget decisions. CoreReadyReport maps a LocalPortWait and optional probe
 * counters to reason tokens and builds the failure line. CoreReadyRetry reuses those tokens for
 * its retry line, and CoreReadyBudget picks how long to wait and when to show a slow-start hint.
 * All numbers use the invariant culture, so output does not depend on the user's locale.
 */
using System;
using System.Globalization;

namespace Sylevik.Core
{
    public sealed class CoreLoopbackBlockedException : System.IO.IOException
    {
        public CoreLoopbackBlockedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Counters from probing the local port; when passed in, they are appended to the failure and
    /// retry lines and decide between "hung" and "timeout".
    /// </summary>
    public sealed class LocalPortWaitReport
    {
        public int Probes { get; set; }
        public int ProbeTimeouts { get; set; }
        public int ProbesStuck { get; set; }
        public int ElapsedMs { get; set; }
        public bool Hung { get; set; }
        public LocalPortWait Outcome { get; set; }
    }

    public static class CoreReadyReport
    {
        public static string Line(
            LocalPortWait wait,
            int? exitCode,
            int waitMs,
            int spawnMs,
            int tailChars,
            int budgetMs,
            string source)
        {
            return Line(wait, exitCode, waitMs, spawnMs, tailChars, budgetMs, source, null);
        }

        /// <summary>
        /// Example: a Timeout with no exit code and no probes gives "core_ready_fail reason=timeout
        /// code=none wait_ms=… spawn_ms=… tail_chars=… budget_ms=… source=manual" when source is
        /// unknown.
        /// </summary>
        public static string Line(
            LocalPortWait wait,
            int? exitCode,
            int waitMs,
            int spawnMs,
            int tailChars,
            int budgetMs,
            string source,
            LocalPortWaitReport probes)
        {
            string line = "core_ready_fail reason=" + ReasonToken(wait, probes)
                + " code=" + (exitCode.HasValue
                    ? exitCode.Value.ToString(CultureInfo.InvariantCulture) : "none")
                + " wait_ms=" + waitMs.ToString(CultureInfo.InvariantCulture)
                + " spawn_ms=" + spawnMs.ToString(CultureInfo.InvariantCulture)
                + " tail_chars=" + tailChars.ToString(CultureInfo.InvariantCulture)
                + " budget_ms=" + budgetMs.ToString(CultureInfo.InvariantCulture)
                + " source=" + SourceToken(source);
            if (probes != null)
            {
                line = line + " " + ProbeFields(probes);
            }

            return line;
        }

        /// <summary>
        /// ProcessGone gives "exited" and Blocked gives "blocked". Timeout gives "hung" only if
        /// probes is non-null with Hung set, otherwise "timeout". Any other value gives "open".
        /// </summary>
        public static string ReasonToken(LocalPortWait wait, LocalPortWaitReport probes)
        {
            if (wait == LocalPortWait.ProcessGone)
            {
                return "exited";
            }

            if (wait == LocalPortWait.Timeout)
            {
                return (probes != null && probes.Hung) ? "hung" : "timeout";
            }

            if (wait == LocalPortWait.Blocked)
            {
                return "blocked";
            }

            return "open";
        }

        /// <summary>
        /// Requires a non-null probes; probe_stuck is written only when ProbesStuck is above zero.
        /// </summary>
        public static string ProbeFields(LocalPortWaitReport probes)
        {
            return "probes=" + probes.Probes.ToString(CultureInfo.InvariantCulture)
                + " probe_timeouts=" + probes.ProbeTimeouts.ToString(CultureInfo.InvariantCulture)
                + (probes.ProbesStuck > 0
                    ? " probe_stuck=" + probes.ProbesStuck.ToString(CultureInfo.InvariantCulture)
                    : string.Empty);
        }

        /// <summary>
        /// TrimEnd strips trailing whitespace, including a '\r' left by splitting on '\n', before
        /// the " started" suffix check.
        /// </summary>
        public static bool IsStartedLine(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }

            return line.IndexOf("core: Xray ", StringComparison.Ordinal) >= 0
                && line.TrimEnd().EndsWith(" started", StringComparison.Ordinal);
        }

        public static string ProbeSummary(LocalPortWait wait, LocalPortWaitReport probes)
        {
            return "reason=" + ReasonToken(wait, probes)
                + (probes == null ? string.Empty : " " + ProbeFields(probes));
        }

        /// <summary>
        /// Keeps the logged source to four known values; null or anything else is reported as
        /// "manual".
        /// </summary>
        public static string SourceToken(string source)
        {
            if (source == "auto" || source == "autostart" || source == "reconnect" || source == "manual")
            {
                return source;
            }

            return "manual";
        }

        public static string Message(LocalPortWait wait)
        {
            return wait == LocalPortWait.ProcessGone
                ? "core exited before opening its local port"
                : "core did not open its local port";
        }
    }

    public static class CoreReadyRetry
    {
        public const int PauseMs = 5000;

        public const int MaxRetries = 1;

        /// <summary>
        /// MaxRetries of 1 allows one retry at most. A Timeout is retried only for "auto" or
        /// "autostart". A Blocked wait is also retried for "reconnect", and every other outcome,
        /// null source included, is not retried.
        /// </summary>
        public static bool ShouldRetry(LocalPortWait wait, string source, int retriesDone)
        {
            if (retriesDone >= MaxRetries)
            {
                return false;
            }

            bool auto = string.Equals(source, "autostart", StringComparison.Ordinal)
                || string.Equals(source, "auto", StringComparison.Ordinal);
            if (wait == LocalPortWait.Timeout)
            {
                return auto;
            }

            return wait == LocalPortWait.Blocked
                && (auto || string.Equals(source, "reconnect", StringComparison.Ordinal));
        }

        public static string Line(int n, string source, LocalPortWait wait, int waitMs, LocalPortWaitReport probes)
        {
            return "core_ready_retry n=" + n.ToString(CultureInfo.InvariantCulture)
                + " source=" + CoreReadyReport.SourceToken(source)
                + " reason=" + CoreReadyReport.ReasonToken(wait, probes)
                + " wait_ms=" + waitMs.ToString(CultureInfo.InvariantCulture)
                + (probes == null ? string.Empty : " " + CoreReadyReport.ProbeFields(probes));
        }
    }

    public static class CoreReadyBudget
    {
        public const int BaseMs = 30000;

        public const int ColdBootMs = 120000;

        public const int WarmMs = 90000;

        public const long ColdBootWindowMs = 300000;

        public const string SlowStartText
            = "Компьютер только что включился — запуск занимает больше времени, подождите ещё немного";

        public const string SlowStartWarmText
            = "Запуск занимает больше времени, чем обычно — подождите ещё немного";

        /// <summary>
        /// Budgets below ColdBootMs (the 90000 warm budget) get the warm hint text; the cold-boot
        /// budget gets the other one.
        /// </summary>
        public static string HintTextFor(int budgetMs)
        {
            return budgetMs < ColdBootMs ? SlowStartWarmText : SlowStartText;
        }

        /// <summary>
        /// An "autostart" source always gets 120000 ms. Others get 120000 within the first 300000
        /// ms after boot and 90000 after that; a negative, unknown uptime counts as warm.
        /// </summary>
        public static int For(string source, long msSinceBoot)
        {
            if (source == "autostart")
            {
                return ColdBootMs;
            }

            return IsColdBoot(msSinceBoot) ? ColdBootMs : WarmMs;
        }

        public static bool IsColdBoot(long msSinceBoot)
        {
            return msSinceBoot >= 0 && msSinceBoot < ColdBootWindowMs;
        }

        public static bool IsExtended(int budgetMs)
        {
            return budgetMs > BaseMs;
        }

        /// <summary>
        /// Both budgets For returns exceed BaseMs, so the hint becomes due once 30000 ms have
        /// elapsed.
        /// </summary>
        public static bool HintDue(int budgetMs, int elapsedMs)
        {
            return IsExtended(budgetMs) && elapsedMs >= BaseMs;
        }
    }
}
