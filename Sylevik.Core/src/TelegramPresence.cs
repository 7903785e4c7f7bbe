using System;
using System.IO;
using Microsoft.Win32;

namespace Sylevik.Core
{
    /// <summary>
    /// Whether Telegram Desktop is on this machine, and how that was found out: its tg:// link
    /// handler, its install folder, nothing, or the preview. The finding is remembered as one word.
    /// </summary>
    public sealed class TelegramPresence
    {
        public enum SourceKind
        {
            None,
            Protocol,
            Folder,
            Preview,
        }

        /// <summary>
        /// Private, so a result comes only from Detect, ForPreview or FromRemembered.
        /// </summary>
        private TelegramPresence(SourceKind source)
        {
            Source = source;
        }

        public SourceKind Source { get; private set; }
        /// <summary>
        /// Every source except None counts as installed, Preview included.
        /// </summary>
        public bool Installed { get { return Source != SourceKind.None; } }

        public static TelegramPresence ForPreview()
        {
            return new TelegramPresence(SourceKind.Preview);
        }

        /// <summary>Looks for the tg:// handler first, then the usual install folders. Never throws.</summary>
        public static TelegramPresence Detect()
        {
            try
            {
                // The per-user class key is checked first, then the merged ClassesRoot view.
                if (HasProtocolHandler(Registry.CurrentUser, @"Software\Classes\tg")
                    || HasProtocolHandler(Registry.ClassesRoot, "tg"))
                    return new TelegramPresence(SourceKind.Protocol);
            }
            catch (Exception) { }
            try
            {
                string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The two folders tried are Telegram Desktop under roaming app data and
                // Programs\Telegram Desktop under local app data.
                string[] candidates =
                {
                    Path.Combine(Path.Combine(roaming, "Telegram Desktop"), "Telegram.exe"),
                    Path.Combine(Path.Combine(Path.Combine(local, "Programs"), "Telegram Desktop"), "Telegram.exe"),
                };
                foreach (string path in candidates)
                    if (!string.IsNullOrEmpty(path) && File.Exists(path)) return new TelegramPresence(SourceKind.Folder);
            }
            catch (Exception) { }
            return new TelegramPresence(SourceKind.None);
        }

        /// <summary>The remembered finding; null when nothing (or nothing readable) was remembered.</summary>
        public static TelegramPresence FromRemembered(string word)
        {
            switch (word)
            {
                case "none": return new TelegramPresence(SourceKind.None);
                case "protocol": return new TelegramPresence(SourceKind.Protocol);
                case "folder": return new TelegramPresence(SourceKind.Folder);
                default: return null;
            }
        }

        public static string SourceWord(SourceKind source)
        {
            switch (source)
            {
                case SourceKind.Protocol: return "protocol";
                case SourceKind.Folder: return "folder";
                case SourceKind.Preview: return "preview";
                default: return "none";
            }
        }

        /// <summary>
        /// Writes, for example, "telegram_presence installed=1 source=folder changed=1"; a null
        /// presence gives "telegram_presence unknown".
        /// </summary>
        public static string LogLine(TelegramPresence presence, bool changed)
        {
            if (presence == null) return "telegram_presence unknown";
            return "telegram_presence installed=" + (presence.Installed ? "1" : "0")
                + " source=" + SourceWord(presence.Source) + (changed ? " changed=1" : string.Empty);
        }

        /// <summary>
        /// A handler counts only when the key's default value under shell\open\command is a
        /// non-empty string. A missing key gives false.
        /// </summary>
        private static bool HasProtocolHandler(RegistryKey root, string path)
        {
            using (RegistryKey key = root.OpenSubKey(path + @"\shell\open\command"))
            {
                object command = key == null ? null : key.GetValue(null);
                return command is string && ((string)command).Length > 0;
            }
        }
    }
}
