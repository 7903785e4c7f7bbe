using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The tunnel helper still ran but its adapter did not appear in time: Windows was slow to
    /// set the adapter up, which is not a network fault.
    /// </summary>
    public sealed class TunAdapterTimeoutException : Exception
    {
        public TunAdapterTimeoutException(int waitedMs, int timeoutMs)
            : base("adapter did not appear within " + timeoutMs.ToString(CultureInfo.InvariantCulture) + " ms")
        {
            WaitedMs = waitedMs;
            TimeoutMs = timeoutMs;
        }

        public int WaitedMs { get; private set; }

        public int TimeoutMs { get; private set; }
    }
}
