using System;

namespace Sylevik.Core
{
    /// <summary>
    /// A subscription notice from the heartbeat ("serviceNotices"): the trial or the paid access
    /// is ending, or the subscription needs renewing.
    /// </summary>
    public sealed class ServiceNotice
    {
        public string Id { get; set; }
        public ServiceNoticeKind Kind { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public bool Trial { get; set; }
        public bool Autorenew { get; set; }
        public DateTime? AccessUntilUtc { get; set; }
        public DateTime? CreatedAtUtc { get; set; }
    }
}
