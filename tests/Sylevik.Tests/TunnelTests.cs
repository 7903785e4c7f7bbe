/*
 * Tests the parts that prepare the tunnel and the system proxy and judge whether they can work.
 * NetworkRoutes turns resolved node addresses into a TunnelPlan, runs route tools, parses route
 * tables, and keeps a snapshot file that must be restored before any further plan. SystemProxy
 * applies and restores the per-user proxy values in the registry through a backup file. The other
 * tests cover pure decisions: whether to turn off a leftover proxy, whether an apply was honoured,
 * whether an idle tunnel process may be reused, and how environment reports and log tails map to a
 * TunnelBlockReason and its diagnosis.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class TunnelTests
    {
        /// <summary>
        /// Every call creates its own folder, so snapshot and backup files from different tests
        /// never meet; the folders are not removed.
        /// </summary>
        private static string TempPath(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "sylevik-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        [Fact]
        public void TunnelPlanFromALinkKeepsServerAndBackendOutsideButOwnProbeInside()
        {
            VlessLink link;
            Assert.True(VlessLink.TryParse(
                "vless://11111111-2222-3333-4444-555555555555@203.0.113.7:443?security=reality&sni=a.example#NL", out link));
            // The link's host as resolved for the attempt: a repeat and an IPv6 address among the
            // IPv4 ones. The backend shares one address with the server and one with our own probe.
            var ips = new List<string>(NetworkRoutes.ResolveServerAddresses(link.Host)) { "203.0.113.8", "203.0.113.7", "2001:db8::1" };
            // The extra entries add a repeat, a second IPv4 address, and an IPv6 address to what
            // the link's literal host resolves to.
            var node = new NodeAddressResult(ips, "system", null, 12);
            var serviceIps = new Dictionary<string, IList<string>>
            {
                { "backend.example", new List<string> { "198.51.100.1", "203.0.113.8", "198.51.100.9" } },
            };
            NodeAddressResult prepared = NetworkRoutes.PreparationAddresses(node, new[] { "backend.example" },
                new List<string> { "198.51.100.9" }, host => serviceIps[host]);
            var route = new NetRoute("0.0.0.0", 0, "192.168.1.1", 12, "192.168.1.20", 0);

            TunnelPlan plan = NetworkRoutes.PrepareForDialWith(prepared, route);

            // ServerIps keeps distinct IPv4 addresses in the order first seen, so the repeat and
            // the IPv6 address are dropped, and the first one becomes DialAddress.
            Assert.Equal(new[] { "203.0.113.7", "203.0.113.8" }, plan.ServerIps);
            Assert.Equal("203.0.113.7", plan.DialAddress);
            Assert.Equal(new[] { "198.51.100.1" }, plan.ApiBypassIps);
            Assert.Equal(12, plan.PhysicalInterfaceIndex);
            Assert.Equal("192.168.1.1", plan.DefaultRoute.Gateway);
        }

        [Fact]
        public void NodeWithoutIpv4AddressCannotBePlanned()
        {
            // With only an IPv6 address there is nothing to dial, so preparation throws
            // NetworkRoutesException, and the null service arguments do not stop it from doing so.
            var node = new NodeAddressResult(new List<string> { "2001:db8::1" }, "system", null, 3);

            Assert.Throws<NetworkRoutesException>(() => NetworkRoutes.PreparationAddresses(node, null, null, null));
        }

        [Fact]
        public void DirectRulesNeedAnInterfaceAndAProcessAndIgnoreOrderAndCase()
        {
            // Names are compared without case and blank ones are ignored, so four entries collapse
            // to two. Signature ignores order and case, so the two lists match.
            var rules = new TunDirectRules(7, new List<string> { "uTorrent.exe", "qbittorrent.exe", "utorrent.exe", " " });
            var same = new TunDirectRules(7, new List<string> { "QBITTORRENT.EXE", "utorrent.exe" });

            Assert.True(rules.Active);
            Assert.Equal(2, rules.ProcessNames.Count);
            Assert.Equal(same.Signature(), rules.Signature());
            // Interface index 0 leaves the rules inactive even with a process listed. None always
            // signs as none, the same value the reuse test passes for both signatures.
            Assert.False(new TunDirectRules(0, new List<string> { "utorrent.exe" }).Active);
            Assert.Equal("none", TunDirectRules.None.Signature());
        }

        [Fact]
        public void MissingOrFailingRouteToolBecomesNetworkRoutesException()
        {
            // A missing executable and a non-zero exit both surface as NetworkRoutesException. The
            // message names the tool in the first case and carries the exit code and the output in
            // the second. The second case needs sh on the machine.
            var missing = Assert.Throws<NetworkRoutesException>(
                () => NetworkRoutes.RunTool("sylevik-no-such-tool.exe", "print", 2000));
            var failing = Assert.Throws<NetworkRoutesException>(
                () => NetworkRoutes.RunTool("sh", "-c \"echo refused; exit 3\"", 5000));

            Assert.Contains("sylevik-no-such-tool.exe", missing.Message);
            Assert.Contains("3", failing.Message);
            Assert.Contains("refused", failing.Message);
        }

        [Fact]
        public void UnrestoredSnapshotStaysAndBlocksTheNextPlanAsPreviousRestoreFailed()
        {
            // A snapshot left by an earlier run that lists a tun interface and a host route for
            // the server.
            string snapshot = TempPath(NetworkRoutes.SnapshotName);
            File.WriteAllText(snapshot, "tun 23\nhost 203.0.113.7 server\n");
            var routes = new NetworkRoutes(snapshot);

            // Restoring fails and the snapshot stays on disk, so HasPendingSnapshot holds and
            // Prepare refuses to lay new routes over it.
            RestoreResult restore = routes.RestoreFromBackupIfAny(2000);
            var blocked = Assert.Throws<NetworkRoutesException>(() => routes.Prepare("203.0.113.7"));

            Assert.False(restore.Success);
            Assert.True(routes.HasPendingSnapshot);
            // ReasonFor tells a refusal caused by the pending snapshot apart from an ordinary
            // route tool failure; a plain tool error text maps to RoutesFailed.
            Assert.Equal(TunnelBlockReason.PreviousRestoreFailed, PreviousRestoreFailedTexts.ReasonFor(blocked));
            Assert.Equal(TunnelBlockReason.RoutesFailed,
                PreviousRestoreFailedTexts.ReasonFor(new NetworkRoutesException("route.exe завершился с кодом 1")));
        }

        [Fact]
        public void NetshRouteRowsAreReadByTheirPrefixColumn()
        {
            // The header and dash rows are skipped. The words in the first columns may be
            // localised, so each row is read by its prefix field rather than by those words.
            string text = "Publish  Type      Met  Prefix                    Idx  Gateway/Interface Name\r\n"
                + "-------  --------  ---  ------------------------  ---  ------------------------\r\n"
                + "No       Manual    0    0.0.0.0/0                  12  192.168.1.1\r\n"
                + "Нет      Вручную   1    0.0.0.0/1                  23  SylevikTun\r\n";

            IList<NetRoute> routes = NetworkRoutes.ParseNetshRoutes(text);

            Assert.Equal(2, routes.Count);
            Assert.Equal("192.168.1.1", routes[0].Gateway);
            Assert.Equal(1, routes[1].PrefixLength);
            Assert.Equal(23, routes[1].InterfaceIndex);
        }

        [Fact]
        public void SystemProxyIsSavedAndRestoredThroughTheRegistry()
        {
            // The backup file lives in a temp folder, but the proxy values are real ones under the
            // current user's registry, and the finally block below deletes them.
            string backup = TempPath(SystemProxy.BackupName);
            var proxy = new SystemProxy(backup) { HttpPort = 18089 };
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SystemProxy.SettingsKey))
            {
                // Starting state: a proxy already enabled for another server with a bypass list,
                // and no connections value, so Apply has a foreign state to back up.
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                key.SetValue("ProxyServer", "corp.example:3128", RegistryValueKind.String);
                key.SetValue("ProxyOverride", "<local>", RegistryValueKind.String);
            }
            // DeleteValue with false does not throw when the value is absent.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SystemProxy.ConnectionsKey))
                key.DeleteValue(SystemProxy.ConnectionsValue, false);

            SystemProxyState applied, after;
            bool restored;
            try
            {
                // Apply writes our port 18089 with the given bypass list, and
                // RestoreFromBackupIfAny writes back what was there before and removes the trace
                // on disk.
                proxy.Apply("<local>;*.bank.example");
                applied = proxy.ReadState();
                restored = proxy.RestoreFromBackupIfAny();
                after = proxy.ReadState();
            }
            finally
            {
                // The test machine's own settings are left as they were: without these values.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SystemProxy.SettingsKey))
                    foreach (string name in new[] { "ProxyEnable", "ProxyServer", "ProxyOverride" }) key.DeleteValue(name, false);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SystemProxy.ConnectionsKey))
                    key.DeleteValue(SystemProxy.ConnectionsValue, false);
            }

            // After Apply, ReadState sees our proxy with the connections value on, and
            // ClassifyApplied agrees. After restoring, the earlier server and enable value are
            // back, and the connections value is not both known and on.
            Assert.True(applied.Ours);
            Assert.Equal(18089, applied.Port);
            Assert.True(applied.ConnectionsProxyOn);
            Assert.Equal(ProxyApplyResult.Applied, ProxyCapability.ClassifyApplied(applied, 18089));
            Assert.True(restored);
            Assert.False(proxy.HasTraceOnDisk);
            Assert.Equal("corp.example:3128", after.RegistryServer);
            Assert.Equal(1, after.RegistryEnable);
            Assert.False(after.Ours);
            Assert.False(after.ConnectionsKnown && after.ConnectionsProxyOn);
        }

        [Fact]
        public void DeadProxyOfOursIsTurnedOffOnlyWithoutListenerOrCore()
        {
            // A leftover proxy is turned off only when it is enabled, points at a loopback address
            // in either the plain or the per-protocol form, and both trailing flags are false.
            Assert.True(ProxyRepairPolicy.ShouldTurnOff(1, "127.0.0.1:10809", false, false));
            Assert.True(ProxyRepairPolicy.ShouldTurnOff(1, "http=localhost:10809;https=localhost:10809", false, false));
            Assert.False(ProxyRepairPolicy.ShouldTurnOff(1, "127.0.0.1:10809", true, false));
            Assert.False(ProxyRepairPolicy.ShouldTurnOff(1, "127.0.0.1:10809", false, true));
            // A foreign server, or a proxy that is disabled, is left alone.
            Assert.False(ProxyRepairPolicy.ShouldTurnOff(1, "corp.example:3128", false, false));
            Assert.False(ProxyRepairPolicy.ShouldTurnOff(0, "127.0.0.1:10809", false, false));
        }

        [Fact]
        public void ProxyReadBackDecidesRefusal()
        {
            // The two states differ only in the enable value: still 1 reads as Ignored, 0 reads as
            // Reverted, and a null state is Unknown.
            var ignored = new SystemProxyState(1, "127.0.0.1:10809", null, true, false, null);
            var reverted = new SystemProxyState(0, "127.0.0.1:10809", null, true, false, null);

            Assert.Equal(ProxyApplyResult.Ignored, ProxyCapability.ClassifyApplied(ignored, 10809));
            Assert.Equal(ProxyApplyResult.Reverted, ProxyCapability.ClassifyApplied(reverted, 10809));
            Assert.Equal(ProxyApplyResult.Unknown, ProxyCapability.ClassifyApplied(null, 10809));
            // Ignored alone is reason to refuse, while an Unknown read-back refuses only when a
            // block reason such as PolicyLocked is known.
            Assert.True(ProxyCapability.ShouldRefuse(ProxyApplyResult.Ignored, ProxyBlockReason.None));
            Assert.False(ProxyCapability.ShouldRefuse(ProxyApplyResult.Unknown, ProxyBlockReason.None));
            Assert.True(ProxyCapability.ShouldRefuse(ProxyApplyResult.Unknown, ProxyBlockReason.PolicyLocked));
        }

        [Fact]
        public void ProxyDiagnosisSaysWhyAndPointsAtTheTunnelWhenItWorks()
        {
            // One tunnel diagnosis is available and one needs admin rights, which shows how a
            // proxy block is described depending on whether the tunnel offers a way out.
            var tunnelOk = new TunnelDiagnosis(TunnelBlockReason.None, TunnelDiagnosis.AvailableCode, "ok", "ok", "", "",
                TunnelFixKind.Retry, "Готово");
            var tunnelBlocked = new TunnelDiagnosis(TunnelBlockReason.NoAdminRights, "tunnel_admin", "h", "нет прав", "", "",
                TunnelFixKind.Elevate, "Перезапустить");

            // With the tunnel usable, the proxy diagnosis offers SwitchMode. Without it the fix is
            // Recheck and the tunnel's reason is carried along, while IsMine and MineReason still
            // recover PolicyLocked as the proxy's own cause.
            TunnelDiagnosis withTunnel = ProxyCapability.Describe(ProxyBlockReason.PolicyLocked, tunnelOk);
            TunnelDiagnosis withoutTunnel = ProxyCapability.Describe(ProxyBlockReason.PolicyLocked, tunnelBlocked);

            Assert.False(withTunnel.Available);
            Assert.Equal(TunnelFixKind.SwitchMode, withTunnel.Fix);
            Assert.Equal(TunnelFixKind.Recheck, withoutTunnel.Fix);
            Assert.Equal(TunnelBlockReason.NoAdminRights, withoutTunnel.Reason);
            Assert.True(ProxyCapability.IsMine(withoutTunnel));
            Assert.Equal(ProxyBlockReason.PolicyLocked, ProxyCapability.MineReason(withoutTunnel));
            // With no proxy block, Describe returns the tunnel diagnosis instance unchanged.
            Assert.Same(tunnelOk, ProxyCapability.Describe(ProxyBlockReason.None, tunnelOk));
        }

        [Fact]
        public void IdleSpareIsReusedOnlyWhenProvenAndUnchanged()
        {
            // Builds a fresh baseline on every call, so each variant changes exactly one field:
            // ports and signatures match, the process is alive, the adapter is up, and the idle
            // time is well under the timeout.
            Func<TunReuseInput> proven = () => new TunReuseInput
            {
                State = TunSessionState.IdleProven, ProcessAlive = true, IdleMs = 1000, IdleTimeoutMs = 60000,
                ProcessSocksPort = 10808, WantedSocksPort = 10808, ProcessDirectSignature = "none",
                WantedDirectSignature = "none", ProvenInterfaceIndex = 23, AdapterUp = true,
            };
            TunReuseInput suspect = proven(); suspect.Suspect = true;
            TunReuseInput moved = proven(); moved.WantedSocksPort = 20808;
            // IdleMs equal to IdleTimeoutMs already counts as timed out.
            TunReuseInput stale = proven(); stale.IdleMs = 60000;
            TunReuseInput dead = proven(); dead.ProcessAlive = false;

            Assert.True(TunReusePolicy.Decide(proven()).Reuse);
            // A suspect process is not reused and must be stopped before the next start; a dead
            // process needs no stop.
            Assert.Equal("suspect", TunReusePolicy.Decide(suspect).Reason);
            Assert.True(TunReusePolicy.Decide(suspect).StopBeforeStart);
            Assert.Equal("socks_port_changed", TunReusePolicy.Decide(moved).Reason);
            Assert.Equal("idle_timeout", TunReusePolicy.Decide(stale).Reason);
            Assert.False(TunReusePolicy.Decide(dead).StopBeforeStart);
        }

        [Fact]
        public void LogTailGivesFailureCodes()
        {
            // Extract turns each recognised error message into a code and joins the codes with
            // commas in log order; a tail with no recognised error gives null.
            string tail = "time=\"2026-01-01T00:00:00Z\" level=error msg=\"create adapter: The operation was canceled by the user.\"\n"
                + "time=\"2026-01-01T00:00:01Z\" level=error msg=\"Access is denied.\"";

            Assert.Equal("cancelled,access_denied", TunnelFailureCode.Extract(tail));
            Assert.Null(TunnelFailureCode.Extract("level=info msg=\"tun started\""));
        }

        [Fact]
        public void RememberedVerdictHoldsForSameMachineWithinItsDays()
        {
            var saved = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            // Serialize followed by Parse brings back the reason, the machine key and the save
            // time.
            TunnelCapabilityCache cache = TunnelCapabilityCache.Parse(
                TunnelCapabilityCache.Serialize(TunnelBlockReason.DriverInstallFailed, "os=6.1|x", saved));

            Assert.Equal(TunnelBlockReason.DriverInstallFailed, cache.Reason);
            // Fresh means the same key and an age within the day limit: 6 of 7 days passes, 8
            // fails, a different key fails, and a save time in the future fails too.
            Assert.True(cache.IsFresh("os=6.1|x", saved.AddDays(6), 7));
            Assert.False(cache.IsFresh("os=6.1|x", saved.AddDays(8), 7));
            Assert.False(cache.IsFresh("os=10.0", saved.AddDays(1), 7));
            Assert.False(cache.IsFresh("os=6.1|x", saved.AddDays(-1), 7));
            // An unknown reason name makes the whole record unreadable, so Parse gives null.
            Assert.Null(TunnelCapabilityCache.Parse("v1|NoSuchReason|x|2026-03-01T00:00:00Z"));
        }

        [Fact]
        public void TorrentPortsOfClientsAreCollectedAndNewOnesReportedOnce()
        {
            // Only ports of process 40 are collected. 8080 belongs to process 41, and 9000 has its
            // flag set. 51413, listed for both TCP and UDP, appears once, and the result is sorted
            // ascending.
            var tcp = new List<ListeningPortRow>
            {
                new ListeningPortRow(51413, false, 40), new ListeningPortRow(8080, false, 41), new ListeningPortRow(9000, true, 40),
            };
            var udp = new List<ListeningPortRow> { new ListeningPortRow(51413, false, 40), new ListeningPortRow(6881, false, 40) };
            var names = new Dictionary<int, string> { { 40, "qbittorrent" }, { 41, "nginx" } };
            var watch = new TorrentPortWatch();

            IList<int> ports = TorrentPortScan.CollectPorts(tcp, udp, names);
            // The session starts knowing 6881, so only 51413 is new: Observe returns 1, then 0 for
            // the same ports, and TakeReport is true once and false after that.
            watch.StartSession(new List<int> { 6881 });

            Assert.Equal(new[] { 6881, 51413 }, ports);
            Assert.Equal(1, watch.Observe(ports));
            Assert.Equal(0, watch.Observe(ports));
            Assert.True(watch.TakeReport());
            Assert.False(watch.TakeReport());
        }

        [Fact]
        public void DiagnosisSaysWhyTheTunnelIsUnavailable()
        {
            // A complete, elevated report whose files exist but whose Sha2 is Missing. The tunnel
            // is blocked for lack of the update, and the link matches the architecture.
            var env = new EnvironmentReport { Complete = true, Elevated = true, OsArch = "x64", OsHeader = "6.1.7601",
                Sha2 = Sha2Support.Missing, DllSearchFlags = true };
            env.Tun.Exists = true;
            env.Wintun.Exists = true;
            var quick = new EnvironmentReport { Elevated = true };

            TunnelDiagnosis sha2 = TunnelCapability.Evaluate(env, TunnelBlockReason.None);
            // The same report is changed between evaluations. With Sha2 still Missing and Wintun
            // gone the reason becomes MissingFiles, so missing files outrank the update, and a
            // remembered DriverInstallFailed outranks both.
            env.Wintun.Exists = false;
            TunnelDiagnosis files = TunnelCapability.Evaluate(env, TunnelBlockReason.None);
            TunnelDiagnosis remembered = TunnelCapability.Evaluate(env, TunnelBlockReason.DriverInstallFailed);

            Assert.False(sha2.Available);
            Assert.Equal(TunnelBlockReason.NoSha2Update, sha2.Reason);
            Assert.Contains("KB4474419", sha2.Link);
            Assert.Contains("x64", sha2.Link);
            // The press count chooses the link: a count of 2 points to a different update than the
            // diagnosis link.
            Assert.Contains("KB4490628", TunnelCapability.UpdateLinkForPress(sha2, 2, "x64"));
            Assert.Equal(TunnelBlockReason.MissingFiles, files.Reason);
            Assert.Equal(TunnelBlockReason.DriverInstallFailed, remembered.Reason);
            // A quick collection has not read the files, so it cannot call them missing.
            Assert.True(TunnelCapability.Evaluate(quick, TunnelBlockReason.None).Available);
            // A default report is neither complete nor elevated and is not available, unlike the
            // quick report above, which is elevated.
            Assert.False(TunnelCapability.Evaluate(new EnvironmentReport(), TunnelBlockReason.None).Available);
        }

        [Fact]
        public void TunnelFailureLogNamesTheReason()
        {
            // Classify reads the log together with the environment. A driver install error on
            // Windows 7 means the missing update, access denied without elevation means no admin
            // rights, and a user cancel wins over access denied in the same text.
            var win7 = new EnvironmentReport { Complete = true, Elevated = true, IsWindows7 = true };
            var limited = new EnvironmentReport { Complete = true, Elevated = false };

            Assert.Equal(TunnelBlockReason.NoSha2Update,
                TunnelFailure.Classify("level=error msg=\"install driver: 0xE0000242\"", win7));
            Assert.Equal(TunnelBlockReason.NoAdminRights, TunnelFailure.Classify("level=error msg=\"Access is denied.\"", limited));
            Assert.Equal(TunnelBlockReason.DriverPromptDeclined,
                TunnelFailure.Classify("The operation was canceled by the user. Access is denied.", limited));
            // A log with no error gives Unknown, not None.
            Assert.Equal(TunnelBlockReason.Unknown, TunnelFailure.Classify("level=info msg=\"tun started\"", win7));
        }
    }
}
