using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace Sylevik.Core
{
    /// <summary>
    /// Ownership of tunnel adapters that outlived their helper. Earlier versions left a marker
    /// file naming the adapter they created; an adapter is removed only when it is proven ours
    /// (our name shape, or the marker's name) and no helper of ours runs.
    /// </summary>
    public static class LegacyTunOwnership
    {
        public const string MarkerName = "tun-adapter.marker";
        // The network adapter device class; each adapter's key names its PnP instance.
        private const string NetworkClassKey =
            @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}";

        internal static string MarkerPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Sylevik", MarkerName);
            }
        }

        public static bool MarkerPresent()
        {
            return File.Exists(MarkerPath);
        }

        /// <summary>
        /// A start sweeps for orphans only where an earlier run left a trace: the marker or a
        /// route snapshot.
        /// </summary>
        public static bool StartupSweepNeeded(bool markerPresent, bool routeSnapshotPending)
        {
            return markerPresent || routeSnapshotPending;
        }

        /// <summary>
        /// The IPv4 index of the one adapter of ours that is up. 0 when there is none, and also
        /// when there are several: ownership of either is then not proven.
        /// </summary>
        public static int FindProvenOwnedAdapterIndex()
        {
            int found = 0;
            foreach (TunProcess.AdapterCandidate c in TunProcess.CollectCandidates())
            {
                if (!TunProcess.IsOwnedAdapterName(c.Name, TunProcess.Brand)) continue;
                if (c.Status != OperationalStatus.Up || c.Ipv4Index <= 0) continue;
                if (found != 0) return 0;
                found = c.Ipv4Index;
            }
            return found;
        }

        /// <summary>
        /// The adapter name in the marker, or null without a marker.
        /// </summary>
        internal static string ReadMarker()
        {
            string path = MarkerPath;
            if (!File.Exists(path)) return null;
            foreach (string line in File.ReadAllLines(path))
                if (line.Trim().Length > 0) return line.Trim();
            return null;
        }

        /// <summary>
        /// Counts the adapters and removes those proven ours while no helper runs. The marker goes
        /// once no adapter it names is left.
        /// </summary>
        public static LegacyTunCleanupResult CleanupOrphaned(bool tunProcessAlive)
        {
            var result = new LegacyTunCleanupResult();
            string marker = null;
            try
            {
                marker = ReadMarker();
                result.MarkerState = marker == null ? "missing" : "present";
            }
            catch (Exception) { result.MarkerState = "unreadable"; }

            var owned = new List<NetworkInterface>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    result.TotalAdapters++;
                    if ((nic.Description ?? string.Empty).IndexOf("wintun", StringComparison.OrdinalIgnoreCase) >= 0)
                        result.WintunAdapters++;
                    bool shape = TunProcess.IsOwnedAdapterName(nic.Name, TunProcess.Brand);
                    bool byMarker = marker != null && string.Equals(nic.Name, marker, StringComparison.OrdinalIgnoreCase);
                    if (shape) result.StrictOwnedShape++;
                    if (byMarker) result.MarkerMatches++;
                    if (shape || byMarker) owned.Add(nic);
                }
                result.InventoryAvailable = true;
            }
            catch (NetworkInformationException) { result.Outcome = "inventory_failed"; return result; }

            if (owned.Count == 0)
            {
                if (marker != null) result.MarkerDeleted = TryDeleteMarker();
                result.Outcome = "nothing_owned";
                return result;
            }
            if (tunProcessAlive)
            {
                // The adapter may belong to a helper that still runs; it is left alone.
                result.Outcome = "helper_alive";
                return result;
            }
            result.RemoveAttempted = true;
            int removed = 0;
            foreach (NetworkInterface nic in owned)
            {
                uint error;
                if (RemoveAdapter(nic.Id, out error)) removed++;
                else if (result.NativeError == 0) result.NativeError = error;
            }
            result.Removed = removed == owned.Count;
            if (result.Removed && marker != null) result.MarkerDeleted = TryDeleteMarker();
            result.Outcome = result.Removed ? "removed" : (removed > 0 ? "partly_removed" : "remove_failed");
            return result;
        }

        /// <summary>
        /// Removes the adapter's device with pnputil, found through the device class registry.
        /// An error code of 2 means the device was not found there.
        /// </summary>
        private static bool RemoveAdapter(string interfaceId, out uint error)
        {
            error = 0;
            string instance = null;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(NetworkClassKey + "\\" + interfaceId + "\\Connection"))
                    if (key != null) instance = key.GetValue("PnPInstanceId") as string;
            }
            catch (Exception) { }
            if (string.IsNullOrEmpty(instance)) { error = 2; return false; }
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo("pnputil.exe", "/remove-device \"" + instance + "\"")
                    { UseShellExecute = false, CreateNoWindow = true }))
                {
                    if (p == null) { error = 1; return false; }
                    if (!p.WaitForExit(15000)) { error = 0x5B4; return false; }
                    error = (uint)p.ExitCode;
                    return p.ExitCode == 0;
                }
            }
            catch (Win32Exception ex) { error = (uint)ex.NativeErrorCode; return false; }
        }

        private static bool TryDeleteMarker()
        {
            try { File.Delete(MarkerPath); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
