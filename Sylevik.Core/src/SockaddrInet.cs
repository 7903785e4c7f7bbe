using System.Runtime.InteropServices;

namespace Sylevik.Core
{
    // Mirror of SOCKADDR_INET: a union of SOCKADDR_IN and SOCKADDR_IN6, 28 bytes. The family
    // field decides which view is valid.
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    internal struct SockaddrInet
    {
        [FieldOffset(0)] public ushort Family;
        /// <summary>
        /// The port in network byte order, as the native struct stores it.
        /// </summary>
        [FieldOffset(2)] public ushort Port;
        /// <summary>
        /// The IPv4 address as its four bytes read in memory order.
        /// </summary>
        [FieldOffset(4)] public uint Ipv4;
        [FieldOffset(4)] public uint Ipv6FlowInfo;
        [FieldOffset(8)] public ulong Ipv6High;
        [FieldOffset(16)] public ulong Ipv6Low;
        [FieldOffset(24)] public uint Ipv6ScopeId;
    }
}
