using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Sylevik.Core
{
    /// <summary>
    /// Reads the machine's IPv4 TCP and UDP tables with the owning process ids
    /// (GetExtendedTcpTable/GetExtendedUdpTable). Where that call is not available the managed
    /// listener list is used instead, without owners.
    /// </summary>
    public static class TcpTable
    {
        private const int AfInet = 2;
        private const int TcpTableOwnerPidAll = 5;
        private const int UdpTableOwnerPid = 1;
        private const int MibTcpStateListen = 2;
        private const int MibTcpStateEstablished = 5;
        private const int ErrorInsufficientBuffer = 122;

        /// <summary>
        /// One established IPv4 connection and the process that owns it.
        /// </summary>
        public sealed class Connection
        {
            public Connection(IPAddress remoteAddress, int remotePort, int ownerPid)
            {
                RemoteAddress = remoteAddress;
                RemotePort = remotePort;
                OwnerPid = ownerPid;
            }

            public IPAddress RemoteAddress { get; private set; }
            public int RemotePort { get; private set; }
            public int OwnerPid { get; private set; }
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetExtendedTcpTable(IntPtr table, ref int size, bool order,
            int family, int tableClass, int reserved);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetExtendedUdpTable(IntPtr table, ref int size, bool order,
            int family, int tableClass, int reserved);

        /// <summary>
        /// Listening TCP sockets. Without the native table the owner pid is 0.
        /// </summary>
        public static IList<ListeningPortRow> ListeningTcp()
        {
            var rows = new List<ListeningPortRow>();
            uint[] raw = ReadNative(true);
            if (raw != null)
            {
                // MIB_TCPROW_OWNER_PID: state, local addr, local port, remote addr, remote port, pid.
                for (int i = 0; i + 5 < raw.Length; i += 6)
                {
                    if (raw[i] != MibTcpStateListen) continue;
                    rows.Add(new ListeningPortRow(Port(raw[i + 2]), IsLoopback(raw[i + 1]), (int)raw[i + 5]));
                }
                return rows;
            }
            foreach (IPEndPoint ep in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                if (ep.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    rows.Add(new ListeningPortRow(ep.Port, IPAddress.IsLoopback(ep.Address), 0));
            return rows;
        }

        /// <summary>
        /// Bound UDP sockets, in the same shape as the TCP listeners.
        /// </summary>
        public static IList<ListeningPortRow> ListeningUdp()
        {
            var rows = new List<ListeningPortRow>();
            uint[] raw = ReadNative(false);
            if (raw != null)
            {
                // MIB_UDPROW_OWNER_PID: local addr, local port, pid.
                for (int i = 0; i + 2 < raw.Length; i += 3)
                    rows.Add(new ListeningPortRow(Port(raw[i + 1]), IsLoopback(raw[i]), (int)raw[i + 2]));
                return rows;
            }
            foreach (IPEndPoint ep in IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners())
                if (ep.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    rows.Add(new ListeningPortRow(ep.Port, IPAddress.IsLoopback(ep.Address), 0));
            return rows;
        }

        /// <summary>
        /// Established TCP connections. Without the native table the owner pid is 0, which no
        /// process name matches.
        /// </summary>
        public static IList<Connection> Established()
        {
            var rows = new List<Connection>();
            uint[] raw = ReadNative(true);
            if (raw != null)
            {
                for (int i = 0; i + 5 < raw.Length; i += 6)
                {
                    if (raw[i] != MibTcpStateEstablished) continue;
                    rows.Add(new Connection(new IPAddress(raw[i + 3]), Port(raw[i + 4]), (int)raw[i + 5]));
                }
                return rows;
            }
            foreach (TcpConnectionInformation c in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
            {
                if (c.State != TcpState.Established) continue;
                rows.Add(new Connection(c.RemoteEndPoint.Address, c.RemoteEndPoint.Port, 0));
            }
            return rows;
        }

        /// <summary>
        /// Process id to lower-case image name without ".exe", for every process that can be
        /// read.
        /// </summary>
        public static IDictionary<int, string> ProcessNames()
        {
            var names = new Dictionary<int, string>();
            foreach (Process p in Process.GetProcesses())
            {
                try { names[p.Id] = p.ProcessName.ToLowerInvariant(); }
                catch (InvalidOperationException) { }
                finally { p.Dispose(); }
            }
            return names;
        }

        /// <summary>
        /// The table as 32-bit words after the entry count, or null when the native call is not
        /// available on this host.
        /// </summary>
        private static uint[] ReadNative(bool tcp)
        {
            int size = 0;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // The first call reports the size; the table may grow before the second, hence the loop.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    int result = tcp
                        ? GetExtendedTcpTable(buffer, ref size, false, AfInet, TcpTableOwnerPidAll, 0)
                        : GetExtendedUdpTable(buffer, ref size, false, AfInet, UdpTableOwnerPid, 0);
                    if (result == 0 && buffer != IntPtr.Zero)
                    {
                        int count = Marshal.ReadInt32(buffer);
                        int words = count * (tcp ? 6 : 3);
                        var raw = new int[words];
                        Marshal.Copy(IntPtr.Add(buffer, 4), raw, 0, words);
                        var table = new uint[words];
                        Buffer.BlockCopy(raw, 0, table, 0, words * 4);
                        return table;
                    }
                    if (result != ErrorInsufficientBuffer && result != 0)
                        throw new InvalidOperationException("tcp table error " + result);
                    if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                    buffer = Marshal.AllocHGlobal(size);
                }
                throw new InvalidOperationException("tcp table kept growing");
            }
            catch (DllNotFoundException) { return null; }
            catch (EntryPointNotFoundException) { return null; }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }

        private static int Port(uint raw)
        {
            // The port sits in network byte order in the low 16 bits.
            return (int)(((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF));
        }

        private static bool IsLoopback(uint address)
        {
            // The first octet is the lowest byte; 127.x.x.x is loopback.
            return (address & 0xFF) == 127;
        }
    }
}
