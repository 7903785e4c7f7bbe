using System;
using System.Globalization;

namespace Sylevik.App.Clock
{
    /// <summary>
    /// Sets a wrong clock right: first by turning the Windows time service on and resyncing, and
    /// when the clock still reads wrong, by setting it from the network time directly. Every step
    /// is written to the result's log, so the journal tells why a repair failed.
    /// </summary>
    public sealed class ClockRepair
    {
        /// <summary>How far the repaired clock may be from the network time and still count as true.</summary>
        public static readonly TimeSpan Accuracy = TimeSpan.FromMinutes(5);

        private readonly ISystemClockOps _ops;
        private readonly ClockCheck _check;

        public ClockRepair(ISystemClockOps ops, ClockCheck check)
        {
            if (ops == null) throw new ArgumentNullException("ops");
            _ops = ops;
            _check = check;
        }

        public ClockRepairResult Run()
        {
            ClockRepairResult result = new ClockRepairResult { Outcome = ClockRepairOutcome.Failed };
            DateTime network = _ops.FetchNetworkTimeUtc();
            bool haveNetwork = network != DateTime.MinValue;
            result.Log.Add("network_time " + (haveNetwork ? Stamp(network) : "unavailable"));

            bool enabled = _ops.EnableTimeService();
            result.Log.Add("time_service enable=" + (enabled ? "ok" : "fail"));
            if (enabled)
            {
                bool synced = _ops.ResyncWithTimeService();
                result.Log.Add("time_service resync=" + (synced ? "ok" : "fail"));
                DateTime after = _ops.NowUtc();
                if (synced && IsTrue(after, network, haveNetwork))
                {
                    result.Outcome = ClockRepairOutcome.RepairedByTimeService;
                    result.ClockAfterUtc = after;
                    result.Log.Add("clock_after " + Stamp(after));
                    return result;
                }
            }

            if (haveNetwork)
            {
                bool set = _ops.SetSystemTimeUtc(network);
                DateTime after = _ops.NowUtc();
                result.Log.Add("set_time=" + (set ? "ok" : "fail") + " clock_after " + Stamp(after));
                result.ClockAfterUtc = after;
                if (set && IsTrue(after, network, true)) result.Outcome = ClockRepairOutcome.RepairedByNetworkDate;
                return result;
            }

            result.ClockAfterUtc = _ops.NowUtc();
            return result;
        }

        /// <summary>With a network time the clock must agree with it; without one it must at least
        /// have left the point it was found behind.</summary>
        private bool IsTrue(DateTime clock, DateTime network, bool haveNetwork)
        {
            if (haveNetwork) return (clock - network).Duration() <= Accuracy;
            return _check == null || clock >= _check.ReferenceUtc - ClockHealth.Tolerance;
        }

        private static string Stamp(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
