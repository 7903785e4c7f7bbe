using System;

namespace Sylevik.Core
{
    /// <summary>
    /// Windows refused the browser-only proxy setting; the reason says whether a policy locks it
    /// or the write was denied.
    /// </summary>
    public sealed class SystemProxyBlockedException : Exception
    {
        public SystemProxyBlockedException(ProxyBlockReason reason, string message)
            : base(message)
        {
            Reason = reason;
        }

        public ProxyBlockReason Reason { get; private set; }
    }
}
