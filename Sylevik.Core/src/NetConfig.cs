/*
 * Vocabulary and native-call contract for network setup: default-adapter choice, DNS mutation
 * phase, registry read state, restore choice, a DoH fetch delegate, and the interface for IPv4
 * addresses, routes and DNS.
 */
using System.Collections.Generic;
using System.Net;

namespace Sylevik.Core {
    internal enum DefaultAdapterDecision {
        NoActiveMatch,
        SafeUnique,
        OnLinkAmbiguous,
        KnownVpn,
        MultipleActive
    }
    internal enum DnsMutationPhase {
        None,
        OverrideStarted,
        RestoreStarted
    }
    internal enum DnsRegistryState {
        Unreadable,
        KeyGone,
        Read
    }
    internal enum DnsRestoreDecision {
        RestoreOriginal,
        AlreadyOriginal,
        PreserveChanged,
        RetryUnknown
    }

    /// <summary>
    /// Takes the provider, the source address to send from, and the name, and returns the answer as
    /// a string.
    /// </summary>
    public delegate string DohFetch(DohProvider provider, IPAddress source, string name);

    /// <summary>
    /// Each member returns an int code and passes any result back through an out parameter; the DNS
    /// and flush calls take their timeouts in milliseconds.
    /// </summary>
    internal interface INetConfigApi {
        int DisableIpv4Dad(int interfaceIndex);
        int AddIpv4Address(int interfaceIndex, string address, int prefixLength);
        int DeleteIpv4Address(int interfaceIndex, string address);
        int GetIpv4Address(int interfaceIndex, string address, out bool present);
        int AddRoute(NetRoute route);
        int DeleteRoute(NetRoute route);
        int GetRoute(NetRoute route, out bool present);
        int ListRoutes(int family, out IList<NetRoute> routes);
        int SetInterfaceDns(int interfaceIndex, string interfaceGuid, IList<string> servers, int timeoutMs);
        /// <summary>
        /// Besides its own return code, SetAdapterDns reports a second code through notifyCode.
        /// </summary>
        int SetAdapterDns(int interfaceIndex, string interfaceGuid, IList<string> servers, bool registerPrimary, int timeoutMs, out int notifyCode);
        int FlushResolverCache(int timeoutMs);
    }
}
