using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Sylevik.Core
{
    /// <summary>
    /// The browsers' own extension pages and how to start a browser on one. Chromium browsers
    /// open their internal pages from the command line; the program is found through the App
    /// Paths registration Windows keeps for each browser.
    /// </summary>
    public static class BrowserExtensionsPage
    {
        // Slug, executable name, extension page address.
        private static readonly string[][] Browsers =
        {
            new[] { "chrome", "chrome.exe", "chrome://extensions/" },
            new[] { "edge", "msedge.exe", "edge://extensions/" },
            new[] { "yandex", "browser.exe", "browser://extensions/" },
            new[] { "opera", "opera.exe", "opera://extensions/" },
            new[] { "brave", "brave.exe", "brave://extensions/" },
            new[] { "firefox", "firefox.exe", "about:addons" },
        };

        /// <summary>
        /// The extension page, pointed at one extension where the browser allows it.
        /// </summary>
        internal static string AddressFor(string slug, string extensionId)
        {
            string[] row = Find(slug);
            if (row == null) return string.Empty;
            if (slug == "firefox" || string.IsNullOrEmpty(extensionId)) return row[2];
            return row[2] + "?id=" + extensionId;
        }

        /// <summary>
        /// The browser an extension page address belongs to, or null.
        /// </summary>
        public static string SlugFromAddress(string address)
        {
            if (string.IsNullOrEmpty(address)) return null;
            foreach (string[] row in Browsers)
            {
                string page = row[2];
                int colon = page.IndexOf(':');
                if (address.StartsWith(page.Substring(0, colon + 1), StringComparison.OrdinalIgnoreCase)) return row[0];
            }
            return null;
        }

        /// <summary>
        /// The address can be given to the browser's program: it is that browser's own page and
        /// the program is installed.
        /// </summary>
        public static bool OpensDirectly(string slug, string address)
        {
            return !string.IsNullOrEmpty(address) && SlugFromAddress(address) == slug && ExecutablePath(slug) != null;
        }

        /// <summary>
        /// The browser's program, or null when it is not installed.
        /// </summary>
        public static string ExecutablePath(string slug)
        {
            string[] row = Find(slug);
            if (row == null) return null;
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + row[1]))
                    {
                        string path = key == null ? null : (key.GetValue(null) as string);
                        if (string.IsNullOrEmpty(path)) continue;
                        path = path.Trim().Trim('"');
                        if (File.Exists(path)) return path;
                    }
                }
                catch (System.Security.SecurityException) { }
                catch (UnauthorizedAccessException) { }
            }
            return null;
        }

        /// <summary>
        /// Starts the browser in the profile, on the address when one is given. The desktop user
        /// starts it first, then this process; with no program found the list is empty.
        /// </summary>
        public static List<BrowserLaunch> AttemptsFor(string slug, string address, string profile)
        {
            var attempts = new List<BrowserLaunch>();
            string exe = ExecutablePath(slug);
            if (exe == null) return attempts;
            string args = string.Empty;
            if (!string.IsNullOrEmpty(profile))
                args = slug == "firefox" ? "-P \"" + profile + "\"" : "--profile-directory=\"" + profile + "\"";
            if (!string.IsNullOrEmpty(address)) args = (args + " \"" + address + "\"").Trim();
            attempts.Add(new BrowserLaunch(exe, args, false, true));
            attempts.Add(new BrowserLaunch(exe, args, false, false));
            return attempts;
        }

        private static string[] Find(string slug)
        {
            foreach (string[] row in Browsers)
                if (string.Equals(row[0], slug, StringComparison.OrdinalIgnoreCase)) return row;
            return null;
        }
    }
}
