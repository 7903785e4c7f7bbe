using System;

namespace Sylevik.Core
{
    /// <summary>
    /// Ladder of delays before the attempts of automatic reconnection.
    /// </summary>
    public static class ReconnectBackoff
    {
        /// <summary>Maximum number of attempts including the first one.</summary>
        public const int MaxAttempts = 6;

        /// <summary>
        /// One entry per attempt. It must stay as long as MaxAttempts, or the index below runs past
        /// the end. For example, attempt 4 waits 15 seconds, and all six add up to 119.
        /// </summary>
        private static readonly int[] DelaysSeconds = { 2, 4, 8, 15, 30, 60 };

        /// <summary>Delay in seconds before <paramref name="attempt"/> (1-based), without jitter; false past the last attempt.</summary>
        public static bool TryDelayBefore(int attempt, out int seconds)
        {
            // Attempt 0 and attempt 7 both return false with seconds set to 0.
            if (attempt < 1 || attempt > MaxAttempts) { seconds = 0; return false; }
            seconds = DelaysSeconds[attempt - 1];
            return true;
        }
    }

    /// <summary>
    /// The persistent reconnect path's own ladder of rounds, separate from the automatic one above. Past its end every
    /// round waits the maximum delay.
    /// </summary>
    public static class ReconnectPersistPolicy
    {
        /// <summary>
        /// The last entry equals MaxDelaySeconds, so round 5 is already at the maximum and every
        /// later round repeats it.
        /// </summary>
        private static readonly int[] DelaysSeconds = { 15, 30, 60, 120, 300 };
        public const int MaxDelaySeconds = 300;

        /// <summary>Reasons reported when a series ends without a connection.</summary>
        public const string BecauseAllNodesFailed = "all_nodes_failed";
        public const string BecauseLoop = "reconnect_loop";
        public const string BecauseAttemptsExhausted = "attempts_exhausted";
        /// <summary>Waiting for a network answer before the NEXT round.</summary>
        public const string BecauseNoNetwork = "no_network";

        /// <summary>Seconds a round started at 1-based `round` waits before it. Rounds past the end wait
        /// MaxDelaySeconds.</summary>
        public static int DelayBefore(int round)
        {
            // Zero or negative rounds are treated as round 1, which waits 15 seconds.
            if (round < 1) round = 1;
            return round <= DelaysSeconds.Length ? DelaysSeconds[round - 1] : MaxDelaySeconds;
        }

        /// <summary>Whether `round` is one of the rounds at the maximum delay.</summary>
        public static bool AtMaxDelay(int round)
        {
            // True from round 5 on. For example, round 4 waits 120 and gives false, while round 9
            // waits 300 and gives true.
            return DelayBefore(round) >= MaxDelaySeconds;
        }

        /// <summary>Whether a round may start: either the probe passed, or the round is in the final MaxDelaySeconds
        /// tier. A null probe counts as not passed.</summary>
        public static bool ShouldAttempt(bool? probeOk, int round)
        {
            // In the maximum tier a round starts without a passing probe, so a probe that keeps
            // failing cannot hold the walk back forever.
            return probeOk == true || AtMaxDelay(round);
        }

        /// <summary>Whether a round that finished should also write its verdict.</summary>
        public static bool ShouldPersist(bool persisting, bool allNodesFailed, bool loopStop, bool fastExhausted)
        {
            return persisting || allNodesFailed || loopStop || fastExhausted;
        }

        /// <summary>The verdict's `because` when a round ends without a connection.</summary>
        public static string Because(bool allNodesFailed, bool loopStop)
        {
            // When both flags are set, all-nodes-failed wins over loop.
            if (allNodesFailed) return BecauseAllNodesFailed;
            return loopStop ? BecauseLoop : BecauseAttemptsExhausted;
        }

        /// <summary>Whether losing an ESTABLISHED connection should start the persistent walk: on a loop of short-lived
        /// connections or a loop circle, unless a recovery is pending.</summary>
        public static bool PersistOnLoss(bool liveLossLoop, bool antidotePending, bool loopCircle)
        {
            // A pending recovery vetoes the walk even when a loop is seen.
            return !antidotePending && (liveLossLoop || loopCircle);
        }

        /// <summary>Whether an attempt STARTING now opens a new round series: only when no series is running, it does
        /// not come from a connected state and it does not continue an attempt.</summary>
        public static bool AttemptStartsSeriesOver(bool seriesRunning, bool fromConnected, bool continuesAttempt)
        {
            return !seriesRunning && !fromConnected && !continuesAttempt;
        }
    }

    /// <summary>
    /// One value's whole life inside a reconnect series, kept together so there is one method that resets every field
    /// of it.
    /// </summary>
    public sealed class ReconnectPersistSeries
    {
        /// <summary>0 means no series; rounds count from 1.</summary>
        public int Round { get; private set; }
        /// <summary>Whether round 1's balloon has already gone out.</summary>
        public bool BalloonShown { get; private set; }
        /// <summary>Whether the outage under way was called a loop and may keep being one.</summary>
        public bool Loop { get; private set; }

        /// <summary>When the connection this series belongs to last came up, or null.</summary>
        public DateTime? ConnectedAtUtc { get; private set; }

        /// <summary>The connection just came up: the anchor the next loss is measured against.</summary>
        public void OnConnected(DateTime nowUtc)
        {
            // Overwrites any earlier anchor.
            ConnectedAtUtc = nowUtc;
        }

        /// <summary>The connection came down: clear the anchor. A connection that held longer than ten minutes resets the
        /// series; otherwise a series that is not a loop restarts its round count.</summary>
        public void OnConnectionLost(DateTime nowUtc)
        {
            // A loss with no recorded connection changes nothing, so a repeated loss report is
            // ignored.
            if (ConnectedAtUtc == null) return;
            double heldSeconds = (nowUtc - ConnectedAtUtc.Value).TotalSeconds;
            ConnectedAtUtc = null;
            // A connection held 601 seconds resets the whole series, balloon and loop flag
            // included. One held 600 seconds does not.
            if (heldSeconds > 600) { Reset(); return; }
            // A loop keeps its round count across short connections, so its delay keeps climbing.
            if (!Loop) Round = 0;
        }

        /// <summary>Whether losing THIS connection belongs to a loop that is still running: a loop with a round already
        /// in flight.</summary>
        public bool LossIsLoopCircle()
        {
            return Loop && Round > 0;
        }

        /// <summary>Begin a round: a live loss reported as a loop promotes the series to a loop.</summary>
        public void Enter(string because, bool liveLoss)
        {
            // Loop is only ever set here, and only Reset clears it.
            if (liveLoss && string.Equals(because, ReconnectPersistPolicy.BecauseLoop, StringComparison.Ordinal)) Loop = true;
            // Unbounded. DelayBefore caps the delay, not the count.
            Round = Round < 1 ? 1 : Round + 1;
        }

        /// <summary>A round this code owns itself: advances the round like <see cref="Enter"/>, but never promotes the
        /// series to a loop.</summary>
        public void Next()
        {
            Round = Round < 1 ? 1 : Round + 1;
        }

        /// <summary>True exactly once: the first caller records that round 1's balloon has been shown.</summary>
        public bool TakeBalloon()
        {
            if (BalloonShown) return false;
            BalloonShown = true;
            return true;
        }

        /// <summary>End of a series. Clears every field in one place, the connection anchor included.</summary>
        public void Reset()
        {
            Round = 0;
            BalloonShown = false;
            Loop = false;
            ConnectedAtUtc = null;
        }

        /// <summary>Copy the series before <see cref="Reset"/> clears it, so a walk that continues in place can restore
        /// it afterwards.</summary>
        public ReconnectPersistSeries Carry()
        {
            // The object initializer can reach the private setters because it runs inside the same
            // class.
            return new ReconnectPersistSeries { Round = Round, BalloonShown = BalloonShown, Loop = Loop, ConnectedAtUtc = ConnectedAtUtc };
        }

        /// <summary>Restore a series captured by <see cref="Carry"/>; the connection anchor stays cleared.</summary>
        public void Resume(ReconnectPersistSeries carried)
        {
            if (carried == null) return;
            Round = carried.Round;
            BalloonShown = carried.BalloonShown;
            Loop = carried.Loop;
            ConnectedAtUtc = null;
        }
    }
}
