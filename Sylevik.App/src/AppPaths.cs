/*
 * Builds per-user paths under LocalApplicationData\Sylevik and its logs folder, creating the
 * folders each time a path is read. The core executable path is taken from the application's own
 * folder instead.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Sylevik.App
{
    internal static class AppPaths
    {
        public static string DataDir
        {
            get
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Sylevik");
                // Creation runs on every read and its errors are swallowed, so the path is
                // returned even when the folder could not be made, and later file access there
                // fails instead.
                EnsureDirectory(dir);
                return dir;
            }
        }

        public static string LogsDir
        {
            get
            {
                string dir = Path.Combine(DataDir, "logs");
                EnsureDirectory(dir);
                return dir;
            }
        }

        private static void EnsureDirectory(string dir)
        {
            try { Directory.CreateDirectory(dir); }
            catch (Exception) { }
        }

        public static string AppLogPath { get { return Path.Combine(LogsDir, "sylevik.log"); } }
        public static string CoreLogPath { get { return Path.Combine(LogsDir, "sylevik-core.log"); } }
        public static string TunLogPath { get { return Path.Combine(LogsDir, "sylevik-tun.log"); } }
        public static string ConfigPath { get { return Path.Combine(DataDir, "config.json"); } }

        /// <summary>
        /// This path is not under DataDir and no folder is created for it.
        /// </summary>
        public static string CoreExePath { get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "sylevik-core7.exe"); } }
    }
}
