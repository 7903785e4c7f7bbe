using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Sylevik.Core
{
    /// <summary>
    /// Starts a program as the signed-in desktop user. When this process runs elevated (as the
    /// installer or a repair may start it), a browser it starts directly would run elevated too;
    /// Windows' runas with the basic-user trust level starts it without the administrator part
    /// of the token. Explorer hands its work to the running shell, so it is started directly.
    /// </summary>
    public static class UserProcessLaunch
    {
        private const string BasicUserTrustLevel = "0x20000";

        public static bool StartAsDesktopUser(string fileName, string arguments, out string failure)
        {
            failure = null;
            if (string.IsNullOrEmpty(fileName)) { failure = "no_file"; return false; }
            try
            {
                ProcessStartInfo info;
                bool explorer = string.Equals(Path.GetFileName(fileName), "explorer.exe", StringComparison.OrdinalIgnoreCase);
                if (!EnvironmentReport.IsElevated() || explorer)
                    info = new ProcessStartInfo(fileName, arguments ?? string.Empty) { UseShellExecute = false };
                else
                    info = new ProcessStartInfo("runas.exe", "/trustlevel:" + BasicUserTrustLevel + " \""
                        + CommandLine(fileName, arguments).Replace("\"", "\\\"") + "\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                using (Process p = Process.Start(info))
                {
                    if (p == null) { failure = "not_started"; return false; }
                }
                return true;
            }
            catch (Win32Exception ex)
            {
                failure = "win32=" + ex.NativeErrorCode.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            catch (InvalidOperationException ex)
            {
                failure = ex.GetType().Name;
                return false;
            }
        }

        private static string CommandLine(string fileName, string arguments)
        {
            string quoted = "\"" + fileName + "\"";
            return string.IsNullOrEmpty(arguments) ? quoted : quoted + " " + arguments;
        }
    }
}
