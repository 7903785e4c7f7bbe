namespace Sylevik.Core
{
    /// <summary>
    /// One timed node: the connect time in ms, or null with the reason it failed.
    /// </summary>
    public sealed class NodePing
    {
        public NodePing(string host, int ms)
            : this(host, ms, null)
        {
        }

        public NodePing(string host, int? ms, PingError? error)
        {
            Host = ServerLocations.NormalizeNodeHost(host);
            Ms = ms;
            // A measured node carries no error.
            Error = ms.HasValue ? null : error;
        }

        public string Host { get; private set; }

        public int? Ms { get; private set; }

        public PingError? Error { get; private set; }
    }
}
