/*
 * Holds the constants and arithmetic for waiting until the network is usable before starting the
 * core, plus the network_wait log lines. The wait shares its total budget with CoreReadyBudget.
 * Callers step through attempts with DelayMs or NextDelayMs and size each resolve with
 * ResolveTimeoutFor, both capped by RemainingMs.
 */
using System.Globalization;

namespace Sylevik.Core
{
    public static class NetworkReadyPolicy
    {
        public const string LogEvent = "network_wait";
        public const string UplinkProbeFailEvent = "uplink_probe_fail";

        public const string StatusStart = "start";
        public const string StatusOk = "ok";
        public const string StatusTimeout = "timeout";
        public const string StatusCancel = "cancel";

        public const int ResolveTimeoutMs = 5000;

        public const int FirstDelayMs = 500;

        public const int MaxDelayMs = 10000;

        public const int EndpointStrikeFloorMs = 20000;

        public const string WaitingText = "Ждём сеть…";

        public static string UplinkProbeFailLine(string error)
        {
            return "uplink_probe_fail error="
                + (string.IsNullOrEmpty(error) ? "?" : error);
        }

        /// <summary>
        /// The wait applies on autostart, during a cold boot, or when no network link is present.
        /// </summary>
        public static bool AppliesTo(string source, long msSinceBoot, bool hasAnyLink)
        {
            if (source == "autostart")
            {
                return true;
            }

            if (CoreReadyBudget.IsColdBoot(msSinceBoot))
            {
                return true;
            }

            return !hasAnyLink;
        }

        public static int BudgetMs(string source, long msSinceBoot)
        {
            return CoreReadyBudget.For(source, msSinceBoot);
        }

        /// <summary>
        /// Doubles from 500 ms per attempt: attempts 1 to 5 give 500, 1000, 2000, 4000 and 8000,
        /// and attempt 6 reaches 16000, which is capped to 10000. The loop stops once the cap is
        /// reached, so large attempt counts cannot overflow.
        /// </summary>
        public static int DelayMs(int attempt)
        {
            if (attempt < 1)
            {
                return FirstDelayMs;
            }

            int delay = FirstDelayMs;
            for (int i = 1; i < attempt && delay < MaxDelayMs; i++)
            {
                delay *= 2;
            }

            return delay <= MaxDelayMs ? delay : MaxDelayMs;
        }

        public static int RemainingMs(int elapsedMs, int budgetMs)
        {
            // Clamped at zero, so an overrun budget yields 0 rather than a negative wait.
            int remaining = unchecked(budgetMs - elapsedMs);
            return remaining <= 0 ? 0 : remaining;
        }

        /// <summary>
        /// Never sleeps past the budget: with 700 ms left, attempt 3 gets 700, not 2000.
        /// </summary>
        public static int NextDelayMs(int attempt, int remainingMs)
        {
            if (remainingMs <= 0)
            {
                return 0;
            }

            int delay = DelayMs(attempt);
            return delay <= remainingMs ? delay : remainingMs;
        }

        public static int ResolveTimeoutFor(int remainingMs)
        {
            if (remainingMs <= 0)
            {
                return 0;
            }

            return remainingMs >= ResolveTimeoutMs ? ResolveTimeoutMs : remainingMs;
        }

        /// <summary>
        /// A negative, unknown uptime is logged as -1.
        /// </summary>
        public static long SinceBootSeconds(long msSinceBoot)
        {
            return msSinceBoot >= 0 ? msSinceBoot / 1000 : -1;
        }

        public static string StartLine(
            string source,
            int budgetMs,
            long msSinceBoot,
            bool? hasAnyLink)
        {
            return "network_wait status=start"
                + " source=" + (string.IsNullOrEmpty(source) ? "?" : source)
                + " budget_ms=" + budgetMs.ToString(CultureInfo.InvariantCulture)
                + " since_boot_s=" + SinceBootSeconds(msSinceBoot).ToString(CultureInfo.InvariantCulture)
                + " link=" + LinkWord(hasAnyLink);
        }

        public static string LinkWord(bool? hasAnyLink)
        {
            if (!hasAnyLink.HasValue)
            {
                return "?";
            }

            return hasAnyLink.Value ? "1" : "0";
        }

        public static string DoneLine(string status, int waitedMs, int attempts)
        {
            return "network_wait status=" + (string.IsNullOrEmpty(status) ? "?" : status)
                + " waited_ms=" + (waitedMs < 0 ? 0 : waitedMs).ToString(CultureInfo.InvariantCulture)
                + " attempts=" + attempts.ToString(CultureInfo.InvariantCulture);
        }
    }
}
