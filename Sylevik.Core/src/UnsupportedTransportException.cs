using System;

namespace Sylevik.Core
{
    /// <summary>
    /// A link asks for a transport the core config builder cannot express. It is refused before
    /// anything is written, so the core is never started with a config it would reject.
    /// </summary>
    public sealed class UnsupportedTransportException : Exception
    {
        public UnsupportedTransportException(string protocol, string network, string security, string reason)
            : base("unsupported transport: " + (reason ?? "?") + " (protocol=" + (protocol ?? "?")
                + " network=" + (network ?? "?") + " security=" + (security ?? "?") + ")")
        {
            Protocol = protocol;
            Network = network;
            Security = security;
            Reason = reason;
        }

        public string Protocol { get; private set; }
        public string Network { get; private set; }
        public string Security { get; private set; }
        public string Reason { get; private set; }
    }
}
