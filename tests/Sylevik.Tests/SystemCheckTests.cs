using System.Collections.Generic;
using System.Net.NetworkInformation;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class SystemCheckTests
    {
        // Another VPN next to ours: its process is named in the support letter, and its adapter
        // (not ours, not a Windows transition tunnel, not one that is down) in the crash lines.
        [Fact]
        public void OtherVpnIsNamedByItsProcessAndItsAdapterThatIsUp()
        {
            var adapters = new List<TunProcess.AdapterCandidate>
            {
                new TunProcess.AdapterCandidate("WireGuard Tunnel", "WireGuard Tunnel", OperationalStatus.Up, NetworkInterfaceType.Unknown, 12),
                new TunProcess.AdapterCandidate("SylevikTun", "Wintun Userspace Tunnel", OperationalStatus.Up, NetworkInterfaceType.Unknown, 13),
                new TunProcess.AdapterCandidate("Teredo Tunneling Pseudo-Interface", "Microsoft Teredo Tunneling Adapter", OperationalStatus.Up, NetworkInterfaceType.Tunnel, 14),
                new TunProcess.AdapterCandidate("OpenVPN TAP", "TAP-Windows Adapter V9", OperationalStatus.Down, NetworkInterfaceType.Ethernet, 15),
            };
            ForeignVpnPresence.Verdict verdict = ForeignVpnPresence.Inspect(adapters, null);
            Assert.Equal(new[] { "WireGuard Tunnel" }, verdict.Names);
            Assert.Equal(" other_vpn_if=WireGuard_Tunnel", ForeignVpnPresence.LogSuffix(verdict));

            ForeignSoftware.Snapshot software = ForeignSoftware.Inspect(new[] { "explorer", "WireGuard", "sylevik-core7", "Xray.EXE" }, adapters);
            Assert.Equal("env conflicts=wireguard.exe,xray.exe av=none", ForeignSoftware.SupportLine(software));
            // An unreadable process list is "unknown", never "none".
            Assert.Equal("env conflicts=unknown av=unknown", ForeignSoftware.SupportLine(ForeignSoftware.Inspect(null, adapters)));
        }
    }
}
