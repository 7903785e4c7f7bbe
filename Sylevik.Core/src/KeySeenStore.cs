using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// When the current subscription key was first seen giving links. A key that fails right
    /// after it was issued points at the panel not having reached the nodes yet. Only a hash of
    /// the key is kept, in the program's data folder, so the age survives a restart.
    /// </summary>
    public static class KeySeenStore
    {
        private static readonly object Sync = new object();
        private static string _keyHash;
        private static DateTime _firstSeenUtc;
        private static bool _loaded;

        private static string FilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sylevik", "key-seen.txt");
            }
        }

        /// <summary>Notes that <paramref name="subUrl"/> gave links at <paramref name="nowUtc"/>; the
        /// first time of a key is kept, a new key starts again.</summary>
        public static void Note(string subUrl, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(subUrl)) return;
            string hash = HashOf(subUrl);
            lock (Sync)
            {
                Load();
                if (hash == _keyHash) return;
                _keyHash = hash;
                _firstSeenUtc = nowUtc.ToUniversalTime();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    AtomicFile.WriteAllText(FilePath, hash + " " + _firstSeenUtc.Ticks.ToString(CultureInfo.InvariantCulture), Encoding.ASCII);
                }
                catch (Exception)
                {
                    // Not saved: the age is still known until the program ends.
                }
            }
        }

        /// <summary>Seconds since the key was first seen; -1 when this key was never noted.</summary>
        public static int SecondsSince(string subUrl, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(subUrl)) return -1;
            string hash = HashOf(subUrl);
            lock (Sync)
            {
                Load();
                if (hash != _keyHash) return -1;
                double s = (nowUtc.ToUniversalTime() - _firstSeenUtc).TotalSeconds;
                if (s <= 0) return 0;
                return s >= int.MaxValue ? int.MaxValue : (int)s;
            }
        }

        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                string[] parts = File.ReadAllText(FilePath).Trim().Split(' ');
                long ticks;
                if (parts.Length == 2 && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)
                    && ticks > 0 && ticks <= DateTime.MaxValue.Ticks)
                {
                    _keyHash = parts[0];
                    _firstSeenUtc = new DateTime(ticks, DateTimeKind.Utc);
                }
            }
            catch (Exception)
            {
                // No file yet, or unreadable: no key is known.
            }
        }

        private static string HashOf(string subUrl)
        {
            return DeviceId.Hash("sylevik-key-seen|" + subUrl.Trim());
        }
    }
}
