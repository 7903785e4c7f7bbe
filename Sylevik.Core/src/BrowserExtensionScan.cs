using System;
using System.Collections.Generic;
using System.IO;

namespace Sylevik.Core
{
    /// <summary>
    /// Reads the installed browsers' profiles for extensions that can take the proxy. Chromium
    /// browsers keep extension settings in each profile's Preferences and Secure Preferences;
    /// Firefox keeps them in extensions.json and extension-settings.json. Only files are read.
    /// </summary>
    public static class BrowserExtensionScan
    {
        /// <summary>
        /// What one scan found over every browser and profile.
        /// </summary>
        public sealed class Result
        {
            public Result()
            {
                Findings = new List<BrowserExtensionFinding>();
                Unread = new List<string>();
            }

            public int Browsers { get; internal set; }

            public int ProfilesSeen { get; internal set; }

            public int ProfilesFailed { get; internal set; }

            public int ElapsedMs { get; internal set; }

            public List<BrowserExtensionFinding> Findings { get; private set; }

            /// <summary>
            /// Profiles that could not be read, as "browser/profile".
            /// </summary>
            public List<string> Unread { get; private set; }
        }

        // Chromium browsers: slug and user data folder under the local application data.
        private static readonly string[][] Chromium =
        {
            new[] { "chrome", @"Google\Chrome\User Data" },
            new[] { "edge", @"Microsoft\Edge\User Data" },
            new[] { "yandex", @"Yandex\YandexBrowser\User Data" },
            new[] { "brave", @"BraveSoftware\Brave-Browser\User Data" },
        };

        public static Result Read()
        {
            int started = Environment.TickCount;
            var result = new Result();
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            foreach (string[] browser in Chromium)
            {
                string root = Path.Combine(local, browser[1]);
                if (!Directory.Exists(root)) continue;
                result.Browsers++;
                foreach (string dir in Directory.GetDirectories(root))
                {
                    string profile = Path.GetFileName(dir);
                    if (profile != "Default" && !profile.StartsWith("Profile ", StringComparison.Ordinal)) continue;
                    ReadChromiumProfile(result, browser[0], profile, dir);
                }
            }
            // Opera keeps a single profile in its roaming folder.
            string opera = Path.Combine(roaming, @"Opera Software\Opera Stable");
            if (Directory.Exists(opera))
            {
                result.Browsers++;
                ReadChromiumProfile(result, "opera", "Default", opera);
            }
            string firefox = Path.Combine(roaming, @"Mozilla\Firefox\Profiles");
            if (Directory.Exists(firefox))
            {
                result.Browsers++;
                foreach (string dir in Directory.GetDirectories(firefox))
                    ReadFirefoxProfile(result, Path.GetFileName(dir), dir);
            }
            result.ElapsedMs = Math.Max(0, Environment.TickCount - started);
            return result;
        }

        private static void ReadChromiumProfile(Result result, string browser, string profile, string dir)
        {
            string prefs = Path.Combine(dir, "Preferences");
            if (!File.Exists(prefs)) return;
            result.ProfilesSeen++;
            try
            {
                string secure = Path.Combine(dir, "Secure Preferences");
                result.Findings.AddRange(ParseChromium(browser, profile, ReadShared(prefs),
                    File.Exists(secure) ? ReadShared(secure) : null));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException)
            {
                result.ProfilesFailed++;
                result.Unread.Add(browser + "/" + profile);
            }
        }

        private static void ReadFirefoxProfile(Result result, string profile, string dir)
        {
            string addons = Path.Combine(dir, "extensions.json");
            if (!File.Exists(addons)) return;
            result.ProfilesSeen++;
            try
            {
                string settings = Path.Combine(dir, "extension-settings.json");
                result.Findings.AddRange(ParseFirefox(profile, ReadShared(addons),
                    File.Exists(settings) ? ReadShared(settings) : null));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException)
            {
                result.ProfilesFailed++;
                result.Unread.Add("firefox/" + profile);
            }
        }

        /// <summary>
        /// The browser holds these files open while it runs, so they are read with sharing.
        /// </summary>
        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Extensions of one Chromium profile that ask for the proxy permission or control the
        /// proxy setting. Both preference files may carry "extensions.settings"; an extension's
        /// "preferences" holding "proxy" means it controls the proxy now.
        /// </summary>
        internal static List<BrowserExtensionFinding> ParseChromium(string browser, string profile,
            string preferences, string securePreferences)
        {
            var found = new Dictionary<string, BrowserExtensionFinding>(StringComparer.Ordinal);
            foreach (string text in new[] { preferences, securePreferences })
            {
                if (string.IsNullOrEmpty(text)) continue;
                Dictionary<string, object> root = Json.ParseObject(text);
                Dictionary<string, object> settings = Json.GetObject(Json.GetObject(root, "extensions"), "settings");
                if (settings == null) continue;
                foreach (KeyValuePair<string, object> pair in settings)
                {
                    var ext = pair.Value as Dictionary<string, object>;
                    if (ext == null) continue;
                    Dictionary<string, object> manifest = Json.GetObject(ext, "manifest");
                    bool declares = HasString(manifest == null ? null : Member(manifest, "permissions"), "proxy");
                    bool holds = HasKey(Json.GetObject(ext, "preferences"), "proxy")
                        || HasKey(Json.GetObject(ext, "regular_only_preferences"), "proxy");
                    if (!declares && !holds) continue;
                    BrowserExtensionFinding f;
                    if (!found.TryGetValue(pair.Key, out f))
                    {
                        f = new BrowserExtensionFinding { Browser = browser, Id = pair.Key, Profile = profile };
                        found[pair.Key] = f;
                    }
                    f.DeclaresProxy |= declares;
                    f.HoldsProxy |= holds;
                    if (manifest != null)
                    {
                        f.Name = f.Name ?? Json.GetString(manifest, "name");
                        Dictionary<string, object> action = Json.GetObject(manifest, "action") ?? Json.GetObject(manifest, "browser_action");
                        f.Popup = f.Popup ?? Json.GetString(action, "default_popup");
                    }
                    f.Enabled = IsChromiumEnabled(ext);
                }
            }
            return new List<BrowserExtensionFinding>(found.Values);
        }

        /// <summary>
        /// Extensions of one Firefox profile with the proxy permission; the first enabled entry of
        /// the proxy setting's precedence list holds the proxy.
        /// </summary>
        internal static List<BrowserExtensionFinding> ParseFirefox(string profile, string extensionsJson, string settingsJson)
        {
            string holder = null;
            if (!string.IsNullOrEmpty(settingsJson))
            {
                Dictionary<string, object> proxy = Json.GetObject(Json.GetObject(Json.ParseObject(settingsJson), "prefs"), "proxy.settings");
                var list = proxy == null ? null : Member(proxy, "precedenceList") as List<object>;
                if (list != null)
                {
                    foreach (object item in list)
                    {
                        var entry = item as Dictionary<string, object>;
                        if (entry == null || !Json.GetBool(entry, "enabled", false)) continue;
                        holder = Json.GetString(entry, "id");
                        break;
                    }
                }
            }
            var found = new List<BrowserExtensionFinding>();
            var addons = Member(Json.ParseObject(extensionsJson), "addons") as List<object>;
            if (addons == null) return found;
            foreach (object item in addons)
            {
                var addon = item as Dictionary<string, object>;
                if (addon == null) continue;
                string id = Json.GetString(addon, "id");
                Dictionary<string, object> permissions = Json.GetObject(addon, "userPermissions");
                bool declares = HasString(permissions == null ? null : Member(permissions, "permissions"), "proxy");
                bool holds = id != null && id == holder;
                if (!declares && !holds) continue;
                found.Add(new BrowserExtensionFinding
                {
                    Browser = "firefox",
                    Id = id,
                    Name = Json.GetString(Json.GetObject(addon, "defaultLocale"), "name"),
                    Enabled = Json.GetBool(addon, "active", false) && !Json.GetBool(addon, "userDisabled", false),
                    DeclaresProxy = declares,
                    HoldsProxy = holds,
                    Profile = profile,
                });
            }
            return found;
        }

        private static bool IsChromiumEnabled(Dictionary<string, object> ext)
        {
            // Newer versions drop "state" and list disable reasons instead.
            var reasons = Member(ext, "disable_reasons");
            if (reasons is List<object>) return ((List<object>)reasons).Count == 0;
            if (reasons is double) return (double)reasons == 0;
            return Json.GetInt(ext, "state", 1) == 1;
        }

        private static object Member(Dictionary<string, object> obj, string key)
        {
            object value;
            return obj != null && obj.TryGetValue(key, out value) ? value : null;
        }

        private static bool HasString(object list, string value)
        {
            var items = list as List<object>;
            if (items == null) return false;
            foreach (object item in items)
                if (item is string && string.Equals((string)item, value, StringComparison.Ordinal)) return true;
            return false;
        }

        private static bool HasKey(Dictionary<string, object> obj, string key)
        {
            return obj != null && obj.ContainsKey(key);
        }
    }
}
