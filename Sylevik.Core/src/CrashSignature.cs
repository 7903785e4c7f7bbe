using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Sylevik.Core
{
    /// <summary>
    /// A stable short signature of a core crash from its log tail: the panic line with addresses
    /// and numbers blanked, plus the first frames of the crashing goroutine. Two crashes of the
    /// same fault give the same signature, whatever the addresses.
    /// </summary>
    public static class CrashSignature
    {
        public const int MaxLength = 240;
        public const int Frames = 3;
        private static readonly Regex Hex = new Regex(@"0x[0-9a-fA-F]+", RegexOptions.Compiled);
        private static readonly Regex Number = new Regex(@"\b\d+\b", RegexOptions.Compiled);
        private static readonly Regex Frame = new Regex(@"^([\w./*()\-\[\]]+)\(.*\)$", RegexOptions.Compiled);

        /// <summary>Null when the tail holds no panic or fatal error.</summary>
        public static string Build(string tail)
        {
            if (string.IsNullOrEmpty(tail)) return null;
            string[] lines = tail.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int start = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("panic:", StringComparison.Ordinal) || t.StartsWith("fatal error:", StringComparison.Ordinal))
                {
                    start = i;
                    break;
                }
            }
            if (start < 0) return null;
            StringBuilder sb = new StringBuilder(Normalize(lines[start].Trim()));
            List<string> frames = new List<string>();
            bool inStack = false;
            for (int i = start + 1; i < lines.Length && frames.Count < Frames; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("goroutine ", StringComparison.Ordinal)) { inStack = true; continue; }
                if (!inStack) continue;
                Match m = Frame.Match(t);
                if (m.Success) frames.Add(m.Groups[1].Value);
            }
            foreach (string f in frames) sb.Append(" | ").Append(f);
            string signature = sb.ToString();
            return signature.Length > MaxLength ? signature.Substring(0, MaxLength) : signature;
        }

        private static string Normalize(string line)
        {
            return Number.Replace(Hex.Replace(line, "0x?"), "N");
        }
    }
}
