using System;

namespace Sylevik.Core
{
    /// <summary>
    /// A route, DNS or address step of the full tunnel failed: the tool was missing, refused or
    /// timed out, or the resolver gave nothing usable. Callers fall back to browser-only mode.
    /// </summary>
    public class NetworkRoutesException : Exception
    {
        public NetworkRoutesException(string message)
            : base(message)
        {
        }

        public NetworkRoutesException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
