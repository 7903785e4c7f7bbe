using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Limits and diagnostic line formatting for the fast decision pass.
    /// </summary>
    public static class FastCheck
    {
        /// <summary>TCP dial deadline per node.</summary>
        public const int TcpTimeoutMs = 2000;

        /// <summary>TLS exchange deadline per node.</summary>
        public const int TlsTimeoutMs = 2000;

        /// <summary>Hard ceiling on a DNS resolve.</summary>
        public const int DnsCapMs = 3000;

        /// <summary>Cap on the time spent deciding.</summary>
        public const int DecideCapMs = 3500;

        /// <summary>Simultaneous node checks.</summary>
        public const int MaxParallel = 8;

        /// <summary>Source cap: at most this many simultaneous checks against one resolved IP.</summary>
        public const int MaxPerAddress = 2;

        /// <summary>Window in which a recent mark is reused without re-probing.</summary>
        public const int ReuseMs = 30000;

        /// <summary>Summary cap.</summary>
        public const int SummaryMaxChars = 256;

        /// <summary>The <c>none_why=</c> value for a pass that was reset.</summary>
        public const string NoneWhyReset = "reset";

        /// <summary>The <c>none_why=</c> value for a pass with no source to check.</summary>
        public const string NoneWhyNoSource = "no_source";

        /// <summary>The <c>none_why=</c> value for a node that settled too late.</summary>
        public const string NoneWhyLate = "late";

        /// <summary>Number of source reads.</summary>
        public const int SourceReads = 3;

        /// <summary>Pause between source reads.</summary>
        public const int SourceRetryMs = 500;

        /// <summary>Deadline for reading the source.</summary>
        public const int SourceDeadlineMs = 3000;

        /// <summary>
        /// Same line with no none_why field.
        /// </summary>
        public static string Line(FastCheckCounts counts, int waitMs, int startPos, ReachMark startMark, bool reordered, bool reused, bool inPersist)
        {
            return Line(counts, waitMs, startPos, startMark, reordered, reused, inPersist, null);
        }

        /// <summary>
        /// The one diagnostic line. Every count comes off the already-tallied body, so emitting
        /// it generates no connection.
        /// </summary>
        public static string Line(FastCheckCounts counts, int waitMs, int startPos, ReachMark startMark,
                                  bool reordered, bool reused, bool inPersist, string noneWhy)
        {
            // Null counts print every field as zero instead of throwing.
            FastCheckCounts c = counts ?? new FastCheckCounts();
            // Fields always come in this order and use invariant digits, so the line reads the
            // same on any system locale.
            string line = "fast_check n=" + Num(c.N) + " checked=" + Num(c.Checked)
                + " ok=" + Num(c.Ok) + " silent=" + Num(c.Silent) + " closed=" + Num(c.Closed)
                + " dns=" + Num(c.Dns) + " pend=" + Num(c.Pend) + " skip=" + Num(c.Skip)
                + " none=" + Num(c.None) + " wait_ms=" + Num(waitMs)
                + " start_pos=" + Num(startPos) + " start_mark=" + ReachMarks.Wire(startMark)
                + " reordered=" + (reordered ? "1" : "0") + " reused=" + (reused ? "1" : "0")
                + " in_persist=" + (inPersist ? "1" : "0");
            // A null or empty reason drops the field entirely, so the line never ends in a bare
            // none_why=.
            return string.IsNullOrEmpty(noneWhy) ? line : line + " none_why=" + noneWhy;
        }

        /// <summary>The per-mark counts as <c>fc_*</c> verdict fields, each with a leading space.</summary>
        public static string VerdictFields(FastCheckCounts counts)
        {
            FastCheckCounts c = counts ?? new FastCheckCounts();
            // Each field starts with a space so the result can be appended straight onto another
            // line; Ok=2 gives " fc_ok=2 ...".
            return " fc_ok=" + Num(c.Ok) + " fc_silent=" + Num(c.Silent) + " fc_closed=" + Num(c.Closed)
                + " fc_dns=" + Num(c.Dns) + " fc_pend=" + Num(c.Pend) + " fc_skip=" + Num(c.Skip)
                + " fc_none=" + Num(c.None);
        }

        private static string Num(int value)
        {
            // Invariant culture keeps the minus sign and digits identical whatever the machine's
            // regional settings are.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
