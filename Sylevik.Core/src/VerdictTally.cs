/*
 * Tallies verdict strings from one connection attempt. Add skips null or empty strings, counts
 * each kind, records a kind in order the first time it appears, and updates Last and Total.
 * Summary then joins the counts in that first-seen order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Свод вердиктов попытки подключения: <see cref="Last"/> — последний вердикт,
    /// <see cref="Summary"/> — счётчики по видам в порядке появления.
    /// </summary>
    public sealed class VerdictTally
    {
        private readonly List<string> _order = new List<string>();
        /// <summary>
        /// The comparison is ordinal, so kinds that differ only in letter case are counted
        /// separately.
        /// </summary>
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>(StringComparer.Ordinal);

        public void Add(string verdict)
        {
            if (string.IsNullOrEmpty(verdict))
                return;
            int count;
            if (_counts.TryGetValue(verdict, out count))
            {
                _counts[verdict] = count + 1;
            }
            else
            {
                _counts[verdict] = 1;
                // Only a newly seen kind is appended, so _order never holds duplicates.
                _order.Add(verdict);
            }
            Last = verdict;
            Total++;
        }

        /// <summary>Последний вердикт.</summary>
        public string Last { get; private set; }

        public int Total { get; private set; }

        /// <summary>
        /// Returns the internal list itself, not a copy.
        /// </summary>
        public IEnumerable<string> Kinds { get { return _order; } }

        public string Summary
        {
            get
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (string k in _order)
                {
                    if (sb.Length > 0)
                        sb.Append(',');
                    // For example, Add("a"), Add("b"), Add("a") gives "a=2,b=1". An empty tally
                    // gives an empty string.
                    sb.Append(k).Append('=').Append(_counts[k].ToString(CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }
    }
}
