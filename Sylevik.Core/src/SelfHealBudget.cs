using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Caps the self-heal reports sent per hour (PerHour in a sliding hour), so a flapping
    /// connection cannot flood telemetry; over the cap the report stays in the local log only.
    /// </summary>
    public sealed class SelfHealBudget
    {
        public const int PerHour = 12;
        static readonly TimeSpan Window = TimeSpan.FromHours(1);

        readonly List<DateTime> _sent = new List<DateTime>();

        /// <summary>Takes one report from the budget; false when the hour's budget is spent.</summary>
        public bool Allow(DateTime nowUtc)
        {
            _sent.RemoveAll(at => nowUtc - at >= Window);
            if (_sent.Count >= PerHour) return false;
            _sent.Add(nowUtc);
            return true;
        }
    }
}
