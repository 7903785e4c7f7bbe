using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Sylevik.Core
{
    /// <summary>
    /// The browser-only mode's system proxy: the per-user Internet Settings in the registry, both
    /// the plain values and WinINet's binary connection settings. The settings found before the
    /// first change are saved to a backup file and put back on Disable, after a crash or at the
    /// next start. The constructor touches nothing, so MainForm may hold one as a field.
    /// </summary>
    public sealed partial class SystemProxy
    {
        public const string BackupName = "proxy-backup.txt";
        internal const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        internal const string ConnectionsKey = SettingsKey + @"\Connections";
        internal const string ConnectionsValue = "DefaultConnectionSettings";
        private const int FlagDirect = 0x01;
        private const int FlagProxy = 0x02;
        private const int InternetOptionSettingsChanged = 39;
        private const int InternetOptionRefresh = 37;
        private const int ProbeTimeoutMs = 1000;

        private readonly string _backupPath;
        private readonly object _sync = new object();

        public SystemProxy(string backupPath)
        {
            _backupPath = backupPath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sylevik", BackupName);
            HttpPort = 10809;
        }

        /// <summary>
        /// The core's HTTP inbound the proxy points at.
        /// </summary>
        public int HttpPort { get; set; }

        /// <summary>
        /// A listener check that finds nobody waits this long and looks once more, so a core that
        /// is still starting is not taken for a dead one.
        /// </summary>
        public int ListenerConfirmDelayMs { get; set; }

        /// <summary>
        /// A backup of the settings before our change is waiting to be put back.
        /// </summary>
        public bool HasTraceOnDisk
        {
            get { return File.Exists(_backupPath); }
        }

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr handle, int option, IntPtr buffer, int length);

        public SystemProxyState ReadState()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey))
            {
                int enable = 0;
                string server = null, bypass = null;
                if (key != null)
                {
                    object raw = key.GetValue("ProxyEnable");
                    if (raw is int) enable = (int)raw;
                    server = key.GetValue("ProxyServer") as string;
                    bypass = key.GetValue("ProxyOverride") as string;
                }
                byte[] blob = ReadConnections();
                ConnectionSettings parsed = ConnectionSettings.Parse(blob);
                return new SystemProxyState(enable, server, bypass, parsed != null,
                    parsed != null && (parsed.Flags & FlagProxy) != 0, parsed == null ? null : parsed.Server);
            }
        }

        /// <summary>
        /// Why this start should look at the proxy: "backup" when a backup waits, "ours" when our
        /// loopback proxy is on (with "_noconfig" when no core config is left either). Null when
        /// there is no trace of ours.
        /// </summary>
        public string StartupTrace(bool coreConfigExists, out SystemProxyState state)
        {
            state = ReadState();
            if (HasTraceOnDisk) return "backup";
            if (state.Enable != 0 && state.Ours) return coreConfigExists ? "ours" : "ours_noconfig";
            return null;
        }

        /// <summary>
        /// Points the proxy at our HTTP inbound with the given bypass list. The settings found
        /// before the first change are saved first.
        /// </summary>
        internal void Apply(string proxyOverride)
        {
            lock (_sync)
            {
                try
                {
                    if (!HasTraceOnDisk) SaveBackup();
                    string server = "127.0.0.1:" + HttpPort.ToString(CultureInfo.InvariantCulture);
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                    {
                        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                        key.SetValue("ProxyServer", server, RegistryValueKind.String);
                        key.SetValue("ProxyOverride", proxyOverride ?? "<local>", RegistryValueKind.String);
                    }
                    ConnectionSettings current = ConnectionSettings.Parse(ReadConnections()) ?? new ConnectionSettings();
                    current.Flags = FlagDirect | FlagProxy;
                    current.Server = server;
                    current.Bypass = proxyOverride ?? "<local>";
                    WriteConnections(current.ToBytes());
                }
                catch (UnauthorizedAccessException ex) { throw Blocked(ex); }
                catch (SecurityException ex) { throw Blocked(ex); }
                catch (IOException ex) { throw new SystemProxyBlockedException(ProxyBlockReason.SnapshotFailed, ex.Message); }
            }
            Refresh();
        }

        /// <summary>
        /// Puts the saved settings back, or turns our proxy off where no backup exists. True when
        /// no proxy of ours is left on.
        /// </summary>
        public bool Disable()
        {
            if (RestoreFromBackupIfAny()) return IsOff();
            return false;
        }

        /// <summary>
        /// The same as Disable, for the tunnel's start: true once no proxy of ours is on.
        /// </summary>
        public bool EnsureOff()
        {
            if (IsOff() && !HasTraceOnDisk) return true;
            return Disable();
        }

        /// <summary>
        /// Writes back the backup and deletes it. Without a backup, a proxy of ours that is still
        /// on is turned off. False when Windows refused the write.
        /// </summary>
        public bool RestoreFromBackupIfAny()
        {
            lock (_sync)
            {
                try
                {
                    Dictionary<string, string> saved = ReadBackup();
                    if (saved != null)
                    {
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                        {
                            key.SetValue("ProxyEnable", ParseInt(Get(saved, "enable")), RegistryValueKind.DWord);
                            RestoreString(key, "ProxyServer", Get(saved, "server"));
                            RestoreString(key, "ProxyOverride", Get(saved, "override"));
                        }
                        string connections = Get(saved, "connections");
                        if (!string.IsNullOrEmpty(connections)) WriteConnections(Convert.FromBase64String(connections));
                        else TurnOffOursInConnections();
                        File.Delete(_backupPath);
                    }
                    else
                    {
                        SystemProxyState state = ReadState();
                        if (state.RegistryEnable != 0 && ProxyRepairPolicy.IsOurProxy(state.RegistryServer))
                            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                        TurnOffOursInConnections();
                    }
                }
                catch (UnauthorizedAccessException) { return false; }
                catch (SecurityException) { return false; }
                catch (IOException) { return false; }
                catch (FormatException) { return false; }
            }
            Refresh();
            return true;
        }

        /// <summary>
        /// The hard repair: the binary connection settings are set to direct and the registry
        /// switch off, whoever set them. The note says which stores took the write.
        /// </summary>
        public bool ForceLanDirect(ref string note)
        {
            bool connections = false, registry = false;
            try
            {
                ConnectionSettings current = ConnectionSettings.Parse(ReadConnections()) ?? new ConnectionSettings();
                current.Flags = FlagDirect;
                WriteConnections(current.ToBytes());
                connections = true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException) { }
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                    key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                registry = true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException) { }
            Refresh();
            note = connections && registry ? "connections+registry" : connections ? "connections" : registry ? "registry" : "denied";
            return connections || registry;
        }

        /// <summary>
        /// Whether a proxy server string ("127.0.0.1:10809") has a listener, looking once more
        /// after <see cref="ListenerConfirmDelayMs"/> when the first look finds none.
        /// </summary>
        public bool SomeoneListensOn(string server)
        {
            int port = ProxyRepairPolicy.PortOf(server);
            if (port <= 0) return false;
            if (IsPortListening(port)) return true;
            if (ListenerConfirmDelayMs <= 0) return false;
            Thread.Sleep(ListenerConfirmDelayMs);
            return IsPortListening(port);
        }

        /// <summary>
        /// A TCP connect to the loopback port within one second.
        /// </summary>
        public static bool IsPortListening(int port)
        {
            if (port <= 0 || port > 65535) return false;
            try
            {
                using (var client = new TcpClient())
                {
                    IAsyncResult ar = client.BeginConnect("127.0.0.1", port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(ProbeTimeoutMs)) return false;
                    client.EndConnect(ar);
                    return true;
                }
            }
            catch (SocketException) { return false; }
            catch (ObjectDisposedException) { return false; }
        }

        // ---- internals ----

        private bool IsOff()
        {
            SystemProxyState state = ReadState();
            return state.Enable == 0 || !state.Ours;
        }

        private static SystemProxyBlockedException Blocked(Exception ex)
        {
            ProxyBlockReason reason = ProxyCapability.Inspect();
            return new SystemProxyBlockedException(reason == ProxyBlockReason.None ? ProxyBlockReason.Denied : reason, ex.Message);
        }

        private void TurnOffOursInConnections()
        {
            ConnectionSettings current = ConnectionSettings.Parse(ReadConnections());
            if (current == null || (current.Flags & FlagProxy) == 0 || !ProxyRepairPolicy.IsOurProxy(current.Server)) return;
            current.Flags = (current.Flags & ~FlagProxy) | FlagDirect;
            WriteConnections(current.ToBytes());
        }

        private void SaveBackup()
        {
            SystemProxyState state = ReadState();
            byte[] blob = ReadConnections();
            var sb = new StringBuilder();
            sb.Append("enable=").Append(state.RegistryEnable.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("server=").Append(state.RegistryServer).Append('\n');
            sb.Append("override=").Append(state.RegistryOverride).Append('\n');
            sb.Append("connections=").Append(blob == null ? string.Empty : Convert.ToBase64String(blob)).Append('\n');
            string dir = Path.GetDirectoryName(_backupPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            AtomicFile.WriteAllText(_backupPath, sb.ToString(), Encoding.UTF8);
        }

        private Dictionary<string, string> ReadBackup()
        {
            if (!File.Exists(_backupPath)) return null;
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in File.ReadAllLines(_backupPath, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return values;
        }

        private static string Get(Dictionary<string, string> values, string name)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        private static int ParseInt(string text)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static void RestoreString(RegistryKey key, string name, string value)
        {
            // An empty saved value means the value did not exist before.
            if (string.IsNullOrEmpty(value)) key.DeleteValue(name, false);
            else key.SetValue(name, value, RegistryValueKind.String);
        }

        private static byte[] ReadConnections()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConnectionsKey))
                return key == null ? null : key.GetValue(ConnectionsValue) as byte[];
        }

        private static void WriteConnections(byte[] blob)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConnectionsKey))
                key.SetValue(ConnectionsValue, blob, RegistryValueKind.Binary);
        }

        /// <summary>
        /// Tells WinINet to reload the settings; where there is no WinINet nothing else reads them.
        /// </summary>
        private static void Refresh()
        {
            try
            {
                InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// WinINet's binary connection settings: a version, a change counter, the flags, then the
        /// proxy server, the bypass list and the auto-config URL as length-prefixed strings. The
        /// rest is kept as it was.
        /// </summary>
        internal sealed class ConnectionSettings
        {
            public int Version = 0x46;
            public int Counter;
            public int Flags = FlagDirect;
            public string Server = string.Empty;
            public string Bypass = string.Empty;
            public string AutoConfigUrl = string.Empty;
            public byte[] Tail = new byte[32];

            public static ConnectionSettings Parse(byte[] blob)
            {
                if (blob == null || blob.Length < 16) return null;
                try
                {
                    var s = new ConnectionSettings();
                    s.Version = BitConverter.ToInt32(blob, 0);
                    s.Counter = BitConverter.ToInt32(blob, 4);
                    s.Flags = BitConverter.ToInt32(blob, 8);
                    int at = 12;
                    s.Server = ReadString(blob, ref at);
                    s.Bypass = ReadString(blob, ref at);
                    s.AutoConfigUrl = ReadString(blob, ref at);
                    s.Tail = new byte[blob.Length - at];
                    Array.Copy(blob, at, s.Tail, 0, s.Tail.Length);
                    return s;
                }
                catch (ArgumentException) { return null; }
            }

            public byte[] ToBytes()
            {
                var bytes = new List<byte>();
                bytes.AddRange(BitConverter.GetBytes(Version));
                // The counter tells WinINet the settings changed.
                bytes.AddRange(BitConverter.GetBytes(Counter + 1));
                bytes.AddRange(BitConverter.GetBytes(Flags));
                foreach (string text in new[] { Server, Bypass, AutoConfigUrl })
                {
                    byte[] data = Encoding.ASCII.GetBytes(text ?? string.Empty);
                    bytes.AddRange(BitConverter.GetBytes(data.Length));
                    bytes.AddRange(data);
                }
                bytes.AddRange(Tail ?? new byte[0]);
                return bytes.ToArray();
            }

            private static string ReadString(byte[] blob, ref int at)
            {
                if (at + 4 > blob.Length) throw new ArgumentException("connection settings are cut short");
                int length = BitConverter.ToInt32(blob, at);
                at += 4;
                if (length < 0 || at + length > blob.Length) throw new ArgumentException("connection settings are cut short");
                string text = Encoding.ASCII.GetString(blob, at, length);
                at += length;
                return text;
            }
        }
    }
}
