using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The proxy as Windows holds it: the registry values under Internet Settings and the binary
    /// connection settings that WinINet actually uses. The two can disagree after a policy or a
    /// third-party tool wrote only one of them.
    /// </summary>
    public sealed class SystemProxyState
    {
        public SystemProxyState(int registryEnable, string registryServer, string registryOverride,
            bool connectionsKnown, bool connectionsProxyOn, string connectionsServer)
        {
            RegistryEnable = registryEnable;
            RegistryServer = registryServer ?? string.Empty;
            RegistryOverride = registryOverride ?? string.Empty;
            ConnectionsKnown = connectionsKnown;
            ConnectionsProxyOn = connectionsProxyOn;
            ConnectionsServer = connectionsServer ?? string.Empty;
        }

        /// <summary>
        /// ProxyEnable as the registry holds it.
        /// </summary>
        public int RegistryEnable { get; private set; }

        public string RegistryServer { get; private set; }

        public string RegistryOverride { get; private set; }

        /// <summary>
        /// The binary connection settings could be read.
        /// </summary>
        public bool ConnectionsKnown { get; private set; }

        public bool ConnectionsProxyOn { get; private set; }

        public string ConnectionsServer { get; private set; }

        /// <summary>
        /// 1 when either store turns the proxy on, since WinINet follows the binary settings and
        /// other programs the registry.
        /// </summary>
        public int Enable
        {
            get { return RegistryEnable != 0 || (ConnectionsKnown && ConnectionsProxyOn) ? 1 : 0; }
        }

        /// <summary>
        /// The server of whichever store turns the proxy on, the registry first.
        /// </summary>
        public string Server
        {
            get
            {
                if (RegistryEnable != 0 && RegistryServer.Length > 0) return RegistryServer;
                if (ConnectionsKnown && ConnectionsProxyOn && ConnectionsServer.Length > 0) return ConnectionsServer;
                return RegistryServer;
            }
        }

        public bool Ours { get { return ProxyRepairPolicy.IsOurProxy(Server); } }

        /// <summary>
        /// The loopback port of our proxy, 0 when the proxy is not ours.
        /// </summary>
        public int Port { get { return ProxyRepairPolicy.PortOf(Server); } }

        public string Describe()
        {
            return "proxy enable=" + Enable.ToString(CultureInfo.InvariantCulture)
                + " reg=" + RegistryEnable.ToString(CultureInfo.InvariantCulture)
                + " server=" + (Server.Length == 0 ? "-" : Server)
                + " ours=" + (Ours ? "1" : "0")
                + " connections=" + (ConnectionsKnown ? (ConnectionsProxyOn ? "on" : "off") : "?")
                + (ConnectionsKnown && ConnectionsServer.Length > 0 && ConnectionsServer != Server
                    ? " conn_server=" + ConnectionsServer : string.Empty);
        }
    }
}
