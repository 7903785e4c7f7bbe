/*
 * Finds conflicting VPN clients and antivirus (360 Total Security, MSE) from process image names
 * and network adapters. Inspect is a pure step: it puts names into buckets, then uses the adapter
 * list to decide whether a running WARP or happd process counts as a conflict. Process names come
 * through the replaceable Reader delegate, where failure is null rather than an empty list. Capped
 * runs a reading under a time cap, and the *Value, LogSuffix and SupportLine methods turn a
 * Snapshot into log tokens, giving "unknown" when the snapshot was never filled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>Чужие VPN/AV по списку процессов и адаптеров. Разбор имён чистый;
    /// живой список процессов читает <see cref="Reader"/>.</summary>
    public static class ForeignSoftware
    {
        public const string Av360Name = "360 Total Security";

        // Токены для support.log; лежат здесь же, чтобы у вызывающих не завелись свои копии.
        public const string Av360Word = "360";
        /// <summary>
        /// The happd service is a conflict only when an up tunnel adapter has no named owner; its
        /// image name is also what lands in Conflicts.
        /// </summary>
        public const string HappService = "happd.exe";
        public const string MseProcess = "msseces.exe";
        public const string MseWord = "mse";
        /// <summary>
        /// These three reasons are shared by WARP and happd. "unknown" is also what every value
        /// method writes when a snapshot is null or not Known.
        /// </summary>
        public const string WarpIdleDown = "down";
        public const string WarpIdleAbsent = "absent";
        public const string WarpIdleUnknown = "unknown";

        /// <summary>Потолок одного снимка посторонних VPN, мс.</summary>
        public const int SnapshotCapMs = 6000;

        /// <summary>Процессы туннельных клиентов: их присутствие само по себе — конфликт.</summary>
        private static readonly HashSet<string> TunnelProcesses = new HashSet<string>(StringComparer.Ordinal)
        {
            "wireguard.exe", "wg.exe", "openvpn.exe", "openvpn-gui.exe", "tun2socks.exe", "sing-box.exe",
            "xray.exe", "v2ray.exe", "nekobox_core.exe", "nekoray.exe", "hiddify.exe", "happ.exe",
            "amneziavpn.exe", "outline.exe", "sylevik-core.exe"
        };

        /// <summary>Процессы WARP: конфликтом считаются, только если адаптер WARP поднят.</summary>
        private static readonly HashSet<string> WarpProcesses = new HashSet<string>(StringComparer.Ordinal)
        {
            "cloudflare warp.exe", "warp-svc.exe"
        };

        /// <summary>
        /// These processes only set Snapshot.Av360; they never appear in Conflicts.
        /// </summary>
        private static readonly HashSet<string> Av360Processes = new HashSet<string>(StringComparer.Ordinal)
        {
            "360tray.exe", "qhsafetray.exe", "qhwatchdog.exe", "qhactivedefense.exe",
            "zhudongfangyu.exe", "360safe.exe", "360rp.exe", "360sd.exe", "360rps.exe",
            "360webshield.exe"
        };

        /// <summary>
        /// Result of Inspect. A fresh instance means the process list could not be read: Known is
        /// false and Conflicts is empty.
        /// </summary>
        public sealed class Snapshot
        {
            /// <summary>
            /// False means "not known", which the value methods write as "unknown" and not as
            /// "none".
            /// </summary>
            public bool Known;
            /// <summary>
            /// Image names in ordinal order, with no duplicates.
            /// </summary>
            public IList<string> Conflicts;
            public bool Av360;
            public bool Mse;
            /// <summary>
            /// Set only when a WARP process runs but its adapter is not up; null otherwise.
            /// HappIdle works the same way for happd.
            /// </summary>
            public string WarpIdle;
            public string HappIdle;

            public Snapshot()
            {
                Conflicts = new List<string>();
            }
        }

        /// <summary>Владельцы туннельных адаптеров: метки в имени/описании адаптера и их процессы.</summary>
        public static readonly IList<TunnelAdapterOwner> TunnelAdapterOwners = new List<TunnelAdapterOwner>
        {
            new TunnelAdapterOwner("WireGuard", new[] { "wireguard" }, "wireguard.exe", "wg.exe"),
            new TunnelAdapterOwner("Hiddify", new[] { "hiddify" }, "hiddify.exe"),
            new TunnelAdapterOwner("AmneziaVPN", new[] { "amnezia" }, "amneziavpn.exe"),
            new TunnelAdapterOwner("Outline", new[] { "outline" }, "outline.exe"),
            new TunnelAdapterOwner("OpenVPN", new[] { "openvpn", "tap-windows" }, "openvpn.exe", "openvpn-gui.exe"),
            new TunnelAdapterOwner("NekoRay", new[] { "nekoray", "nekobox" }, "nekoray.exe", "nekobox_core.exe"),
            new TunnelAdapterOwner("v2rayN", new[] { "v2rayn" }),
            new TunnelAdapterOwner("Clash", new[] { "clash", "mihomo" }),
            new TunnelAdapterOwner("Tailscale", new[] { "tailscale" }),
            new TunnelAdapterOwner("ZeroTier", new[] { "zerotier" }),
            new TunnelAdapterOwner("Radmin VPN", new[] { "radmin" }),
            new TunnelAdapterOwner("Hamachi", new[] { "hamachi" }),
            new TunnelAdapterOwner("NordVPN", new[] { "nordlynx", "nordvpn" }),
            new TunnelAdapterOwner("Mullvad", new[] { "mullvad" }),
            new TunnelAdapterOwner("Proton VPN", new[] { "protonvpn", "proton vpn" }),
            new TunnelAdapterOwner("ExpressVPN", new[] { "expressvpn" }),
            new TunnelAdapterOwner("Surfshark", new[] { "surfshark" }),
            new TunnelAdapterOwner("Windscribe", new[] { "windscribe" }),
            new TunnelAdapterOwner("Cisco AnyConnect", new[] { "anyconnect", "cisco" }),
            new TunnelAdapterOwner("GlobalProtect", new[] { "globalprotect", "pangp" }),
            new TunnelAdapterOwner("FortiClient", new[] { "fortinet", "forticlient" }),
            new TunnelAdapterOwner("Pulse Secure", new[] { "pulse secure", "juniper" }),
            new TunnelAdapterOwner("SoftEther", new[] { "softether" }),
            new TunnelAdapterOwner("Windows VPN", new[]
                { "wan miniport (ikev2", "wan miniport (l2tp", "wan miniport (sstp", "wan miniport (pptp" })
        };

        /// <summary>
        /// These markers make an adapter foreign without naming an owner, so such adapters count as
        /// unexplained for happd.
        /// </summary>
        private static readonly string[] GenericTunnelMarkers =
            { "wintun", "sing-tun", "sing tun", "sing-box", "tun2proxy" };

        public sealed class TunnelAdapterOwner
        {
            /// <summary>
            /// A null process list becomes an empty set. The set compares ordinally, so it expects
            /// lowercase ".exe" image names.
            /// </summary>
            public TunnelAdapterOwner(string name, string[] markers, params string[] processes)
            {
                Name = name;
                Markers = markers;
                Processes = new HashSet<string>(processes ?? new string[0], StringComparer.Ordinal);
            }

            public string Name { get; private set; }
            public IList<string> Markers { get; private set; }
            public ISet<string> Processes { get; private set; }
        }

        /// <summary>Имя образа процесса в нижнем регистре и с «.exe» на конце; пустое имя — пустая строка.</summary>
        public static string ImageName(string processName)
        {
            // Null or empty input gives an empty string, which Inspect skips.
            if (string.IsNullOrEmpty(processName)) return string.Empty;
            string name = processName.Trim().ToLowerInvariant();
            // Covers whitespace-only names once trimmed. Examples: " Xray " gives "xray.exe",
            // "HAPPD.EXE" gives "happd.exe".
            if (name.Length == 0) return string.Empty;
            return name.EndsWith(".exe", StringComparison.Ordinal) ? name : name + ".exe";
        }

        public static bool IsWarpAdapter(string name, string description)
        {
            // Prefix match, case ignored; a null name or description is read as empty.
            return (name ?? string.Empty).StartsWith("CloudflareWARP", StringComparison.OrdinalIgnoreCase)
                || (description ?? string.Empty).StartsWith("Cloudflare WARP Interface", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Почему процесс WARP не считается конфликтом: null — адаптер WARP поднят,
        /// "down" — адаптер есть, но не поднят, "absent" — адаптера нет, "unknown" — адаптеры неизвестны.</summary>
        public static string WarpAdapterIdleReason(IList<TunProcess.AdapterCandidate> adapters)
        {
            // With no adapter list, a running WARP process cannot be judged, so it is reported as
            // idle "unknown" and is not a conflict.
            if (adapters == null || adapters.Count == 0) return WarpIdleUnknown;
            bool warpPresence = false;
            foreach (TunProcess.AdapterCandidate c in adapters)
            {
                if (!IsWarpAdapter(c.Name, c.Description)) continue;
                // One up WARP adapter is enough, whatever the others show.
                if (c.Status == OperationalStatus.Up) return null;
                warpPresence = true;
            }
            return warpPresence ? WarpIdleDown : WarpIdleAbsent;
        }

        /// <summary>Владелец туннельного адаптера по подписи name/description; null — метки не нашлось.</summary>
        public static TunnelAdapterOwner TunnelAdapterOwnerOf(string name, string description)
        {
            // Name and description are searched together in lowercase. Owners are tried in list
            // order, so text matching two owners' markers goes to the one listed first.
            string s = ((name ?? string.Empty) + " " + (description ?? string.Empty)).ToLowerInvariant();
            foreach (TunnelAdapterOwner owner in TunnelAdapterOwners)
            {
                foreach (string marker in owner.Markers)
                {
                    if (s.IndexOf(marker, StringComparison.Ordinal) >= 0) return owner;
                }
            }
            return null;
        }

        /// <summary>Системные транзитные туннели Windows — Teredo, ISATAP, Microsoft IP-HTTPS, 6to4.
        /// Они есть в любой системе и чужим VPN не считаются.</summary>
        public static bool IsSystemTransitionAdapter(string name, string description)
        {
            string s = ((name ?? string.Empty) + " " + (description ?? string.Empty)).ToLowerInvariant();
            return s.IndexOf("teredo", StringComparison.Ordinal) >= 0
                || s.IndexOf("ip-https", StringComparison.Ordinal) >= 0
                || s.IndexOf("iphttps", StringComparison.Ordinal) >= 0
                || s.IndexOf("isatap", StringComparison.Ordinal) >= 0
                || s.IndexOf("6to4", StringComparison.Ordinal) >= 0;
        }

        private static bool HasGenericTunnelMarker(string name, string description)
        {
            string s = ((name ?? string.Empty) + " " + (description ?? string.Empty)).ToLowerInvariant();
            foreach (string marker in GenericTunnelMarkers)
            {
                if (s.IndexOf(marker, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        public static bool IsForeignTunnelAdapter(TunProcess.AdapterCandidate adapter, string ownMarker)
        {
            // These exclusions run before any marker test. A WARP adapter, for example, is never
            // foreign here, because WARP is judged only through its process in Inspect.
            if (adapter.Type == NetworkInterfaceType.Loopback) return false;
            if (TunProcess.LooksLikeOurAdapter(adapter.Name, adapter.Description, "Sylevik")) return false;
            if (ForeignVpnPresence.IsOwnStale(adapter, ownMarker)) return false;
            if (IsWarpAdapter(adapter.Name, adapter.Description)) return false;
            if (IsSystemTransitionAdapter(adapter.Name, adapter.Description)) return false;
            // Any one of three signs is enough: the ForeignVpnPresence check, a named owner's
            // marker, or a generic tun marker.
            return ForeignVpnPresence.IsForeign(adapter)
                || TunnelAdapterOwnerOf(adapter.Name, adapter.Description) != null
                || HasGenericTunnelMarker(adapter.Name, adapter.Description);
        }

        /// <summary>Чужой туннельный адаптер без названного владельца.</summary>
        public static bool IsUnexplainedTunnelAdapter(TunProcess.AdapterCandidate adapter, string ownMarker)
        {
            // True for adapters found only by the ForeignVpnPresence check or a generic marker; a
            // named owner explains the adapter.
            return IsForeignTunnelAdapter(adapter, ownMarker)
                && TunnelAdapterOwnerOf(adapter.Name, adapter.Description) == null;
        }

        /// <summary>То же, что <see cref="WarpAdapterIdleReason"/>, для службы happd: смотрятся
        /// туннельные адаптеры без названного владельца.</summary>
        public static string HappAdapterIdleReason(IList<TunProcess.AdapterCandidate> adapters, string ownMarker)
        {
            // The same null, "down", "absent" and "unknown" results as for WARP, but judged over
            // unexplained foreign tunnel adapters.
            if (adapters == null || adapters.Count == 0) return WarpIdleUnknown;
            bool present = false;
            foreach (TunProcess.AdapterCandidate c in adapters)
            {
                if (!IsUnexplainedTunnelAdapter(c, ownMarker)) continue;
                if (c.Status == OperationalStatus.Up) return null;
                present = true;
            }
            return present ? WarpIdleDown : WarpIdleAbsent;
        }

        /// <summary>Чистый разбор: процессы → сводка. Идемпотентен, без Process и без диска.</summary>
        public static Snapshot Inspect(IEnumerable<string> processNames, IList<TunProcess.AdapterCandidate> adapters)
        {
            // Without an own marker, only the other exclusions in IsForeignTunnelAdapter protect
            // our adapter.
            return Inspect(processNames, adapters, null);
        }

        /// <summary><paramref name="ownMarker"/> — метка собственного адаптера, который чужим не считается.</summary>
        public static Snapshot Inspect(IEnumerable<string> processNames, IList<TunProcess.AdapterCandidate> adapters, string ownMarker)
        {
            Snapshot snapshot = new Snapshot();
            // A null list leaves Known false, so the output says "unknown" rather than claiming no
            // conflicts.
            if (processNames == null) return snapshot;
            snapshot.Known = true;
            SortedSet<string> found = new SortedSet<string>(StringComparer.Ordinal);
            List<string> warpProcesses = new List<string>();
            bool happProcess = false;
            foreach (string raw in processNames)
            {
                string name = ImageName(raw);
                if (name.Length == 0) continue;
                // The else-if chain puts each name in one bucket only; repeated names collapse in
                // the sorted set.
                if (TunnelProcesses.Contains(name)) found.Add(name);
                else if (string.Equals(name, HappService, StringComparison.Ordinal)) happProcess = true;
                else if (WarpProcesses.Contains(name)) warpProcesses.Add(name);
                else if (Av360Processes.Contains(name)) snapshot.Av360 = true;
                else if (string.Equals(name, MseProcess, StringComparison.Ordinal)) snapshot.Mse = true;
            }
            // WARP processes become conflicts only when a WARP adapter is up. Example:
            // warp-svc.exe with the adapter Down gives WarpIdle "down" and no conflict.
            if (warpProcesses.Count > 0)
            {
                string warpIdle = WarpAdapterIdleReason(adapters);
                if (warpIdle == null) foreach (string p in warpProcesses) found.Add(p);
                else snapshot.WarpIdle = warpIdle;
            }
            // When happ.exe is already a conflict, happd adds nothing, and HappIdle stays null.
            if (happProcess && !found.Contains("happ.exe"))
            {
                string happIdle = HappAdapterIdleReason(adapters, ownMarker);
                if (happIdle == null) found.Add(HappService);
                else snapshot.HappIdle = happIdle;
            }
            // Copied from the sorted set, so the list is in ordinal order.
            snapshot.Conflicts = new List<string>(found);
            return snapshot;
        }

        /// <summary>Причина, по которой читаются имена процессов.</summary>
        public enum LookReason
        {
            /// <summary>
            /// Passed to Reader; the live reader ignores it, but a test delegate can see it.
            /// </summary>
            CoreExit, TunExit, CoreMissing, SupportLetter, CoreBlocked
        }

        /// <summary>Живое чтение имён процессов; подменяется в тестах делегатом.
        /// Отказавшее чтение — null, а не пустой список: «не знаем» и «чужих нет» расходятся.</summary>
        internal static Func<LookReason, IList<string>> Reader = reason => ReadImageNamesLive();

        /// <summary>
        /// Never throws: a null Reader or one that throws gives null, which Inspect treats as
        /// unknown.
        /// </summary>
        public static IList<string> ReadImageNames(LookReason reason)
        {
            try
            {
                // Copied once, so a swap of Reader between the null check and the call cannot
                // leave a null to be called.
                Func<LookReason, IList<string>> reader = Reader;
                return reader == null ? null : reader(reason);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// ProcessName has no ".exe"; ImageName adds it later. A failed process listing gives null,
        /// not an empty list.
        /// </summary>
        private static IList<string> ReadImageNamesLive()
        {
            Process[] all;
            try
            {
                all = Process.GetProcesses();
            }
            catch (Exception)
            {
                return null;
            }
            List<string> names = new List<string>(all.Length);
            foreach (Process p in all)
            {
                try
                {
                    names.Add(p.ProcessName);
                }
                catch (Exception)
                {
                    // процесс мог уже выйти — его пропуск не делает таблицу ненадёжной.
                }
                finally
                {
                    // Each Process is disposed even when reading its name throws.
                    p.Dispose();
                }
            }
            return names;
        }

        /// <summary>Запущен ли 360 Total Security; сбой чтения — false.</summary>
        public static bool Av360Running(LookReason reason)
        {
            try
            {
                // An unread list gives a Snapshot that is not Known, with Av360 false, so failure
                // reads as "not running".
                return Inspect(ReadImageNames(reason), null).Av360;
            }
            catch (Exception)
            {
                return false; // читающий замер обязан умирать молча.
            }
        }

        /// <summary>Запущен ли MSE по списку процессов.</summary>
        public static bool MseRunning(LookReason reason)
        {
            // Requires Known, so a failed read never reports MSE as running.
            Snapshot snapshot = InspectAv(reason);
            return snapshot.Known && snapshot.Mse;
        }

        /// <summary>Снимок по живому списку процессов без адаптеров; сбой — пустой снимок.</summary>
        public static Snapshot InspectAv(LookReason reason)
        {
            // On failure the snapshot is not Known, and the value methods write it as "unknown".
            try
            {
                return Inspect(ReadImageNames(reason), null);
            }
            catch (Exception)
            {
                return new Snapshot();
            }
        }

        /// <summary>Значение поля <c>blocker_av</c>: 360, MSE или "none". Сбой снимка не выдаётся
        /// за "none": после него AV может и быть.</summary>
        public static string BlockAvValue(Snapshot snapshot)
        {
            // 360 wins when both antivirus products run.
            if (snapshot == null || !snapshot.Known) return WarpIdleUnknown;
            if (snapshot.Av360) return Av360Word;
            return snapshot.Mse ? MseWord : "none";
        }

        /// <summary>Выполняет <paramref name="take"/> в пуле с потолком времени. <paramref name="onTimeout"/> —
        /// что отдавать при истёкшем потолке или сбое чтения.</summary>
        public static T Capped<T>(Func<T> take, int capMs, T onTimeout)
        {
            // Whatever goes wrong, the caller gets onTimeout and never an exception from take.
            if (take == null) return onTimeout;
            T result = default(T);
            bool taken = false;
            ManualResetEvent done = new ManualResetEvent(false);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    result = take();
                    taken = true;
                }
                catch (Exception)
                {
                    // чтение умерло — вызывающий получает onTimeout.
                }
                finally
                {
                    try { done.Set(); }
                    catch (ObjectDisposedException) { }
                }
            });
            // A negative cap is treated as 0: the result is used only if the work item has already
            // finished. A timeout or a throwing take gives onTimeout; a late result is thrown
            // away.
            if (!done.WaitOne(capMs < 0 ? 0 : capMs) || !taken) return onTimeout;
            return result;
        }

        /// <summary>
        /// Example: Conflicts {openvpn.exe, xray.exe} gives "openvpn.exe,xray.exe" for the log and
        /// "yes" for the wire.
        /// </summary>
        private static string ConflictsValue(Snapshot snapshot, bool forWire)
        {
            if (snapshot == null || !snapshot.Known) return WarpIdleUnknown;
            if (snapshot.Conflicts.Count == 0) return "none";
            return forWire ? "yes" : string.Join(",", snapshot.Conflicts);
        }

        /// <summary>
        /// Reports 360 only; MSE shows up only through BlockAvValue.
        /// </summary>
        public static string AvValue(Snapshot snapshot)
        {
            if (snapshot == null || !snapshot.Known) return WarpIdleUnknown;
            return snapshot.Av360 ? Av360Word : "none";
        }

        /// <summary><paramref name="forWire"/>: для провода — короче и без меток WARP/happ.</summary>
        public static string LogSuffix(Snapshot snapshot, bool forWire)
        {
            // Example: a Known snapshot with no conflicts and WARP idle "down" gives "
            // conflicts=none av=none warp=idle:down" when forWire is false. A null snapshot gives
            // " conflicts=unknown av=unknown".
            string suffix = " conflicts=" + ConflictsValue(snapshot, forWire) + " av=" + AvValue(snapshot);
            if (!forWire && snapshot != null && snapshot.WarpIdle != null) suffix += " warp=idle:" + snapshot.WarpIdle;
            if (!forWire && snapshot != null && snapshot.HappIdle != null) suffix += " happ=idle:" + snapshot.HappIdle;
            return suffix;
        }

        public static string SupportLine(Snapshot snapshot)
        {
            // Always the full non-wire form, e.g. "env conflicts=none av=none".
            return "env" + LogSuffix(snapshot, false);
        }
    }
}
