using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace Sylevik.Core
{
    /// <summary>
    /// A bounded snapshot of the machine that the program runs on.
    ///
    /// Each field keeps a tri-state value (true/false/unknown) so that a missing
    /// measurement never reads as a confident "false". The whole collection runs
    /// against a 3-second budget and degrades to the fast, in-process fields when
    /// it does not finish in time; unknown fields are written as ? in the log and
    /// in telemetry.
    /// </summary>
    public sealed class EnvironmentReport
    {
        /// <summary>
        /// The budget for the whole collection. A collection that has not
        /// finished by then is left running on its background thread and the
        /// fast fill is returned instead.
        /// </summary>
        public const int CollectBudgetMs = 3000;

        /// <summary>
        /// How long after the first collection the second one is allowed to
        /// start.
        /// </summary>
        public const int LateCollectDelayMs = 45000;

        /// <summary>
        /// Prefix on every line of the second, late log entry, so it can be told
        /// apart from the first one.
        /// </summary>
        public const string LateLinePrefix = "env_late ";

        /// <summary>
        /// Wire text for fields that the quick collection does not read.
        /// </summary>
        public const string NotCollected = "n/a";

        /// <summary>KB4474419 (Oct 2018) carries the SHA-2 code-signing update on Win7 SP1.</summary>
        public const int Sha2WintrustRevision = 24382;

        /// <summary>
        /// Wintrust revisions from here up to Sha2WintrustRevision cannot be
        /// classified from the version alone; below it the update is missing.
        /// </summary>
        public const int Sha2WintrustUnknownFloor = 24000;

        /// <summary>
        /// The SHA-2 code-signing update for Windows 7 SP1 / 2008 R2 SP1.
        /// </summary>
        public const string Sha2Kb = "KB4474419";

        /// <summary>
        /// OsVersion.Header of Windows 7: major.minor of NT 6.1. An exact prefix
        /// match always compares against these named values, never against a
        /// baked-in copy of the literal.
        /// </summary>
        public const int Windows7Major = 6;
        public const int Windows7Minor = 1;

        /// <summary>The last Windows 7 build (SP1); wintrust.dll lives here.</summary>
        public const int Windows7Sp1Build = 7601;

        private const string WintunServiceKey = @"SYSTEM\CurrentControlSet\Services\Wintun";
        private const string UpdatesKey = @"SOFTWARE\Microsoft\Updates";
        private const string DllSearchProbeExport = "AddDllDirectory";

        public string OsHeader;
        public string OsArch;
        public string ProcessArch;

        /// <summary>
        /// True when the OS header starts with 6.1.; null when the header is
        /// unknown.
        /// </summary>
        public bool? IsWindows7;
        public bool? IsWindows10OrNewer;

        /// <summary>
        /// Windows 8 or 8.1 (6.2 / 6.3) from the OS header.
        /// </summary>
        public bool? IsWindows8;

        public string ClrVersion;
        public string NetRelease;

        // --- SHA-2 / crypto (wintrust.dll + KB attribution) ---
        public Sha2Support Sha2;
        public string WintrustVersion;
        public bool Sha2KbFound;
        public bool Sha2KbChecked;

        /// <summary>
        /// Whether kernel32 exports AddDllDirectory; true without a probe on
        /// systems that do not need one.
        /// </summary>
        public bool? DllSearchFlags;

        // --- Disk ---
        public long FreeSpaceMb;

        // --- Privileges ---
        public string DriverVersion = string.Empty;
        public bool Elevated;
        public ProcessToken.Facts Token = new ProcessToken.Facts();

        // --- Driver / files ---
        public FileFact Wintun;
        public FileFact Core;
        public FileFact Tun;
        public bool? DriverInstalled;
        public string ProgramDirectory;

        /// <summary>
        /// True when every collector ran inside the budget.
        /// </summary>
        public bool Complete;

        // --- Proxy ---
        public ProxyBlockReason Proxy;
        public bool ProxyCollected;
        /// <summary>
        /// -1 and NotCollected mark a RAS probe that has not run; ReadRas overwrites both.
        /// </summary>
        public int RasEntryCount = -1;
        public string RasKindWord = NotCollected;

        public bool? TunAdapterSeen;

        /// <summary>
        /// GetProcAddress takes only narrow export names, so both imports marshal as ANSI. With
        /// best-fit mapping off, characters with no exact ANSI form are not replaced by near
        /// matches.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Ansi, BestFitMapping = false)]
        private static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, BestFitMapping = false)]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        public EnvironmentReport()
        {
            OsHeader = string.Empty;
            OsArch = string.Empty;
            ProcessArch = string.Empty;
            ClrVersion = string.Empty;
            NetRelease = string.Empty;
            WintrustVersion = string.Empty;
            ProgramDirectory = string.Empty;
            Sha2 = Sha2Support.Unknown;
            Wintun = new FileFact("wintun.dll");
            Core = new FileFact("sylevik-core7.exe");
            Tun = new FileFact("sylevik-tun.exe");
            // -1 means unknown free space and prints as ?. The file facts carry their names, so
            // even the fast fill can describe them.
            FreeSpaceMb = -1;
        }

        public static EnvironmentReport Collect(string programDirectory)
        {
            return CollectCore(programDirectory, false);
        }

        public static EnvironmentReport CollectDetailed(string programDirectory)
        {
            return CollectCore(programDirectory, true);
        }

        private static EnvironmentReport CollectCore(string programDirectory, bool detailed)
        {
            EnvironmentReport done = null;
            try
            {
                // The collection runs on its own thread so a hung registry, file or token call
                // cannot hold the caller past CollectBudgetMs. The thread only ever publishes a
                // finished report, never a half-filled one.
                var worker = new Thread(delegate()
                {
                    try
                    {
                        var full = Fill(programDirectory, detailed);
                        // Complete is set here, after Fill has returned, so only a report that ran
                        // every collector within the budget is marked complete. The fast fill
                        // below leaves it false, which prints partial=yes and writes the file
                        // facts as unchecked.
                        full.Complete = true;
                        Interlocked.Exchange(ref done, full);
                    }
                    catch (Exception ex)
                    {
                        // A failed collection publishes nothing. done stays null, and the caller
                        // falls through to the fast fill even though Join succeeded.
                        CoreLog.Write("env_collect_fail " + ex.GetType().Name + ": " + ex.Message);
                    }
                });
                // The thread is a background thread, so a collection still running after the
                // budget never keeps the process alive at exit.
                worker.IsBackground = true;
                worker.Name = "sylevik-env";
                worker.Start();
                if (worker.Join(CollectBudgetMs))
                {
                    // This is an atomic read of done. Null here means the worker finished by
                    // throwing.
                    var finished = Interlocked.CompareExchange(ref done, null, null);
                    if (finished != null)
                    {
                        return finished;
                    }
                }
            }
            catch (Exception)
            {
                // Thread creation itself failed; fall through to the fast fill.
            }
            // Reached on timeout, on a worker failure, or when the thread could not start. The
            // in-process fields still fill, so the caller always gets a report and never null.
            var report = new EnvironmentReport();
            FillFast(report, programDirectory);
            return report;
        }

        private static EnvironmentReport Fill(string programDirectory, bool detailed)
        {
            var report = new EnvironmentReport();
            FillFast(report, programDirectory);

            // The wintrust version must be read first. The KB lookup decision depends on it, and
            // ClassifySha2 depends on both the version and the KB result, so these lines keep this
            // order.
            report.WintrustVersion = ReadFileVersion(Path.Combine(SystemDirectory(), "wintrust.dll"));
            // KB attribution is only looked up on Windows 7 when the wintrust
            // version alone does not confirm the update.
            report.Sha2KbChecked = NeedsKbLookup(report.IsWindows7, report.WintrustVersion);
            // This short-circuits, so the registry walk runs only when it was judged necessary. An
            // unchecked KB stays false.
            report.Sha2KbFound = report.Sha2KbChecked && ReadKbInstalled(Sha2Kb);
            report.Sha2 = ClassifySha2(report.IsWindows7, report.Sha2KbFound, report.WintrustVersion);
            // Display-only: probed only where the answer is not known in advance.
            report.DllSearchFlags = NeedsDllSearchProbe(report.OsHeader)
                ? ReadDllSearchFlags()
                : (bool?)true;

            report.FreeSpaceMb = ReadFreeSpaceMb(report.ProgramDirectory);
            report.Wintun = ReadFile(report.ProgramDirectory, "wintun.dll");
            report.Core = ReadFile(report.ProgramDirectory, "sylevik-core7.exe");
            report.Tun = ReadFile(report.ProgramDirectory, "sylevik-tun.exe");
            report.DriverInstalled = ReadDriverInstalled();

            if (detailed)
            {
                report.NetRelease = ReadNetRelease();
                report.DriverVersion = ReadDriverVersion();
                report.Token = ReadToken(true);
                ReadRas(report);
                // ProxyCollected gates the proxy field in both the log and telemetry, so the
                // field's default is never written as if it had been measured.
                report.Proxy = ReadProxyAccess();
                report.ProxyCollected = true;
            }
            else
            {
                // In the quick collection, n/a marks the fields not read. The log prints n/a as it
                // is; WireWord turns it into ? for telemetry.
                report.NetRelease = NotCollected;
                report.DriverVersion = NotCollected;
                report.Token = ReadToken(false);
            }
            return report;
        }

        /// <summary>
        /// The KB registry walk is only needed on Windows 7 when the wintrust
        /// version does not already show the update as present.
        /// </summary>
        public static bool NeedsKbLookup(bool? isWindows7, string wintrustVersion)
        {
            // Passing true as isWindows7 holds because the first clause already requires Windows
            // 7. An unknown OS never triggers the walk.
            return isWindows7 == true
                && ClassifyWintrust(wintrustVersion, true) != Sha2Support.Present;
        }

        /// <summary>
        /// The AddDllDirectory probe runs only on systems that are known to be
        /// neither Windows 8/8.1 nor Windows 10 or newer.
        /// </summary>
        public static bool NeedsDllSearchProbe(string osHeader)
        {
            var eight = ClassifyEight(osHeader);
            var tenOrNewer = ClassifyTenOrNewer(osHeader);
            // An unknown header leaves both null, so the probe runs; only a confirmed 8/8.1 or 10+
            // skips it. For "6.1.7601" the probe runs; for "10.0.19045" it does not.
            return eight != true && tenOrNewer != true;
        }

        private static string ReadDriverVersion()
        {
            try
            {
                string system32 = SystemDirectory();
                return string.IsNullOrEmpty(system32)
                    ? string.Empty
                    : ReadFileVersion(Path.Combine(system32, Path.Combine("drivers", "wintun.sys")));
            }
            catch (Exception)
            {
                // Any failure gives empty, which LogLines leaves out of the files line.
                return string.Empty;
            }
        }

        private static ProcessToken.Facts ReadToken(bool privileges)
        {
            try
            {
                return privileges ? ProcessToken.Inspect() : ProcessToken.InspectElevation();
            }
            catch (Exception)
            {
                return new ProcessToken.Facts();
            }
        }

        /// <summary>
        /// The token facts plus the installed Wintun driver version, for a
        /// diagnostic line about adapter rights.
        /// </summary>
        public static string DescribeAdapterFacts()
        {
            // driverVer is ? when the driver file is missing or unreadable.
            var token = ReadToken(true) ?? new ProcessToken.Facts();
            return token.Describe() + " driverVer=" + Or(ReadDriverVersion(), "?");
        }

        private static void ReadRas(EnvironmentReport report)
        {
            try
            {
                bool failed;
                IList<string> entries = RasConnections.PhonebookEntryNames(out failed);
                // A failed phonebook read gives -1, which the log writes as ?, never as 0.
                report.RasEntryCount = failed ? -1 : entries.Count;
                report.RasKindWord = RasConnections.Inspect().KindWord;
            }
            catch (Exception)
            {
                report.RasEntryCount = -1;
                // ? here tells a failed probe apart from the NotCollected default of a quick
                // collection.
                report.RasKindWord = "?";
            }
        }

        /// <summary>
        /// Everything that can be answered without leaving this process: OS
        /// header, architecture, CLR version, elevation and the install
        /// directory. In the common case this runs in milliseconds.
        /// </summary>
        private static void FillFast(EnvironmentReport report, string programDirectory)
        {
            try
            {
                report.ProgramDirectory = string.IsNullOrEmpty(programDirectory)
                    ? UpdateState.ProgramDirectory
                    : programDirectory;
            }
            catch (Exception)
            {
                report.ProgramDirectory = string.Empty;
            }

            try
            {
                // The header is split at the first space: the text before it is the version, the
                // text after it the architecture. With no space, or a leading space, the whole
                // text becomes OsHeader and OsArch stays empty.
                string header = OsVersion.Header();
                int space = header.IndexOf(' ');
                report.OsHeader = space > 0 ? header.Substring(0, space) : header;
                report.OsArch = space > 0 ? header.Substring(space + 1) : string.Empty;
                // The trailing dot in the "6.1." prefix keeps a header such as "6.10.1" from
                // matching Windows 7. An empty header gives null, not false.
                report.IsWindows7 = report.OsHeader.Length == 0
                    ? (bool?)null
                    : report.OsHeader.StartsWith(
                        Windows7Major.ToString(CultureInfo.InvariantCulture) + "." +
                        Windows7Minor.ToString(CultureInfo.InvariantCulture) + ".",
                        StringComparison.Ordinal);
                report.IsWindows10OrNewer = ClassifyTenOrNewer(report.OsHeader);
                report.IsWindows8 = ClassifyEight(report.OsHeader);
            }
            catch (Exception)
            {
            }
            try
            {
                report.ProcessArch = Environment.Is64BitProcess ? "x64" : "x86";
            }
            catch (Exception)
            {
            }
            try
            {
                report.ClrVersion = Environment.Version.ToString();
            }
            catch (Exception)
            {
            }
            report.Elevated = IsElevated();
        }

        /// <summary>
        /// True only when the process is known to run as an administrator.
        /// </summary>
        public static bool IsElevated()
        {
            // An unreadable identity counts as not elevated here; TryIsElevated keeps the unknown.
            return TryIsElevated().GetValueOrDefault();
        }

        /// <summary>
        /// Tri-state elevation read from the current Windows identity; null
        /// when the identity cannot be read.
        /// </summary>
        public static bool? TryIsElevated()
        {
            try
            {
                // The identity holds a token handle and is disposed as soon as the role check is
                // done.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Windows 10 or newer from the major version of the OS header; null
        /// when the header is empty or unparsable.
        /// </summary>
        public static bool? ClassifyTenOrNewer(string osHeader)
        {
            if (string.IsNullOrEmpty(osHeader))
            {
                return null;
            }
            int dot = osHeader.IndexOf('.');
            int major;
            // Only the text before the first dot is parsed. "10.0.19045" gives major 10 and true,
            // "6.3.9600" gives 6 and false, and a header without a dot is parsed whole.
            if (!int.TryParse(dot > 0 ? osHeader.Substring(0, dot) : osHeader, NumberStyles.Integer, CultureInfo.InvariantCulture, out major))
            {
                return null;
            }
            return major >= 10;
        }

        /// <summary>
        /// Windows 8 / 8.1 from the OS header: 6.2 (8 RTM) or 6.3 (8.1). Null
        /// when the header is empty or unparsable.
        /// </summary>
        public static bool? ClassifyEight(string osHeader)
        {
            if (string.IsNullOrEmpty(osHeader))
            {
                return null;
            }
            string[] parts = osHeader.Split('.');
            if (parts.Length < 2)
            {
                return null;
            }
            int major;
            int minor;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out major)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minor))
            {
                return null;
            }
            // "6.2.9200" and "6.3.9600" give true; "6.1.7601" and "10.0.19045" give false.
            return major == 6 && (minor == 2 || minor == 3);
        }

        public static Sha2Support ClassifySha2(bool? isWindows7, bool kbFound, string wintrustVersion)
        {
            // Only Windows 7 can lack the update here. Any other known OS is NotApplicable, and an
            // unknown OS stays Unknown rather than Missing.
            if (isWindows7 == false)
            {
                return Sha2Support.NotApplicable;
            }
            if (isWindows7 == null)
            {
                return Sha2Support.Unknown;
            }
            // An installed KB decides ahead of the wintrust version.
            if (kbFound)
            {
                return Sha2Support.Present;
            }
            return ClassifyWintrust(wintrustVersion, true);
        }

        /// <summary>
        /// wintrust.dll 6.1.7601 at revision .24382 or later is present, from
        /// .24000 up to it is unknown, below that missing; any other version is
        /// unknown.
        /// </summary>
        public static Sha2Support ClassifyWintrust(string version, bool? isWindows7)
        {
            if (isWindows7 == false)
            {
                return Sha2Support.NotApplicable;
            }
            if (isWindows7 == null || string.IsNullOrEmpty(version))
            {
                return Sha2Support.Unknown;
            }
            string[] parts = version.Split('.');
            if (parts.Length < 4)
            {
                return Sha2Support.Unknown;
            }
            int major;
            int minor;
            int build;
            int revision;
            // NumberStyles.None rejects signs, spaces and separators. Any part that is not plain
            // digits makes the version Unknown rather than a misread number.
            if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out major)
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor)
                || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out build)
                || !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out revision))
            {
                return Sha2Support.Unknown;
            }
            // The revision thresholds only mean something on the Windows 7 SP1 build, so any other
            // version stays Unknown.
            if (major != 6 || minor != 1 || build != Windows7Sp1Build)
            {
                return Sha2Support.Unknown;
            }
            // "6.1.7601.24382" and later give Present, "6.1.7601.24100" gives Unknown, and
            // "6.1.7601.23000" gives Missing.
            if (revision >= Sha2WintrustRevision)
            {
                return Sha2Support.Present;
            }
            if (revision >= Sha2WintrustUnknownFloor)
            {
                return Sha2Support.Unknown;
            }
            return Sha2Support.Missing;
        }

        /// <summary>
        /// The log entry. Unknown tri-states print as ? so a missing measurement
        /// can never be confused with a confident false.
        /// </summary>
        public IList<string> LogLines()
        {
            return LogLines(false);
        }

        /// <param name="hideDirectory">
        /// false writes the real install directory for the local log; true
        /// writes the generalized form for any copy that leaves the machine,
        /// since the path can carry a user name.
        /// </param>
        public IList<string> LogLines(bool hideDirectory)
        {
            var lines = new List<string>(4);
            lines.Add(
                "env os=" + Or(OsHeader, "?")
                + " " + Or(OsArch, "?")
                + " win7=" + Tri(IsWindows7)
                + " process=" + Or(ProcessArch, "?")
                + " clr=" + Or(ClrVersion, "?")
                + " net=" + Or(NetRelease, "?")
                + " admin=" + (Elevated ? "yes" : "no")
                + (Complete ? string.Empty : " partial=yes"));
            lines.Add(
                "env sha2=" + Sha2
                + " wintrust=" + Or(WintrustVersion, "?")
                + " kb=" + (Sha2KbFound ? "yes" : Sha2KbChecked ? "?" : NotCollected)
                + " dllSearch=" + Tri(DllSearchFlags)
                + " proxyWrite=" + (ProxyCollected ? Proxy.ToString() : NotCollected)
                + " freeMb=" + (FreeSpaceMb < 0 ? "?" : FreeSpaceMb.ToString(CultureInfo.InvariantCulture)));
            lines.Add(
                "env files " + DescribeFile(Core) + "; " + DescribeFile(Tun) + "; " + DescribeFile(Wintun)
                + "; driver=" + Tri(DriverInstalled)
                + (String.IsNullOrEmpty(DriverVersion) ? String.Empty : " driverVer=" + DriverVersion));
            var tok = Token ?? new ProcessToken.Facts();
            lines.Add("env token " + tok.Describe());
            lines.Add(
                "env ras=" + Or(RasKindWord, "?")
                + " rasEntries=" + (string.Equals(RasKindWord, NotCollected, StringComparison.Ordinal)
                    ? NotCollected
                    : RasEntryCount < 0 ? "?" : RasEntryCount.ToString(CultureInfo.InvariantCulture)));
            // The local log keeps the real path; hideDirectory swaps in the %VAR% or drive-root
            // form.
            lines.Add("env dir=" + (hideDirectory ? GeneralizeDirectory(ProgramDirectory) : Or(ProgramDirectory, "?")));
            return lines;
        }

        /// <summary>
        /// File facts of an incomplete collection are written as unchecked, so
        /// a missing measurement is never confused with a sure absence.
        /// </summary>
        private string DescribeFile(FileFact file)
        {
            if (file == null)
            {
                return "?";
            }
            // An incomplete report never ran ReadFile, so its default facts must not print as a
            // confirmed absence.
            if (!Complete)
            {
                return file.DescribeUnchecked();
            }
            return file.Describe();
        }

        /// <summary>
        /// The same lines relabeled for the delayed log entry: every line that
        /// starts with "env " carries LateLinePrefix instead.
        /// </summary>
        public IList<string> LateLogLines()
        {
            // Built from the local form, so the late entry carries the real install directory.
            IList<string> first = LogLines();
            var lines = new List<string>(first.Count);
            foreach (string line in first)
            {
                // For example, "env os=…" becomes "env_late os=…".
                lines.Add(line.StartsWith("env ", StringComparison.Ordinal)
                    ? LateLinePrefix + line.Substring("env ".Length)
                    : line);
            }
            return lines;
        }

        /// <summary>
        /// Writes the %VAR% token whose expansion is a prefix of the install
        /// directory, scanned in a fixed order so <c>C:\ProgramData\…</c> maps to
        /// <c>%ProgramData%</c>, never to the broader user folders; otherwise
        /// only the drive root.
        /// </summary>
        public static string GeneralizeDirectory(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return "?";
            }
            try
            {
                string full = Path.GetFullPath(directory);
                // Order matters. "C:\Program Files" is a string prefix of "C:\Program Files
                // (x86)", so the x86 folder is tested first, and folders inside the user profile
                // come before %USERPROFILE% itself. The first match wins.
                var roots = new KeyValuePair<string, string>[]
                {
                    Folder(Environment.SpecialFolder.ProgramFilesX86, "%ProgramFiles(x86)%"),
                    Folder(Environment.SpecialFolder.ProgramFiles, "%ProgramFiles%"),
                    Folder(Environment.SpecialFolder.CommonApplicationData, "%ProgramData%"),
                    Folder(Environment.SpecialFolder.LocalApplicationData, "%LOCALAPPDATA%"),
                    Folder(Environment.SpecialFolder.ApplicationData, "%APPDATA%"),
                    Folder(Environment.SpecialFolder.DesktopDirectory, "%DESKTOP%"),
                    Folder(Environment.SpecialFolder.UserProfile, "%USERPROFILE%"),
                };
                foreach (var root in roots)
                {
                    // A folder that could not be resolved comes back empty and is skipped, since
                    // an empty prefix would match every path.
                    if (root.Value.Length > 0
                        && full.StartsWith(root.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        return root.Key;
                    }
                }
                // When no known folder matched, only the drive root is kept: "D:\Apps\x" becomes
                // "D:\…".
                string drive = Path.GetPathRoot(full);
                return string.IsNullOrEmpty(drive) ? "?" : drive + "…";
            }
            catch (Exception)
            {
                return "?";
            }
        }

        private static KeyValuePair<string, string> Folder(
            Environment.SpecialFolder folder, string token)
        {
            try
            {
                return new KeyValuePair<string, string>(
                    token, Environment.GetFolderPath(folder));
            }
            catch (Exception)
            {
                return new KeyValuePair<string, string>(token, string.Empty);
            }
        }

        /// <summary>
        /// Aggregate anonymous telemetry. Every value is a bounded wire code: a
        /// version, an architecture, a boolean, a Sha2Support word or a number;
        /// no path or user data. Unknown values are the literal ?; proxy is
        /// omitted when the proxy probe did not run.
        /// </summary>
        public Dictionary<string, string> TelemetryData()
        {
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            fields["os"] = Or(OsHeader, "?");
            fields["os_arch"] = Or(OsArch, "?");
            fields["process_arch"] = Or(ProcessArch, "?");
            fields["clr"] = Or(ClrVersion, "?");
            fields["net"] = WireWord(NetRelease);
            // admin is a plain boolean, so an unknown elevation is sent as false.
            fields["admin"] = Elevated ? "true" : "false";
            fields["win7"] = Tri(IsWindows7);
            fields["sha2"] = Sha2.ToString();
            fields["wintrust"] = Or(WintrustVersion, "?");
            // sha2_kb is a plain boolean: false covers both not found and not looked up.
            fields["sha2_kb"] = Sha2KbFound ? "true" : "false";
            fields["dll_search"] = Tri(DllSearchFlags);
            // Omitted, rather than sent as ?, when the proxy probe did not run.
            if (ProxyCollected)
            {
                fields["proxy"] = Proxy.ToString();
            }
            fields["complete"] = Complete ? "true" : "false";
            fields["free_mb"] = FreeSpaceMb < 0 ? "?" : FreeSpaceMb.ToString(CultureInfo.InvariantCulture);
            fields["core"] = Core.Compact();
            fields["tun"] = Tun.Compact();
            fields["wintun"] = Wintun.Compact();
            fields["driver"] = Tri(DriverInstalled);
            fields["driver_ver"] = WireWord(DriverVersion);
            var tok = Token ?? new ProcessToken.Facts();
            fields["token_elev"] = tok.Elevation;
            fields["token_load_driver"] = WireWord(tok.LoadDriver);
            return fields;
        }

        /// <summary>
        /// The wire contract speaks ? for every unknown value, including the
        /// NotCollected label.
        /// </summary>
        private static string WireWord(string value)
        {
            // An empty value counts as unknown too.
            return (string.IsNullOrEmpty(value) || string.Equals(value, NotCollected, StringComparison.Ordinal)) ? "?" : value;
        }

        public string ToText()
        {
            // The text form hides the install directory because it is the copy that can leave the
            // machine.
            IList<string> lines = LogLines(true);
            string text = string.Empty;
            for (int i = 0; i < lines.Count; i++)
            {
                text += lines[i];
                if (i + 1 < lines.Count)
                {
                    text += Environment.NewLine;
                }
            }
            return text;
        }

        /// <summary>
        /// Short one-line form of the machine shape.
        /// </summary>
        public string Stamp()
        {
            return "os=" + Or(OsHeader, "?")
                + ";sha2=" + Sha2
                + ";wt=" + Or(WintrustVersion, "?")
                + ";dls=" + Tri(DllSearchFlags)
                + ";tun=" + Tun.Fingerprint()
                + ";wintun=" + Wintun.Fingerprint()
                + ";drv=" + Tri(DriverInstalled)
                + ";adm=" + (Elevated ? "1" : "0")
                + ";app=" + BuildVersion();
        }

        public static string BuildVersion()
        {
            try
            {
                return typeof(EnvironmentReport).Assembly.GetName().Version.ToString();
            }
            catch (Exception)
            {
                return "?";
            }
        }

        /// <summary>
        /// Null and empty both take the fallback.
        /// </summary>
        private static string Or(string value, string fallback)
        {
            return String.IsNullOrEmpty(value) ? fallback : value;
        }

        private static string Tri(bool? value)
        {
            // Null prints as ?, so an unknown never reads as no.
            if (value == null)
            {
                return "?";
            }
            return value.Value ? "yes" : "no";
        }

        /// <summary>
        /// The System32 directory of the OS bitness: Sysnative for a 32-bit
        /// process on 64-bit Windows.
        /// </summary>
        private static string SystemDirectory()
        {
            try
            {
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (string.IsNullOrEmpty(windows))
                {
                    return string.Empty;
                }
                // A 32-bit process on 64-bit Windows is redirected from System32 to the 32-bit
                // copies. Sysnative reaches the native directory, so the wintrust.dll and
                // wintun.sys read are the ones the OS itself uses.
                bool sysnative = !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem;
                return Path.Combine(windows, sysnative ? "Sysnative" : "System32");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string ReadFileVersion(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return string.Empty;
                }
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                // The version is built from the numeric parts, so it is always four dotted
                // integers that ClassifyWintrust can split. A missing file gives empty, which
                // classifies as Unknown.
                return info.FileMajorPart.ToString(CultureInfo.InvariantCulture)
                    + "." + info.FileMinorPart.ToString(CultureInfo.InvariantCulture)
                    + "." + info.FileBuildPart.ToString(CultureInfo.InvariantCulture)
                    + "." + info.FilePrivatePart.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static FileFact ReadFile(string directory, string name)
        {
            var fact = new FileFact(name);
            try
            {
                if (string.IsNullOrEmpty(directory))
                {
                    return fact;
                }
                string path = Path.Combine(directory, name);
                var info = new FileInfo(path);
                if (!info.Exists)
                {
                    return fact;
                }
                fact.Exists = true;
                fact.Size = info.Length;
                fact.WriteUtc = info.LastWriteTimeUtc;
                fact.Version = ReadFileVersion(path);
            }
            catch (Exception)
            {
            }
            return fact;
        }

        private static long ReadFreeSpaceMb(string directory)
        {
            try
            {
                string root = string.IsNullOrEmpty(directory) ? null : Path.GetPathRoot(Path.GetFullPath(directory));
                if (string.IsNullOrEmpty(root))
                {
                    return -1;
                }
                var drive = new DriveInfo(root);
                // Bytes become whole MiB, rounded down: 5,368,709,120 bytes gives 5120. Any
                // failure, including a root that DriveInfo does not accept, gives -1, which prints
                // as ?.
                return drive.AvailableFreeSpace / (1024L * 1024L);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Looks for the KB under SOFTWARE\Microsoft\Updates\&lt;product&gt;, one
        /// or two levels deep, in the registry view of the OS bitness.
        /// </summary>
        private static bool ReadKbInstalled(string kb)
        {
            if (string.IsNullOrEmpty(kb))
            {
                return false;
            }
            try
            {
                // Using the view of the OS bitness makes a 32-bit process on 64-bit Windows read
                // the native hive rather than its redirected view.
                RegistryView view = Environment.Is64BitOperatingSystem
                    ? RegistryView.Registry64
                    : RegistryView.Registry32;
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    using (RegistryKey updates = hive.OpenSubKey(UpdatesKey))
                    {
                        if (updates == null)
                        {
                            return false;
                        }
                        // The KB may sit directly under a product key or one level further down.
                        // The first match at either depth ends the walk.
                        foreach (string team in updates.GetSubKeyNames())
                        {
                            using (RegistryKey teamKey = updates.OpenSubKey(team))
                            {
                                if (teamKey == null)
                                {
                                    continue;
                                }
                                using (RegistryKey direct = teamKey.OpenSubKey(kb))
                                {
                                    if (direct != null)
                                    {
                                        return true;
                                    }
                                }
                                foreach (string architecture in teamKey.GetSubKeyNames())
                                {
                                    using (RegistryKey architectureKey = teamKey.OpenSubKey(architecture))
                                    {
                                        if (architectureKey == null)
                                        {
                                            continue;
                                        }
                                        using (RegistryKey leaf = architectureKey.OpenSubKey(kb))
                                        {
                                            if (leaf != null)
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Unreadable hive: the caller falls back to the wintrust version only.
            }
            // A failed walk also returns false, so with Sha2KbChecked set the log prints kb=?
            // rather than yes.
            return false;
        }

        /// <summary>
        /// The .NET Framework 4.5+ Release DWORD; empty when the key or the
        /// value is missing or unreadable.
        /// </summary>
        private static string ReadNetRelease()
        {
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem
                    ? RegistryView.Registry64
                    : RegistryView.Registry32;
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    using (RegistryKey full = hive.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    {
                        if (full == null)
                        {
                            return string.Empty;
                        }
                        // Release is a DWORD, which the registry API returns as an int. Any other
                        // type is treated as missing.
                        object release = full.GetValue("Release");
                        return release is int
                            ? ((int)release).ToString(CultureInfo.InvariantCulture)
                            : string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The proxy capability result; None when the inspection fails.
        /// </summary>
        private static ProxyBlockReason ReadProxyAccess()
        {
            try
            {
                return ProxyCapability.Inspect();
            }
            catch (Exception)
            {
                return ProxyBlockReason.None;
            }
        }

        private static bool? ReadDllSearchFlags()
        {
            try
            {
                const string Kernel32 = "kernel32.dll";
                // GetModuleHandle, not LoadLibrary: kernel32 is always mapped.
                IntPtr module = GetModuleHandle(Kernel32);
                if (module == IntPtr.Zero)
                {
                    return null;
                }
                // A non-zero address means this kernel32 exports AddDllDirectory. A failure
                // anywhere gives null, never a confident false.
                return GetProcAddress(module, DllSearchProbeExport) != IntPtr.Zero;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// True when the Wintun service key or drivers\wintun.sys exists, false
        /// when a probe ran without finding either, null when neither could run.
        /// </summary>
        private static bool? ReadDriverInstalled()
        {
            // This flag is set once either probe has run and found nothing, and it turns the final
            // result from null into false.
            bool registryUnavailable = false;
            try
            {
                using (RegistryKey service = Registry.LocalMachine.OpenSubKey(WintunServiceKey))
                {
                    if (service != null)
                    {
                        return true;
                    }
                    // The key was readable but absent, which counts as a probe that ran.
                    registryUnavailable = true;
                }
            }
            catch (Exception)
            {
                // A broken hive must not mask the file probe below.
            }
            try
            {
                string system32 = SystemDirectory();
                if (!string.IsNullOrEmpty(system32))
                {
                    if (File.Exists(Path.Combine(system32, Path.Combine("drivers", "wintun.sys"))))
                    {
                        return true;
                    }
                    registryUnavailable = true;
                }
            }
            catch (Exception)
            {
                // Both probes failed to run: genuinely unknown.
            }
            // A find has already returned true above. This gives false when at least one probe ran
            // cleanly, and null when neither did.
            return registryUnavailable ? false : (bool?)null;
        }
    }
}
