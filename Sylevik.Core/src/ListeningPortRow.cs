namespace Sylevik.Core
{
    /// <summary>
    /// One listening socket from the TCP or UDP table: its local port, whether it listens on
    /// loopback only, and the owning process id (0 when the table did not say).
    /// </summary>
    public sealed class ListeningPortRow
    {
        public ListeningPortRow(int port, bool loopback, int ownerPid)
        {
            Port = port;
            Loopback = loopback;
            OwnerPid = ownerPid;
        }

        public int Port { get; private set; }

        public bool Loopback { get; private set; }

        public int OwnerPid { get; private set; }
    }
}
