using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The full tunnel's changes to the Windows routing table and DNS. Every change is written to
    /// a snapshot file before it is made, so a crash or a killed process leaves a record that the
    /// next start (or --restore-network) undoes. Changes run through route.exe and netsh; a
    /// missing or failing tool surfaces as <see cref="NetworkRoutesException"/>.
    /// </summary>
    public sealed partial class NetworkRoutes
    {
        public const string SnapshotName = "route-backup.txt";
        public const int DefaultToolTimeoutMs = 5000;
        /// <summary>
        /// The DNS servers set on the tunnel interface; the tunnel helper answers DNS itself, so
        /// these only need to be reachable through it.
        /// </summary>
        public static readonly string[] TunnelDns = { "1.1.1.1", "8.8.8.8" };
        /// <summary>
        /// Two halves of the address space: more specific than any physical default route, so
        /// they win without deleting it.
        /// </summary>
        private static readonly string[] SplitDefaultV4 = { "0.0.0.0/1", "128.0.0.0/1" };
        private static readonly string[] SplitDefaultV6 = { "::/1", "8000::/1" };

        private static readonly object PlanSync = new object();
        private static TunnelPlan _prepared;
        private static int _epoch;
        private readonly string _snapshotPath;
        private readonly object _sync = new object();
        private readonly List<string> _warnings = new List<string>();

        /// <summary>
        /// No side effects: nothing is read or changed until a method runs. A null path means the
        /// per-user default next to the other state files.
        /// </summary>
        public NetworkRoutes(string snapshotPath)
        {
            _snapshotPath = snapshotPath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sylevik", SnapshotName);
        }

        /// <summary>
        /// Asked before slow restore steps; true while Windows is logging off or shutting down,
        /// when only the route removal itself is worth the time.
        /// </summary>
        public Func<bool> SessionEndingProbe { get; set; }

        /// <summary>
        /// Warnings of the last Prepare, Attach or restore.
        /// </summary>
        public List<string> Warnings
        {
            get { lock (_sync) return new List<string>(_warnings); }
        }

        public bool Ipv6MayLeak { get; private set; }

        public bool DnsMayLeak { get; private set; }

        /// <summary>
        /// How long each step of the last Attach took, for the log.
        /// </summary>
        public string LastAttachTimings { get; private set; }

        public bool HasPendingSnapshot
        {
            get { return File.Exists(_snapshotPath); }
        }

        // ---- planning ----

        /// <summary>
        /// Plans a tunnel to the server after putting back any snapshot a previous session left.
        /// </summary>
        public TunnelPlan Prepare(string serverHost)
        {
            ClearWarnings();
            RestorePendingOrThrow();
            IList<string> ips = ResolveServerAddresses(serverHost);
            NetRoute route = FindDefaultRoute();
            if (route == null) throw new NetworkRoutesException("нет маршрута по умолчанию");
            return Publish(ips, null, route);
        }

        internal static TunnelPlan Publish(IList<string> serverIps, IDictionary<string, IList<string>> apiBypassByHost,
            NetRoute defaultRoute)
        {
            lock (PlanSync)
            {
                _prepared = new TunnelPlan(++_epoch, serverIps, apiBypassByHost, defaultRoute);
                return _prepared;
            }
        }

        // ---- attach / detach ----

        public void Attach(int interfaceIndex, int epoch)
        {
            Attach(interfaceIndex, epoch, false);
        }

        /// <summary>
        /// Points the traffic of the plan with this epoch at the tunnel interface. Server and
        /// backend addresses keep the physical route. With reuse, the tunnel's routes of an
        /// earlier session are cleared first, since the same interface may still hold them.
        /// </summary>
        public void Attach(int interfaceIndex, int epoch, bool reuse)
        {
            TunnelPlan plan;
            lock (PlanSync) plan = _prepared;
            if (plan == null || plan.Epoch != epoch)
                throw new NetworkRoutesException("план маршрутов устарел");
            if (interfaceIndex <= 0) throw new NetworkRoutesException("не известен сетевой адаптер туннеля");
            ClearWarnings();
            Ipv6MayLeak = false;
            DnsMayLeak = false;
            var timings = new StringBuilder();
            int step = Environment.TickCount;
            string ifText = interfaceIndex.ToString(CultureInfo.InvariantCulture);

            AppendSnapshot("tun " + ifText);
            if (reuse)
                foreach (string prefix in SplitDefaultV4) TryTool("netsh.exe", NetshRouteArguments("ipv4", "delete", prefix, ifText));

            string gateway = plan.DefaultRoute.Gateway;
            int physical = plan.PhysicalInterfaceIndex;
            foreach (string ip in plan.ServerIps)
                AddHostRoute(ip, "server", gateway, physical, true);
            foreach (KeyValuePair<string, IList<string>> pair in plan.ApiBypassByHost)
                foreach (string ip in pair.Value)
                    AddHostRoute(ip, pair.Key, gateway, physical, false);
            timings.Append("hosts=").Append(Environment.TickCount - step).Append("ms");
            step = Environment.TickCount;

            foreach (string prefix in SplitDefaultV4)
            {
                AppendSnapshot("v4 " + prefix + " " + ifText);
                RunTool("netsh.exe", NetshRouteArguments("ipv4", "add", prefix, ifText), DefaultToolTimeoutMs);
            }
            timings.Append(" split=").Append(Environment.TickCount - step).Append("ms");
            step = Environment.TickCount;

            foreach (string prefix in SplitDefaultV6)
            {
                AppendSnapshot("v6 " + prefix + " " + ifText);
                try { RunTool("netsh.exe", NetshRouteArguments("ipv6", "add", prefix, ifText), DefaultToolTimeoutMs); }
                catch (NetworkRoutesException ex)
                {
                    Ipv6MayLeak = true;
                    AddWarning("IPv6 не направлен в туннель: " + ex.Message);
                    break;
                }
            }
            timings.Append(" v6=").Append(Environment.TickCount - step).Append("ms");
            step = Environment.TickCount;

            AppendSnapshot("dns " + ifText);
            try
            {
                RunTool("netsh.exe", "interface ipv4 set dnsservers name=" + ifText
                    + " source=static address=" + TunnelDns[0] + " register=none validate=no", DefaultToolTimeoutMs);
                RunTool("netsh.exe", "interface ipv4 add dnsservers name=" + ifText
                    + " address=" + TunnelDns[1] + " index=2 validate=no", DefaultToolTimeoutMs);
            }
            catch (NetworkRoutesException ex)
            {
                DnsMayLeak = true;
                AddWarning("DNS туннеля не настроен: " + ex.Message);
            }
            timings.Append(" dns=").Append(Environment.TickCount - step).Append("ms");
            LastAttachTimings = timings.ToString();
        }

        /// <summary>
        /// Takes the tunnel's routes down from the snapshot and checks the table afterwards. A
        /// route still pointing at the tunnel interface is deleted once more before it counts as
        /// left over.
        /// </summary>
        public DetachResult Detach(int toolTimeoutMs)
        {
            int tunIndex = SnapshotTunIndex();
            RestoreResult restore = RestoreFromBackupIfAny(toolTimeoutMs);
            var warnings = Warnings;
            bool verified = false, leftover = false, retried = false;
            if (tunIndex > 0)
            {
                IList<NetRoute> left = ReadSplitRoutesOn(tunIndex, out verified);
                if (left.Count > 0)
                {
                    retried = true;
                    string ifText = tunIndex.ToString(CultureInfo.InvariantCulture);
                    foreach (NetRoute r in left)
                        TryTool("netsh.exe", NetshRouteArguments("ipv4", "delete", r.Destination + "/" + r.PrefixLength, ifText));
                    left = ReadSplitRoutesOn(tunIndex, out verified);
                    leftover = left.Count > 0;
                    if (leftover) warnings.Add("маршрут через туннель остался: " + left[0]);
                }
            }
            else verified = true;
            return new DetachResult(restore, tunIndex, verified, leftover, retried, warnings);
        }

        /// <summary>
        /// Drops the backend host's bypass routes after the guard saw them misbehave; its traffic
        /// then goes through the tunnel like the rest. Returns the removed addresses.
        /// </summary>
        public IList<string> DropApiBypass(string host)
        {
            var removed = new List<string>();
            foreach (string line in ReadSnapshot())
            {
                string[] parts = line.Split(' ');
                if (parts.Length < 3 || parts[0] != "host" || !string.Equals(parts[2], host, StringComparison.OrdinalIgnoreCase))
                    continue;
                RunTool("route.exe", BuildRouteDeleteArguments(parts[1], "255.255.255.255"), DefaultToolTimeoutMs);
                removed.Add(parts[1]);
            }
            return removed;
        }

        public RestoreResult RestoreFromBackupIfAny()
        {
            return RestoreFromBackupIfAny(DefaultToolTimeoutMs, 0);
        }

        public RestoreResult RestoreFromBackupIfAny(int toolTimeoutMs)
        {
            return RestoreFromBackupIfAny(toolTimeoutMs, 0);
        }

        /// <summary>
        /// Undoes every change the snapshot lists, newest first. Each tool call gets
        /// toolTimeoutMs; a positive totalBudgetMs stops the walk once spent, and the snapshot
        /// then stays for the next try. A route that is already gone counts as removed.
        /// </summary>
        public RestoreResult RestoreFromBackupIfAny(int toolTimeoutMs, int totalBudgetMs)
        {
            ClearWarnings();
            var errors = new List<string>();
            List<string> lines = ReadSnapshot();
            if (lines.Count == 0)
            {
                DeleteSnapshot(errors);
                return new RestoreResult(errors);
            }
            int started = Environment.TickCount;
            bool ending = IsSessionEnding();
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                if (totalBudgetMs > 0 && Environment.TickCount - started >= totalBudgetMs)
                {
                    errors.Add("не хватило времени: осталось шагов " + (i + 1).ToString(CultureInfo.InvariantCulture));
                    return new RestoreResult(errors);
                }
                string[] parts = lines[i].Split(' ');
                try
                {
                    switch (parts[0])
                    {
                        case "host":
                            DeleteIfPresent("route.exe", BuildRouteDeleteArguments(parts[1], "255.255.255.255"), toolTimeoutMs, parts[1] + "/32");
                            break;
                        case "v4":
                            DeleteIfPresent("netsh.exe", NetshRouteArguments("ipv4", "delete", parts[1], parts[2]), toolTimeoutMs, parts[1]);
                            break;
                        case "v6":
                            // The IPv4 table cannot confirm an IPv6 route, so a failed delete here
                            // is only a warning.
                            try { RunTool("netsh.exe", NetshRouteArguments("ipv6", "delete", parts[1], parts[2]), toolTimeoutMs); }
                            catch (NetworkRoutesException ex) { AddWarning(lines[i] + ": " + ex.Message); }
                            break;
                        case "dns":
                            // The tunnel interface usually goes away with its DNS; while Windows
                            // shuts down it is not worth the wait.
                            if (ending) break;
                            try
                            {
                                RunTool("netsh.exe", "interface ipv4 set dnsservers name=" + parts[1]
                                    + " source=dhcp register=none validate=no", toolTimeoutMs);
                            }
                            catch (NetworkRoutesException ex) { AddWarning("DNS туннеля не сброшен: " + ex.Message); }
                            break;
                    }
                }
                catch (NetworkRoutesException ex) { errors.Add(lines[i] + ": " + ex.Message); }
                catch (IndexOutOfRangeException) { AddWarning("повреждённая строка снимка: " + lines[i]); }
            }
            // A partial restore keeps the snapshot, so the next start tries again.
            if (errors.Count == 0) DeleteSnapshot(errors);
            return new RestoreResult(errors);
        }

        // ---- reading the machine ----

        /// <summary>
        /// The physical default route: the first interface that is up, has an IPv4 gateway and is
        /// not our tunnel. Null when there is none.
        /// </summary>
        public NetRoute ReadDefaultRoute()
        {
            return FindDefaultRoute();
        }

        private static NetRoute FindDefaultRoute()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (TunProcess.IsOwnedAdapterName(nic.Name, "Sylevik")) continue;
                IPInterfaceProperties props;
                IPv4InterfaceProperties v4;
                try
                {
                    props = nic.GetIPProperties();
                    v4 = props.GetIPv4Properties();
                }
                catch (NetworkInformationException) { continue; }
                catch (NotImplementedException) { continue; }
                if (v4 == null) continue;
                string gateway = null;
                foreach (GatewayIPAddressInformation g in props.GatewayAddresses)
                {
                    if (g.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (g.Address.Equals(IPAddress.Any)) continue;
                    gateway = g.Address.ToString();
                    break;
                }
                if (gateway == null) continue;
                string local = null;
                foreach (UnicastIPAddressInformation a in props.UnicastAddresses)
                {
                    if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    local = a.Address.ToString();
                    break;
                }
                return new NetRoute("0.0.0.0", 0, gateway, v4.Index, local, 0);
            }
            return null;
        }

        /// <summary>
        /// Names the other tunnels that hold split default routes (0.0.0.0/1 or 128.0.0.0/1) on
        /// an interface that is not ours, e.g. "if=17,if=23". Null when there are none.
        /// </summary>
        public static string InspectCoexistence()
        {
            var owned = new HashSet<int>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!TunProcess.IsOwnedAdapterName(nic.Name, "Sylevik")) continue;
                try { owned.Add(nic.GetIPProperties().GetIPv4Properties().Index); }
                catch (Exception) { }
            }
            var foreign = new List<string>();
            foreach (NetRoute r in ParseNetshRoutes(RunTool("netsh.exe", "interface ipv4 show route", DefaultToolTimeoutMs)))
            {
                if (r.PrefixLength != 1 || owned.Contains(r.InterfaceIndex)) continue;
                string word = "if=" + r.InterfaceIndex.ToString(CultureInfo.InvariantCulture);
                if (!foreign.Contains(word)) foreign.Add(word);
            }
            return foreign.Count == 0 ? null : string.Join(",", foreign);
        }

        /// <summary>
        /// The IPv4 addresses of a host; a literal is returned as it is.
        /// </summary>
        public static IList<string> ResolveServerAddresses(string host)
        {
            if (string.IsNullOrEmpty(host)) throw new NetworkRoutesException("не известен адрес сервера");
            string trimmed = host.Trim();
            if (IsIpv4Literal(trimmed)) return new List<string> { trimmed };
            IPAddress[] found;
            try { found = Dns.GetHostAddresses(trimmed); }
            catch (SocketException ex) { throw new NetworkRoutesException("адрес " + trimmed + " не найден: " + ex.Message, ex); }
            catch (ArgumentException ex) { throw new NetworkRoutesException("неверный адрес " + trimmed, ex); }
            var ips = new List<string>();
            foreach (IPAddress a in found)
                if (a.AddressFamily == AddressFamily.InterNetwork && !ips.Contains(a.ToString())) ips.Add(a.ToString());
            if (ips.Count == 0) throw new NetworkRoutesException("у " + trimmed + " нет адреса IPv4");
            return ips;
        }

        /// <summary>
        /// Strict dotted quad: four decimal parts 0-255, nothing else.
        /// </summary>
        public static bool IsIpv4Literal(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split('.');
            if (parts.Length != 4) return false;
            foreach (string part in parts)
            {
                if (part.Length == 0 || part.Length > 3) return false;
                foreach (char c in part) if (c < '0' || c > '9') return false;
                if (int.Parse(part, CultureInfo.InvariantCulture) > 255) return false;
            }
            return true;
        }

        // ---- tools ----

        public static string BuildRouteAddArguments(string destination, string mask, string gateway, int metric,
            int interfaceIndex)
        {
            return "ADD " + destination + " MASK " + mask + " " + gateway
                + " METRIC " + metric.ToString(CultureInfo.InvariantCulture)
                + " IF " + interfaceIndex.ToString(CultureInfo.InvariantCulture);
        }

        public static string BuildRouteDeleteArguments(string destination, string mask)
        {
            return "DELETE " + destination + " MASK " + mask;
        }

        /// <summary>
        /// Runs a network tool without a window and returns its output. A tool that cannot start,
        /// times out or exits non-zero throws <see cref="NetworkRoutesException"/> carrying its
        /// first output line.
        /// </summary>
        public static string RunTool(string fileName, string arguments, int timeoutMs)
        {
            var info = new ProcessStartInfo(fileName, arguments ?? string.Empty)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            Process process;
            try { process = Process.Start(info); }
            catch (Win32Exception ex) { throw new NetworkRoutesException(fileName + " не запустился: " + ex.Message, ex); }
            catch (InvalidOperationException ex) { throw new NetworkRoutesException(fileName + " не запустился: " + ex.Message, ex); }
            if (process == null) throw new NetworkRoutesException(fileName + " не запустился");
            using (process)
            {
                // Both streams are drained on their own threads so a chatty tool cannot block on a
                // full pipe.
                var output = new StringBuilder();
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (!process.WaitForExit(Math.Max(1, timeoutMs)))
                {
                    try { process.Kill(); } catch (Exception) { }
                    throw new NetworkRoutesException(fileName + " не ответил за "
                        + timeoutMs.ToString(CultureInfo.InvariantCulture) + " мс");
                }
                // The parameterless wait lets the asynchronous readers reach the end of output.
                process.WaitForExit();
                string text;
                lock (output) text = output.ToString();
                if (process.ExitCode != 0)
                    throw new NetworkRoutesException(fileName + " завершился с кодом "
                        + process.ExitCode.ToString(CultureInfo.InvariantCulture) + FirstLine(text));
                return text;
            }
        }

        private static string NetshRouteArguments(string family, string verb, string prefix, string ifText)
        {
            return "interface " + family + " " + verb + " route prefix=" + prefix + " interface=" + ifText
                + (verb == "add" ? " metric=1 store=active" : " store=active");
        }

        private static string FirstLine(string text)
        {
            foreach (string line in (text ?? string.Empty).Split('\n'))
                if (line.Trim().Length > 0) return ": " + line.Trim();
            return string.Empty;
        }

        private static void TryTool(string fileName, string arguments)
        {
            try { RunTool(fileName, arguments, DefaultToolTimeoutMs); }
            catch (NetworkRoutesException) { }
        }

        /// <summary>
        /// A delete of a route that is already gone fails; the route table is read to tell that
        /// apart from a real failure, which is rethrown.
        /// </summary>
        private static void DeleteIfPresent(string fileName, string arguments, int timeoutMs, string prefix)
        {
            try { RunTool(fileName, arguments, timeoutMs); }
            catch (NetworkRoutesException)
            {
                bool read;
                IList<NetRoute> routes = ReadRoutes(out read);
                if (!read) throw;
                foreach (NetRoute r in routes)
                    if (string.Equals(r.Destination + "/" + r.PrefixLength.ToString(CultureInfo.InvariantCulture),
                        prefix, StringComparison.Ordinal)) throw;
            }
        }

        private void AddHostRoute(string ip, string tag, string gateway, int interfaceIndex, bool required)
        {
            AppendSnapshot("host " + ip + " " + tag);
            try
            {
                RunTool("route.exe", BuildRouteAddArguments(ip, "255.255.255.255", gateway, 1, interfaceIndex),
                    DefaultToolTimeoutMs);
            }
            catch (NetworkRoutesException ex)
            {
                if (required) throw;
                AddWarning("адрес " + ip + " (" + tag + ") пойдёт через туннель: " + ex.Message);
            }
        }

        private static IList<NetRoute> ReadRoutes(out bool read)
        {
            try
            {
                IList<NetRoute> routes = ParseNetshRoutes(RunTool("netsh.exe", "interface ipv4 show route", DefaultToolTimeoutMs));
                read = true;
                return routes;
            }
            catch (NetworkRoutesException)
            {
                read = false;
                return new List<NetRoute>();
            }
        }

        private static IList<NetRoute> ReadSplitRoutesOn(int interfaceIndex, out bool read)
        {
            var found = new List<NetRoute>();
            foreach (NetRoute r in ReadRoutes(out read))
                if (r.PrefixLength == 1 && r.InterfaceIndex == interfaceIndex) found.Add(r);
            return found;
        }

        /// <summary>
        /// Rows of "netsh interface ipv4 show route": publish, type, metric, prefix, index, then
        /// the gateway or interface name. The header words are localised, so rows are found by
        /// their prefix column alone.
        /// </summary>
        internal static IList<NetRoute> ParseNetshRoutes(string text)
        {
            var routes = new List<NetRoute>();
            foreach (string raw in (text ?? string.Empty).Split('\n'))
            {
                string[] tokens = raw.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 1; i + 1 < tokens.Length; i++)
                {
                    int slash = tokens[i].IndexOf('/');
                    int prefixLength, index, metric;
                    if (slash <= 0 || !IsIpv4Literal(tokens[i].Substring(0, slash))) continue;
                    if (!int.TryParse(tokens[i].Substring(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out prefixLength)) continue;
                    if (!int.TryParse(tokens[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out index)) continue;
                    int.TryParse(tokens[i - 1], NumberStyles.None, CultureInfo.InvariantCulture, out metric);
                    string gateway = i + 2 < tokens.Length && IsIpv4Literal(tokens[i + 2]) ? tokens[i + 2] : string.Empty;
                    routes.Add(new NetRoute(tokens[i].Substring(0, slash), prefixLength, gateway, index, null, metric));
                    break;
                }
            }
            return routes;
        }

        // ---- snapshot file ----

        /// <summary>
        /// Puts back what a previous session left and refuses to plan next to another VPN's
        /// split default routes.
        /// </summary>
        private void RestorePendingOrThrow()
        {
            if (HasPendingSnapshot)
            {
                RestoreResult restore = RestoreFromBackupIfAny();
                if (!restore.Success) throw PreviousRestoreFailedTexts.Exception(restore.ErrorSummary);
            }
            ThrowIfOtherVpn();
        }

        /// <summary>
        /// A route table that cannot be read tells nothing about other VPNs, so only a found one
        /// stops the plan.
        /// </summary>
        private static void ThrowIfOtherVpn()
        {
            string other;
            try { other = InspectCoexistence(); }
            catch (NetworkRoutesException) { return; }
            if (other != null) throw new OtherVpnActiveException(other);
        }

        private int SnapshotTunIndex()
        {
            foreach (string line in ReadSnapshot())
            {
                string[] parts = line.Split(' ');
                int index;
                if (parts.Length == 2 && parts[0] == "tun"
                    && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out index))
                    return index;
            }
            return 0;
        }

        private void AppendSnapshot(string line)
        {
            try
            {
                string dir = Path.GetDirectoryName(_snapshotPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Written before the change it records, so a crash never leaves an unrecorded route.
                File.AppendAllText(_snapshotPath, line + "\n", Encoding.ASCII);
            }
            catch (IOException ex) { throw new NetworkRoutesException("не удалось записать снимок маршрутов: " + ex.Message, ex); }
            catch (UnauthorizedAccessException ex) { throw new NetworkRoutesException("не удалось записать снимок маршрутов: " + ex.Message, ex); }
        }

        private List<string> ReadSnapshot()
        {
            var lines = new List<string>();
            try
            {
                if (!File.Exists(_snapshotPath)) return lines;
                foreach (string raw in File.ReadAllLines(_snapshotPath))
                    if (raw.Trim().Length > 0) lines.Add(raw.Trim());
            }
            catch (IOException ex) { AddWarning("снимок маршрутов не прочитан: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { AddWarning("снимок маршрутов не прочитан: " + ex.Message); }
            return lines;
        }

        private void DeleteSnapshot(IList<string> errors)
        {
            try { File.Delete(_snapshotPath); }
            catch (IOException ex) { errors.Add("снимок маршрутов не удалён: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { errors.Add("снимок маршрутов не удалён: " + ex.Message); }
        }

        private bool IsSessionEnding()
        {
            Func<bool> probe = SessionEndingProbe;
            if (probe == null) return false;
            try { return probe(); }
            catch (Exception) { return false; }
        }

        private void ClearWarnings()
        {
            lock (_sync) _warnings.Clear();
        }

        private void AddWarning(string warning)
        {
            lock (_sync) if (!_warnings.Contains(warning)) _warnings.Add(warning);
        }
    }
}
