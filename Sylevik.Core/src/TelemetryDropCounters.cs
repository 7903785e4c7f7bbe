/*
 * Keeps a running count of dropped telemetry events per TelemetryDropReason in one dictionary. Add
 * accumulates into it; the indexer and Total read it; Copy hands out an independent snapshot;
 * ToString renders it as a log line. A reason that was never added reads as zero.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>How many events the outbox dropped, by reason.</summary>
    public sealed class TelemetryDropCounters
    {
        private readonly Dictionary<TelemetryDropReason, long> _counts = new Dictionary<TelemetryDropReason, long>();

        public long this[TelemetryDropReason reason]
        {
            get
            {
                long n;
                return _counts.TryGetValue(reason, out n) ? n : 0;
            }
        }

        public long Total
        {
            get
            {
                long total = 0;
                foreach (long n in _counts.Values) total += n;
                return total;
            }
        }

        public void Add(TelemetryDropReason reason, long count)
        {
            // Zero and negative counts are ignored, so Add cannot be used to subtract from a
            // reason.
            if (count <= 0) return;
            _counts[reason] = this[reason] + count;
        }

        public TelemetryDropCounters Copy()
        {
            TelemetryDropCounters copy = new TelemetryDropCounters();
            // Fills the new instance's own dictionary, so a later Add on either object leaves the
            // other unchanged. For example, copy while a reason stands at 3, then Add 2 to the
            // original: the copy still reads 3.
            foreach (KeyValuePair<TelemetryDropReason, long> pair in _counts) copy._counts[pair.Key] = pair.Value;
            return copy;
        }

        // "capacity=3 expired=1", reasons with a count only; "none" when nothing was dropped.
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<TelemetryDropReason, long> pair in _counts)
            {
                if (pair.Value <= 0) continue;
                if (sb.Length > 0) sb.Append(' ');
                // The enum name is lowercased and the count is written with the invariant culture.
                // Pairs come in the dictionary's enumeration order, not sorted.
                sb.Append(pair.Key.ToString().ToLowerInvariant()).Append('=').Append(pair.Value.ToString(CultureInfo.InvariantCulture));
            }
            return sb.Length == 0 ? "none" : sb.ToString();
        }
    }
}
