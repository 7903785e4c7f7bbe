using System;

namespace Sylevik.Core
{
    /// <summary>A received broadcast as the desk keeps it: the notice and when it was last heard.</summary>
    public sealed class StoredBroadcast
    {
        public StoredBroadcast(BroadcastNotice notice, DateTime receivedAtUtc)
        {
            Notice = notice;
            ReceivedAtUtc = receivedAtUtc;
        }

        public BroadcastNotice Notice { get; private set; }
        public DateTime ReceivedAtUtc { get; internal set; }
    }
}
