using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Sylevik.Core
{
    /// <summary>
    /// Accept is the zero value an unset verdict takes.
    /// </summary>
    public enum IpRangesVerdict { Accept, Reject }

    // Mirror of IP_ADDRESS_PREFIX.
    [StructLayout(LayoutKind.Sequential)]
    internal struct IpAddressPrefix
    {
        public SockaddrInet Prefix;
        /// <summary>
        /// A single byte, as in the native struct; sequential layout supplies the trailing padding.
        /// </summary>
        public byte PrefixLength;
    }

    // Mirror of MIB_IPFORWARD_ROW2.
    [StructLayout(LayoutKind.Sequential)]
    internal struct MibIpForwardRow2
    {
        /// <summary>
        /// Field order and widths follow the native row so that sequential layout gives the native
        /// size and offsets.
        /// </summary>
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public IpAddressPrefix DestinationPrefix;
        public SockaddrInet NextHop;
        public byte SitePrefixLength;
        public uint ValidLifetime;
        public uint PreferredLifetime;
        public uint Metric;
        /// <summary>
        /// The native field is a 4-byte enum, hence int.
        /// </summary>
        public int Protocol;
        /// <summary>
        /// These four are one-byte BOOLEANs natively, hence byte.
        /// </summary>
        public byte Loopback;
        public byte AutoconfigureAddress;
        public byte Publish;
        public byte Immortal;
        public uint Age;
        public int Origin;
    }

    // Mirror of MIB_UNICAST_IPADDRESS_ROW. Every field is part of the real
    // structure even though most of them go unread here: the mirror has to
    // match the native size so a listing with more than one row is walked
    // correctly.
    [StructLayout(LayoutKind.Sequential)]
    internal struct MibUnicastIpAddressRow
    {
        public SockaddrInet Address;
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public int PrefixOrigin;
        public int SuffixOrigin;
        public uint ValidLifetime;
        public uint PreferredLifetime;
        public byte OnLinkPrefixLength;
        public byte SkipAsSource;
        public int DadState;
        public uint ScopeId;
        /// <summary>
        /// A native LARGE_INTEGER, 8 bytes, hence long.
        /// </summary>
        public long CreationTimeStamp;
    }
}
