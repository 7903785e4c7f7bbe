using System;

namespace Sylevik.Core
{
    /// <summary>
    /// A received broadcast as the desk keeps it: the notice, when it arrived in this form (an
    /// offer answer asked for later judges it), and when the server last repeated it (its age).
    /// </summary>
    public sealed class StoredBroadcast
    {
        public StoredBroadcast(BroadcastNotice notice, DateTime receivedAtUtc)
        {
            Notice = notice;
            ReceivedAtUtc = receivedAtUtc;
            LastHeardUtc = receivedAtUtc;
        }

        public BroadcastNotice Notice { get; private set; }
        public DateTime ReceivedAtUtc { get; private set; }
        public DateTime LastHeardUtc { get; internal set; }
    }
}
