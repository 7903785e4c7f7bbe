using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>Counts presses per quest button in one settings string, <c>slug:n,slug:n</c>.</summary>
    public static class QuestClickCounter
    {
        /// <summary>Adds one press of <paramref name="slug"/> to <paramref name="clicks"/> and returns
        /// its new count. Unreadable entries of the string are dropped.</summary>
        public static int Bump(ref string clicks, string slug)
        {
            List<KeyValuePair<string, int>> counts = new List<KeyValuePair<string, int>>();
            foreach (string entry in (clicks ?? string.Empty).Split(','))
            {
                int colon = entry.LastIndexOf(':');
                int n;
                if (colon <= 0 || !int.TryParse(entry.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out n)) continue;
                counts.Add(new KeyValuePair<string, int>(entry.Substring(0, colon), n));
            }
            string key = Clean(slug);
            int count = 1;
            int at = counts.FindIndex(p => p.Key == key);
            if (at >= 0)
            {
                count = counts[at].Value == int.MaxValue ? int.MaxValue : counts[at].Value + 1;
                counts[at] = new KeyValuePair<string, int>(key, count);
            }
            else counts.Add(new KeyValuePair<string, int>(key, count));

            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, int> pair in counts)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(pair.Key).Append(':').Append(pair.Value.ToString(CultureInfo.InvariantCulture));
            }
            clicks = sb.ToString();
            return count;
        }

        /// <summary>The separators of the string cannot be part of a slug.</summary>
        private static string Clean(string slug)
        {
            string s = (slug ?? string.Empty).Replace(',', '_').Replace(':', '_');
            return s.Length == 0 ? "_" : s;
        }
    }
}
