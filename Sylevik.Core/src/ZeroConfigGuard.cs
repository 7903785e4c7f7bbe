/*
 * Declares delegate shapes for timing a TCP connect, trying TCP with TLS under an SNI name, and
 * resolving a node host to an address.
 */
using Microsoft.Win32;

namespace Sylevik.Core
{
    public delegate int TcpConnectTimer(
        System.Net.IPAddress target,
        int port,
        System.Net.IPAddress source,
        int timeoutMs);

    public delegate TcpTlsOutcome TcpTlsAttempt(
        System.Net.IPAddress target,
        int port,
        string sni,
        System.Net.IPAddress source);

    public delegate System.Net.IPAddress NodeAddressResolver(string host);
}
