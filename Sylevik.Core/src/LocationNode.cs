namespace Sylevik.Core
{
    /// <summary>
    /// One entry point of a location as the catalog lists it. The pinger times a TCP connect to
    /// Host:Port.
    /// </summary>
    public sealed class LocationNode
    {
        public LocationNode(string host, int port)
        {
            // The host is stored normalised, so ping results and the active link compare equal.
            Host = ServerLocations.NormalizeNodeHost(host);
            Port = port;
        }

        public string Host { get; private set; }

        public int Port { get; private set; }
    }
}
