using System;
using System.Collections.Generic;

namespace Sylevik.App.Clock
{
    /// <summary>How a clock repair ended, the clock after it, and one journal line per step taken.</summary>
    public sealed class ClockRepairResult
    {
        public ClockRepairResult()
        {
            Log = new List<string>();
        }

        public ClockRepairOutcome Outcome { get; set; }
        public DateTime ClockAfterUtc { get; set; }
        public List<string> Log { get; private set; }

        public bool Repaired { get { return Outcome != ClockRepairOutcome.Failed; } }
    }
}
