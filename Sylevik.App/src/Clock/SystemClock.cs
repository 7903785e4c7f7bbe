using System;

namespace Sylevik.App.Clock
{
    /// <summary>
    /// Both non-Ok verdicts mean the clock reads behind a known point; no member covers a clock
    /// running ahead.
    /// </summary>
    public enum ClockVerdict
    {
        Ok,
        /// <summary>Earlier than the build that is running right now.</summary>
        BeforeBuild,
        /// <summary>Earlier than the last clock checked against a network source.</summary>
        WentBackwards,
    }

    public enum ClockRepairOutcome
    {
        /// <summary>The clock read true after turning the time service back on.</summary>
        RepairedByTimeService,
        /// <summary>The clock was set from network time directly.</summary>
        RepairedByNetworkDate,
        /// <summary>Neither worked.</summary>
        Failed,
    }

    /// <summary>System operations the clock watchdog performs, behind an interface
    /// so its decisions can be tested without Windows.</summary>
    public interface ISystemClockOps
    {
        DateTime NowUtc();
        /// <summary>
        /// The bool results let a caller try the time service first and fall back to network time,
        /// the two repair paths in ClockRepairOutcome.
        /// </summary>
        bool EnableTimeService();
        bool ResyncWithTimeService();
        /// <summary>Fetches network time and returns it without applying anything.</summary>
        DateTime FetchNetworkTimeUtc();
        /// <summary>
        /// Only this call changes the clock; FetchNetworkTimeUtc just reads.
        /// </summary>
        bool SetSystemTimeUtc(DateTime utc);
    }
}
