using System;
using System.Globalization;
using Microsoft.Win32;

namespace Sylevik.Core
{
    /// <summary>
    /// The Windows version as the program reports it. <see cref="Environment.OSVersion"/> is not
    /// used on Windows because without a manifest it reports 6.2 on Windows 8.1 and later; the
    /// registry key of the running system is read instead.
    /// </summary>
    public static class OsVersion
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// <c>major.minor.build</c>, a space and the system architecture, e.g. <c>10.0.19045 x64</c>
        /// (the <c>X-Ion-OS</c> header). Empty when the version cannot be determined, including
        /// on a system that is not Windows.
        /// </summary>
        public static string Header()
        {
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return string.Empty;
                Version v = WindowsVersion();
                if (v == null) return string.Empty;
                return v.Major.ToString(CultureInfo.InvariantCulture) + "."
                    + v.Minor.ToString(CultureInfo.InvariantCulture) + "."
                    + v.Build.ToString(CultureInfo.InvariantCulture) + " "
                    + (Environment.Is64BitOperatingSystem ? "x64" : "x86");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>A readable name, e.g. <c>Windows 10 Pro 22H2 (19045)</c>; never null.</summary>
        public static string Description()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey))
                    {
                        string product = key == null ? null : key.GetValue("ProductName") as string;
                        if (!string.IsNullOrEmpty(product))
                        {
                            Version v = WindowsVersion();
                            // Windows 11 still names itself "Windows 10" in ProductName; its builds start at 22000.
                            if (v != null && v.Major == 10 && v.Build >= 22000 && product.StartsWith("Windows 10", StringComparison.Ordinal))
                                product = "Windows 11" + product.Substring("Windows 10".Length);
                            string display = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string;
                            string text = product;
                            if (!string.IsNullOrEmpty(display)) text += " " + display;
                            if (v != null) text += " (" + v.Build.ToString(CultureInfo.InvariantCulture) + ")";
                            return text;
                        }
                    }
                }
                return Environment.OSVersion.VersionString ?? string.Empty;
            }
            catch (Exception)
            {
                return Environment.OSVersion.VersionString ?? string.Empty;
            }
        }

        private static Version WindowsVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey))
            {
                if (key != null)
                {
                    // Windows 10 and later carry the numbers; older systems only "6.1" and the build.
                    object major = key.GetValue("CurrentMajorVersionNumber");
                    object minor = key.GetValue("CurrentMinorVersionNumber");
                    string build = key.GetValue("CurrentBuildNumber") as string ?? key.GetValue("CurrentBuild") as string;
                    int b;
                    if (build != null && int.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out b))
                    {
                        if (major is int && minor is int) return new Version((int)major, (int)minor, b);
                        Version old;
                        string current = key.GetValue("CurrentVersion") as string;
                        if (current != null && Version.TryParse(current, out old)) return new Version(old.Major, old.Minor, b);
                    }
                }
            }
            Version env = Environment.OSVersion.Version;
            return env.Build >= 0 ? new Version(env.Major, env.Minor, env.Build) : null;
        }
    }
}
