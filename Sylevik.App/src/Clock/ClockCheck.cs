using System;

namespace Sylevik.App.Clock
{
    /// <summary>What the clock check found: the verdict, the time the machine showed and the known
    /// point it was measured against (the build's time, or the last verified time).</summary>
    public sealed class ClockCheck
    {
        public ClockVerdict Verdict { get; set; }
        public DateTime LocalNowUtc { get; set; }
        public DateTime ReferenceUtc { get; set; }

        /// <summary>The clock reads behind a point it has certainly passed.</summary>
        public bool Broken { get { return Verdict != ClockVerdict.Ok; } }
    }
}
