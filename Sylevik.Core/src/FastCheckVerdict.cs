using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Counts of marks off a settled body.
    /// </summary>
    public sealed class FastCheckCounts
    {
        /// <summary>
        /// N counts every Add call, so it always equals the sum of the seven mark counters below.
        /// </summary>
        public int N;
        /// <summary>
        /// Fc reads Ok over Checked: Ok=3, Silent=1, Closed=1 gives "3/5"; with nothing checked it
        /// is "0/0".
        /// </summary>
        public int Ok;
        public int Silent;
        public int Closed;
        public int Dns;
        public int Pend;
        public int Skip;
        public int None;

        /// <summary>The network answered, good (<see cref="ReachMark.Ok"/>) or bad.</summary>
        public int Checked { get { return Ok + Silent + Closed; } }

        /// <summary>The <c>fc=</c> value: verified-good over checked.</summary>
        public string Fc { get { return Ok.ToString(CultureInfo.InvariantCulture) + "/" + Checked.ToString(CultureInfo.InvariantCulture); } }

        /// <summary>Tallies one node's mark. Unknown marks count as <see cref="None"/>, exactly as the wire reads them.</summary>
        public void Add(ReachMark mark)
        {
            // Counted before the switch, so an unknown mark still raises N.
            N++;
            switch (mark)
            {
                case ReachMark.Ok:     Ok++;     break;
                case ReachMark.Silent: Silent++; break;
                case ReachMark.Closed: Closed++; break;
                case ReachMark.Dns:    Dns++;    break;
                case ReachMark.Pend:   Pend++;   break;
                case ReachMark.Skip:   Skip++;   break;
                default:               None++;   break;
            }
        }
    }

    /// <summary>
    /// One settled pass: its <c>fc=</c> value, how long it waited, the mark and the node's position.
    /// </summary>
    public sealed class FastCheckVerdict
    {
        /// <summary>
        /// Values are stored as given, with no clamping.
        /// </summary>
        public FastCheckVerdict(string fc, int waitMs, ReachMark mark, int srvPos)
        {
            Fc = fc;
            WaitMs = waitMs;
            Mark = mark;
            SrvPos = srvPos;
        }

        public string Fc { get; private set; }
        public int WaitMs { get; private set; }
        public ReachMark Mark { get; private set; }
        public int SrvPos { get; private set; }

        /// <summary>1-based position of <paramref name="link"/> in <paramref name="body"/>; 0 when absent.</summary>
        public static int PositionOf(IList<VlessLink> body, VlessLink link)
        {
            if (body == null || link == null) return 0;
            // Nodes match by NodeKey ignoring case, not by reference; on duplicate keys the first
            // position wins.
            string key = FailoverPolicy.NodeKey(link);
            for (int i = 0; i < body.Count; i++)
            {
                if (string.Equals(FailoverPolicy.NodeKey(body[i]), key, StringComparison.OrdinalIgnoreCase))
                    return i + 1;
            }
            return 0;
        }
    }
}
