/*
 * Locates an installer phase file under the program directory's "state" folder, together with a
 * ".sent" sibling, and reads each as a bounded snapshot. The snapshot holds the first 16 KiB, the
 * full size and the write time. Freshness checks probe the active file and consult the .sent file
 * only when the active one does not exist, then hand the chosen probe to InstallPhases for parsing
 * and age guarding.
 */
using System;
using System.IO;
using Sylevik.Core;

namespace Sylevik.App
{
internal static class InstallerPhasesFile
{
    public const string FileName = "install-phases.txt";
    public const string SentSuffix = ".sent";

    public static string StateDir { get { return Path.Combine(UpdateState.ProgramDirectory, "state"); } }

    public static string PhasesPath { get { return Path.Combine(StateDir, FileName); } }

    public static string SentPath { get { return PhasesPath + SentSuffix; } }

    /// <summary>
    /// Reads at most 16384 bytes but records the full length in Size, so the parser can tell a
    /// truncated head. The loop tolerates short reads. Sharing flags let a writer keep writing to
    /// the file or delete it while it is open. Any failure gives null.
    /// </summary>
    public static Snapshot TryRead(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var modified = File.GetLastWriteTimeUtc(path);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long size = stream.Length;
                int keep = (int)Math.Min(size, 16384);
                var data = new byte[keep];
                int read = 0;
                while (read < keep)
                {
                    int chunk = stream.Read(data, read, keep - read);
                    if (chunk <= 0) break;
                    read += chunk;
                }
                if (read != keep) Array.Resize(ref data, read);
                return new Snapshot { Data = data, Size = size, ModifiedUtc = modified };
            }
        }
        catch (Exception) { return null; }
    }

    public static Snapshot TryLoadActive() { return TryRead(PhasesPath); }

    public static bool HasFreshEvidence(DateTime nowUtc) { return HasFreshEvidenceAt(PhasesPath, nowUtc); }

    internal static bool HasFreshEvidenceAt(string activePath, DateTime nowUtc)
    {
        InstallPhasesFileProbe txt = Probe(activePath, nowUtc);
        // An active file that exists but cannot be read still blocks the .sent fallback.
        InstallPhasesFileProbe sent = txt.Exists ? InstallPhasesFileProbe.Missing : Probe(activePath + SentSuffix, nowUtc);
        return EvidenceOf(txt, sent);
    }

    internal static bool EvidenceOf(InstallPhasesFileProbe txt, InstallPhasesFileProbe sent)
    {
        InstallPhasesFileProbe chosen = InstallPhasesFileProbe.Choose(txt, sent);
        // Returns false when Choose picks nothing, the chosen head is null, or the age guard
        // rejects the parsed phases.
        return chosen != null && chosen.Head != null && InstallPhases.GuardEvidence(InstallPhases.Parse(chosen.Head, chosen.Size), chosen.Age);
    }

    internal static InstallPhasesFileProbe Probe(string path, DateTime nowUtc)
    {
        bool present;
        try { present = File.Exists(path); } catch (Exception) { present = false; }
        if (!present) return InstallPhasesFileProbe.Missing;
        Snapshot snapshot = TryRead(path);
        return snapshot == null ? InstallPhasesFileProbe.Unreadable
            : InstallPhasesFileProbe.Read(snapshot.Data, snapshot.Size, nowUtc - snapshot.ModifiedUtc);
    }

    internal static bool RegisteredByAttempt(string targetVersion, DateTime launchedUtc)
    {
        try
        {
            Snapshot snapshot = TryRead(PhasesPath);
            // Falls back to the .sent file only when the active file is absent, not when it exists
            // but could not be read.
            if (snapshot == null && !File.Exists(PhasesPath)) snapshot = TryRead(SentPath);
            return snapshot != null && UpdateGuardTask.RegisteredByAttempt(snapshot.Parse(), snapshot.ModifiedUtc, launchedUtc, targetVersion);
        }
        catch (Exception) { return false; }
    }

    internal sealed class Snapshot
    {
        public byte[] Data;
        public long Size;
        public DateTime ModifiedUtc;

        public InstallPhases Parse() { return InstallPhases.Parse(Data, Size); }
    }
}
}
