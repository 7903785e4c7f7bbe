using System;

namespace Sylevik.Core
{
    /// <summary>One update flag reported by the heartbeat.</summary>
    public sealed class HeartbeatUpdateFlag
    {
        public string Version;
        public bool Mandatory;
    }

    /// <summary>Notice fields carried by the heartbeat; numeric values may be absent.</summary>
    public sealed class HeartbeatNotices
    {
        public int? SupportUnread;
        public int? SupportLastMessageId;
        public string SupportPreview;
        public bool OfferPending;
        public string OfferCampaignId;
    }

    /// <summary>One snapshot of the connection pulse.</summary>
    public sealed class PulseSnapshot
    {
        public PulseState State;
        public int SinceSeconds;
        public int UptimeSeconds;
        public int LaunchSeq;
        public string Node;
        public long SessionUpBytes;
        public long SessionDownBytes;
        public KeySource KeySource;
        /// <summary>
        /// Starts as empty rather than null, so readers need no null check unless a caller assigns
        /// null.
        /// </summary>
        public string KeyFingerprint = string.Empty;
    }
}
