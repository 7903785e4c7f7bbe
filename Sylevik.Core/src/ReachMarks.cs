namespace Sylevik.Core
{
    /// <summary>
    /// Canonical wire spelling for a <see cref="ReachMark"/>.
    /// </summary>
    public static class ReachMarks
    {
        /// <summary>The one wire word for <paramref name="mark"/>. <c>none</c> means the pass never settled a node.</summary>
        public static string Wire(ReachMark mark)
        {
            // Every value without its own case reads as none, the same way FastCheckCounts.Add
            // tallies it.
            switch (mark)
            {
                case ReachMark.Ok:     return "ok";
                case ReachMark.Silent: return "silent";
                case ReachMark.Closed: return "closed";
                case ReachMark.Dns:    return "dns";
                case ReachMark.Pend:   return "pend";
                case ReachMark.Skip:   return "skip";
                default:               return "none";
            }
        }

        /// <summary>True for a mark that counts as CHECKED: a real network answer, good or bad.</summary>
        public static bool IsChecked(ReachMark mark)
        {
            return mark == ReachMark.Ok || mark == ReachMark.Silent || mark == ReachMark.Closed;
        }

        /// <summary>True for a mark that means the node could pass traffic.</summary>
        public static bool IsGood(ReachMark mark)
        {
            // Skip counts as good but not as checked, so it never enters the fc= denominator.
            return mark == ReachMark.Ok || mark == ReachMark.Skip;
        }
    }
}
