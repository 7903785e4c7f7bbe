using System;
using Microsoft.Win32;

namespace Sylevik.Core
{
    /// <summary>
    /// The user's default browser, from the https association Windows records for the user.
    /// </summary>
    public static class DefaultBrowser
    {
        private const string ChoiceKey = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice";

        /// <summary>
        /// "chrome", "edge", "firefox", "yandex", "opera", "brave", "ie"; "other" for a browser
        /// not known here and "none" when no choice is recorded.
        /// </summary>
        public static string Kind()
        {
            string progId;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ChoiceKey))
                    progId = key == null ? null : key.GetValue("ProgId") as string;
            }
            catch (Exception) { progId = null; }
            return KindOf(progId);
        }

        private static string KindOf(string progId)
        {
            if (string.IsNullOrEmpty(progId)) return "none";
            string id = progId.ToLowerInvariant();
            if (id.StartsWith("chromehtml", StringComparison.Ordinal)) return "chrome";
            if (id.StartsWith("msedgehtm", StringComparison.Ordinal) || id.StartsWith("appxq0fevzme2pys62n3e0fbqa7peapykr8v", StringComparison.Ordinal)) return "edge";
            if (id.StartsWith("firefoxurl", StringComparison.Ordinal)) return "firefox";
            if (id.StartsWith("yandexhtml", StringComparison.Ordinal)) return "yandex";
            if (id.StartsWith("opera", StringComparison.Ordinal)) return "opera";
            if (id.StartsWith("bravehtml", StringComparison.Ordinal)) return "brave";
            if (id.StartsWith("ie.", StringComparison.Ordinal)) return "ie";
            return "other";
        }
    }
}
