namespace Sylevik.Core
{
    /// <summary>
    /// Another VPN already holds the split default routes, so a second full tunnel would fight
    /// it. A route failure like any other for the mode controller, which then falls back to
    /// browser-only; the reason names the other tunnel's interfaces.
    /// </summary>
    public sealed class OtherVpnActiveException : NetworkRoutesException
    {
        public OtherVpnActiveException(string reason)
            : base("включён другой VPN: " + reason)
        {
            Reason = reason;
        }

        public string Reason { get; private set; }
    }
}
