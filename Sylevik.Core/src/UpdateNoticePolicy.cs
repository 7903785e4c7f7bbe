using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Version rules of the update notice: what counts as newer (dotted numbers, compared part by
    /// part; anything unreadable is never newer), which noticed version to keep, and when a
    /// mandatory update installs without asking.
    /// </summary>
    public static class UpdateNoticePolicy
    {
        public static bool IsNewerSafe(string current, string candidate)
        {
            int[] a = Parse(current);
            int[] b = Parse(candidate);
            return a != null && b != null && Compare(b, a) > 0;
        }

        public static UpdateCheckOutcome Classify(string current, string manifestVersion)
        {
            if (Parse(manifestVersion) == null) return UpdateCheckOutcome.NoManifest;
            return IsNewerSafe(current, manifestVersion) ? UpdateCheckOutcome.Available : UpdateCheckOutcome.UpToDate;
        }

        /// <summary>A remembered version is still worth the badge while it is newer than the running one.</summary>
        public static bool ShouldShow(string current, string seenVersion)
        {
            return !string.IsNullOrWhiteSpace(seenVersion) && IsNewerSafe(current, seenVersion.Trim());
        }

        /// <summary>The version to remember: the newest of the two that is newer than the running one, else null.</summary>
        public static string Merge(string current, string noticed, string candidate)
        {
            bool noticedOk = ShouldShow(current, noticed);
            bool candidateOk = ShouldShow(current, candidate);
            if (!candidateOk) return noticedOk ? noticed.Trim() : null;
            if (!noticedOk) return candidate.Trim();
            return IsNewerSafe(noticed.Trim(), candidate.Trim()) ? candidate.Trim() : noticed.Trim();
        }

        /// <summary>
        /// A mandatory update installs without a question at start, and later only while no VPN
        /// session is up, so a working connection is never cut unasked.
        /// </summary>
        public static bool ShouldInstallMandatory(bool mandatory, string source, bool connected)
        {
            if (!mandatory) return false;
            if (string.Equals(source, "manual", StringComparison.Ordinal)) return false;
            return string.Equals(source, "startup", StringComparison.Ordinal) || !connected;
        }

        // "1.4.132" → {1, 4, 132}; null for empty, non-numeric or more than four parts. A suffix
        // after '-' or '+' (a pre-release tag) is ignored.
        private static int[] Parse(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return null;
            string v = version.Trim();
            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase)) v = v.Substring(1);
            int cut = v.IndexOfAny(new[] { '-', '+' });
            if (cut >= 0) v = v.Substring(0, cut);
            string[] parts = v.Split('.');
            if (parts.Length == 0 || parts.Length > 4) return null;
            int[] numbers = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return null;
            return numbers;
        }

        private static int Compare(int[] a, int[] b)
        {
            // Missing parts count as 0, so 1.4 equals 1.4.0.
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? a[i] : 0;
                int y = i < b.Length ? b[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }
    }
}
