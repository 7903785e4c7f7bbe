using System;
using System.Collections.Generic;
using System.IO;

namespace Sylevik.Core
{
    /// <summary>
    /// Cleans the server's list of applications whose traffic goes around the tunnel: bare
    /// executable names ("steam.exe"), lower case, each once.
    /// </summary>
    public static class BypassApps
    {
        public const int MaxApps = 100;
        public const int MaxNameLength = 64;

        /// <summary>
        /// Keeps valid names in order; rejected counts the names that are not a bare .exe name
        /// or do not fit under MaxApps. Repeats are dropped without being counted.
        /// </summary>
        public static IList<string> Clean(List<string> raw, out int rejected)
        {
            rejected = 0;
            List<string> apps = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            if (raw == null)
            {
                return apps;
            }
            foreach (string item in raw)
            {
                string name = (item ?? string.Empty).Trim().ToLowerInvariant();
                if (!IsExeName(name))
                {
                    rejected++;
                    continue;
                }
                if (!seen.Add(name))
                {
                    continue;
                }
                if (apps.Count >= MaxApps)
                {
                    rejected++;
                    continue;
                }
                apps.Add(name);
            }
            return apps;
        }

        private static bool IsExeName(string name)
        {
            // A path, a wildcard or a bare ".exe" would match more than the one program meant.
            if (name.Length <= 4 || name.Length > MaxNameLength || !name.EndsWith(".exe", StringComparison.Ordinal))
            {
                return false;
            }
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '*', '?', '/', '\\', ':', '<', '>', '"', '|' }) >= 0)
            {
                return false;
            }
            return name.Trim('.').Length == name.Length;
        }
    }
}
