using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Sylevik.Core
{
    /// <summary>
    /// The hardware id of this computer (the <c>x-hwid</c> of every request; the server grants one
    /// trial per id). It is the hash of what the steps find: the SMBIOS system UUID, the Windows
    /// machine GUID, and on a system without those the OS machine id. Each step is announced
    /// through <see cref="StepSink"/> before it runs, so a step that hangs or kills the process
    /// is the last line in the log.
    /// </summary>
    public static class DeviceId
    {
        /// <summary>Receives one line per step; the App logs it and flushes.</summary>
        public static Action<string> StepSink { get; set; }

        /// <summary>What the last gather found, e.g. <c>sources=smbios+machineguid ms=40</c>; empty before one.</summary>
        public static string LastGatherReport { get; private set; } = string.Empty;

        // Placeholder UUIDs that boards ship with; they would give many machines one id.
        private static readonly string[] JunkUuids =
        {
            "00000000-0000-0000-0000-000000000000",
            "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
            "03000200-0400-0500-0006-000700080009",
        };

        /// <summary>The log line of a step.</summary>
        public static string StepLine(string step)
        {
            return "hwid step " + step;
        }

        /// <summary>Lower-case hex SHA-256 of the UTF-8 text.</summary>
        public static string Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                var sb = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>An id that may be sent: 16 to 128 visible ASCII characters.</summary>
        public static bool IsUsable(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length < 16 || id.Length > 128) return false;
            foreach (char c in id)
            {
                if (c <= ' ' || c > '~') return false;
            }
            return true;
        }

        /// <summary>Runs the steps and returns the id; null when no step found anything.</summary>
        public static string Gather()
        {
            int started = Environment.TickCount;
            var parts = new List<string>();
            var sources = new List<string>();
            Step("smbios", SmbiosUuid, parts, sources);
            Step("machineguid", MachineGuid, parts, sources);
            if (parts.Count == 0) Step("machine-id", OsMachineId, parts, sources);
            string report = "sources=" + (sources.Count == 0 ? "none" : string.Join("+", sources.ToArray()))
                + " ms=" + (Environment.TickCount - started).ToString(CultureInfo.InvariantCulture);
            LastGatherReport = report;
            Emit("hwid gather " + report);
            if (parts.Count == 0) return null;
            return Hash("sylevik-hwid|" + string.Join("|", parts.ToArray()));
        }

        private static void Step(string name, Func<string> read, List<string> parts, List<string> sources)
        {
            Emit(StepLine(name));
            string value;
            try
            {
                value = read();
            }
            catch (Exception ex)
            {
                Emit(StepLine(name) + " fail " + ex.GetType().Name);
                return;
            }
            if (string.IsNullOrEmpty(value)) return;
            parts.Add(name + "=" + value);
            sources.Add(name);
        }

        private static void Emit(string line)
        {
            try { StepSink?.Invoke(line); }
            catch (Exception) { }
        }

        private static string SmbiosUuid()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
            using (var results = searcher.Get())
            {
                foreach (ManagementBaseObject item in results)
                {
                    using (item)
                    {
                        string uuid = (item["UUID"] as string ?? string.Empty).Trim().ToUpperInvariant();
                        if (uuid.Length > 0 && Array.IndexOf(JunkUuids, uuid) < 0) return uuid;
                    }
                }
            }
            return null;
        }

        private static string MachineGuid()
        {
            // The 64-bit view: a 32-bit process would otherwise read a redirected, missing key.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                string guid = key == null ? null : key.GetValue("MachineGuid") as string;
                return string.IsNullOrEmpty(guid) ? null : guid.Trim().ToLowerInvariant();
            }
        }

        private static string OsMachineId()
        {
            foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (!File.Exists(path)) continue;
                string id = File.ReadAllText(path).Trim();
                if (id.Length > 0) return id;
            }
            return null;
        }
    }
}
