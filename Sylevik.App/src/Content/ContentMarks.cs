/*
 * Keeps the read and hidden marks of notice cards as a JSON array of strings, oldest first. Each
 * key is the card's mark key with a two-character prefix, "r:" for read or "h:" for hidden. Mark
 * loads the list, appends a new key, prunes it against the live cards when given, and saves the
 * newest MaxMarks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Sylevik.Core;

namespace Sylevik.App.Content
{
    // The read and hidden marks of notice cards, kept on this machine (content/marks.json) in the
    // order they were made. Marks of cards the store no longer holds are pruned.
    public static class ContentMarks
    {
        public const string FileName = "marks.json";
        public const int MaxMarks = 500;
        private static readonly object Sync = new object();

        /// <summary>
        /// Prune strips this two-character prefix to find the card's mark key.
        /// </summary>
        public static string ReadKey(string markKey)
        {
            return "r:" + markKey;
        }

        public static string HiddenKey(string markKey)
        {
            return "h:" + markKey;
        }

        public static HashSet<string> Load()
        {
            return new HashSet<string>(LoadOrdered(), StringComparer.Ordinal);
        }

        // An unreadable file reads as no marks.
        public static List<string> LoadOrdered()
        {
            List<string> keys = new List<string>();
            lock (Sync)
            {
                try
                {
                    string path = FilePath();
                    // A missing file yields an empty list, as a first run has no marks.
                    if (!File.Exists(path)) return keys;
                    List<object> items = Json.Parse(File.ReadAllText(path, Encoding.UTF8)) as List<object>;
                    if (items == null) return keys;
                    foreach (object item in items)
                    {
                        string key = item as string;
                        // Non-string, empty and repeated entries are dropped, and the first
                        // occurrence keeps its place.
                        if (!string.IsNullOrEmpty(key) && !keys.Contains(key)) keys.Add(key);
                    }
                }
                catch (Exception) { }
            }
            return keys;
        }

        public static void Save(List<string> keys)
        {
            List<object> items = new List<object>();
            if (keys != null)
            {
                // Only the newest MaxMarks keys are written; with 520 keys, from is 20, so entries
                // 20 to 519 are kept.
                int from = Math.Max(0, keys.Count - MaxMarks);
                for (int i = from; i < keys.Count; i++) items.Add(keys[i]);
            }
            lock (Sync)
            {
                // A failed write leaves the file as it was and raises nothing.
                try { AtomicFile.WriteAllText(FilePath(), Json.Serialize(items), new UTF8Encoding(false)); }
                catch (Exception) { }
            }
        }

        // Adds one mark and saves, pruned against the live cards when they are known.
        public static void Mark(string key, List<string> liveMarkKeys)
        {
            if (string.IsNullOrEmpty(key)) return;
            List<string> keys = LoadOrdered();
            if (!keys.Contains(key)) keys.Add(key);
            // A null liveMarkKeys means the live cards are not known yet, so nothing is pruned.
            Save(liveMarkKeys == null ? keys : Prune(keys, liveMarkKeys));
        }

        // Keeps the marks (in order) whose card is still live.
        public static List<string> Prune(List<string> keys, List<string> liveMarkKeys)
        {
            HashSet<string> live = new HashSet<string>(liveMarkKeys ?? new List<string>(), StringComparer.Ordinal);
            List<string> kept = new List<string>();
            foreach (string key in keys ?? new List<string>())
            {
                // "h:promo#3" becomes "promo#3"; a key of two characters or fewer is compared
                // whole.
                string markKey = key.Length > 2 ? key.Substring(2) : key;
                if (live.Contains(markKey)) kept.Add(key);
            }
            return kept;
        }

        private static string FilePath()
        {
            return Path.Combine(ContentCache.Dir, FileName);
        }
    }
}
