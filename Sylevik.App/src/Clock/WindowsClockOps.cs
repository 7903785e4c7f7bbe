using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;

namespace Sylevik.App.Clock
{
    /// <summary>
    /// The clock operations on Windows: the time service through <c>sc.exe</c> and <c>w32tm.exe</c>,
    /// the network time from the Date header of our own server (over plain HTTP, since a wrong clock
    /// fails every certificate check), and setting the clock with SetSystemTime. A tool or call that
    /// is missing or refused answers false (or MinValue), never an exception.
    /// </summary>
    public sealed class WindowsClockOps : ISystemClockOps
    {
        public const string TimeSource = "http://backend.example/health";
        private const int ToolTimeoutMs = 20000;
        private const int ServiceAlreadyRunning = 1056;

        [StructLayout(LayoutKind.Sequential)]
        private struct SystemTime
        {
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetSystemTime(ref SystemTime time);

        public DateTime NowUtc()
        {
            return DateTime.UtcNow;
        }

        public bool EnableTimeService()
        {
            if (RunTool("sc.exe", "config w32time start= auto") != 0) return false;
            int started = RunTool("sc.exe", "start w32time");
            return started == 0 || started == ServiceAlreadyRunning;
        }

        public bool ResyncWithTimeService()
        {
            return RunTool("w32tm.exe", "/resync /force") == 0;
        }

        public DateTime FetchNetworkTimeUtc()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(TimeSource);
                request.Method = "GET";
                request.Timeout = 10000;
                request.AllowAutoRedirect = false;
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException ex) when (ex.Response is HttpWebResponse) { response = (HttpWebResponse)ex.Response; }
                using (response)
                {
                    // Any answer carries the server's time, a redirect or an error page as well.
                    DateTime date;
                    return DateTime.TryParseExact(response.Headers["Date"], "r", CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date)
                        ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : DateTime.MinValue;
                }
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        public bool SetSystemTimeUtc(DateTime utc)
        {
            SystemTime time = new SystemTime
            {
                Year = (ushort)utc.Year, Month = (ushort)utc.Month, DayOfWeek = (ushort)utc.DayOfWeek, Day = (ushort)utc.Day,
                Hour = (ushort)utc.Hour, Minute = (ushort)utc.Minute, Second = (ushort)utc.Second, Milliseconds = (ushort)utc.Millisecond
            };
            try
            {
                // Needs the right to change the system time; without it Windows refuses.
                return SetSystemTime(ref time);
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                return false;
            }
        }

        /// <summary>The tool's exit code; -1 when it could not be run or did not finish.</summary>
        private static int RunTool(string file, string arguments)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true };
                using (Process process = Process.Start(info))
                {
                    if (!process.WaitForExit(ToolTimeoutMs))
                    {
                        try { process.Kill(); }
                        catch (InvalidOperationException) { }
                        return -1;
                    }
                    return process.ExitCode;
                }
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                return -1;
            }
        }
    }
}
