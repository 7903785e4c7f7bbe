using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Sylevik.Core
{
    /// <summary>
    /// Finds processes of one of the program's own helper images and stops them. A process counts
    /// as owned when its image name matches and, when an expected executable path is given, it runs
    /// from exactly that file; a helper of the same name installed elsewhere is left alone.
    /// </summary>
    public static class OwnedProcessSweep
    {
        /// <param name="result">Filled with the counts; never replaced.</param>
        /// <param name="imageName">The helper's file name, e.g. "sylevik-core7.exe".</param>
        /// <param name="expectedExecutablePath">null: every process of that image is owned.</param>
        /// <param name="gracefulStop">Asked first to end a process on its own; null kills at once.</param>
        /// <param name="forceWaitMs">How long each stop step may wait for the exit.</param>
        public static void StopInto(OwnedProcessStopResult result, string imageName,
            string expectedExecutablePath, Action<Process> gracefulStop, int forceWaitMs)
        {
            if (result == null) throw new ArgumentNullException("result");
            Process[] candidates;
            try
            {
                candidates = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(imageName ?? string.Empty));
            }
            catch (Exception)
            {
                // InvalidOperationException or Win32Exception: the inventory itself failed.
                result.InventoryFailed = true;
                return;
            }
            int self = Process.GetCurrentProcess().Id;
            foreach (Process p in candidates)
            {
                try
                {
                    if (p.Id == self || !IsOwned(p, expectedExecutablePath)) continue;
                    result.FoundCount++;
                    if (Stop(p, gracefulStop, forceWaitMs)) result.StoppedCount++;
                }
                finally
                {
                    p.Dispose();
                }
            }
        }

        static bool IsOwned(Process p, string expectedExecutablePath)
        {
            if (string.IsNullOrEmpty(expectedExecutablePath)) return true;
            try
            {
                string path = p.MainModule == null ? null : p.MainModule.FileName;
                return path != null && string.Equals(Path.GetFullPath(path),
                    Path.GetFullPath(expectedExecutablePath), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that cannot be read does not prove ownership.
                return false;
            }
        }

        static bool Stop(Process p, Action<Process> gracefulStop, int forceWaitMs)
        {
            int waitMs = Math.Max(0, forceWaitMs);
            try
            {
                if (p.HasExited) return true;
                if (gracefulStop != null)
                {
                    try { gracefulStop(p); } catch (Exception) { }
                    if (p.WaitForExit(waitMs)) return true;
                }
                p.Kill();
                return p.WaitForExit(waitMs);
            }
            catch (InvalidOperationException)
            {
                // Gone between the inventory and the kill.
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }
    }
}
