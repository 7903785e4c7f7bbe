namespace Sylevik.Core
{
    /// <summary>
    /// The timing of update checks around start: the first check is retried every few minutes up to
    /// <see cref="MaxStartupRetries"/> times, and a change of the network brings the next check
    /// forward while the first one has not come through.
    /// </summary>
    public static class UpdateCheckSchedule
    {
        public const int MaxStartupRetries = 6;

        /// <summary>Nudges on network changes are at least this far apart.</summary>
        public const int MinNudgeGapMs = 60000;

        public const string StartupSource = "startup";
        public const string TimerSource = "timer";
        public const string ManualSource = "manual";

        public static string SourceFor(bool firstCheckDone)
        {
            return firstCheckDone ? TimerSource : StartupSource;
        }

        /// <summary>The source the check reports: the user's request, else the start until the first
        /// check came through, else what triggered it.</summary>
        public static string EffectiveSource(string source, bool firstCheckDone, bool userAsked)
        {
            if (userAsked) return ManualSource;
            return firstCheckDone ? source : StartupSource;
        }

        /// <summary>Retry the first check soon. Only requests that reached the network use up the budget;
        /// one that never left this machine is retried anyway.</summary>
        public static bool ShouldRetrySoon(bool firstCheckDone, int retries, bool requestLeftMachine)
        {
            return !firstCheckDone && (retries < MaxStartupRetries || !requestLeftMachine);
        }

        /// <summary>Retries past the budget are not logged, so a long offline start writes no flood.</summary>
        public static bool ShouldLogRetry(int retries)
        {
            return retries <= MaxStartupRetries;
        }

        public static bool StartupBudgetSpent(int retries, bool lastRequestLeftMachine)
        {
            return lastRequestLeftMachine && retries >= MaxStartupRetries;
        }

        /// <summary>Bring the check forward on a network change: only before the first check came
        /// through, not twice at once, not with the budget spent, not within <see cref="MinNudgeGapMs"/>
        /// of the last nudge (-1: never nudged).</summary>
        public static bool ShouldNudgeOnUplink(bool firstCheckDone, bool nudgeArmed, bool budgetSpent, int sinceNudgeMs)
        {
            return !firstCheckDone && !nudgeArmed && !budgetSpent && (sinceNudgeMs < 0 || sinceNudgeMs >= MinNudgeGapMs);
        }
    }
}
