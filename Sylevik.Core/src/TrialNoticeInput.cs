using System;

namespace Sylevik.Core
{
    /// <summary>What the trial balloons are decided on.</summary>
    public sealed class TrialNoticeInput
    {
        public string Status { get; set; }
        public int DaysLeft { get; set; }
        public DateTime? ExpireAtUtc { get; set; }
        public DateTime NowUtc { get; set; }
        // Server clock minus this clock, in seconds, when known.
        public int? ClockSkewS { get; set; }
        public long? Key { get; set; }
        public TrialNoticeMarks Marks { get; set; }
        // Balloons of this kind already tried for the key.
        public int Attempts { get; set; }
        public bool ManualKey { get; set; }
        public bool Preview { get; set; }
        public bool Connecting { get; set; }
        public bool BlockSeen { get; set; }
        // Negative when no balloon was shown yet.
        public int MsSinceLastBalloon { get; set; }
    }
}
