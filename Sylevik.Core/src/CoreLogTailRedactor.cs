/*
 * Shrinks and masks text taken from the end of a core process log. Redact drops whole lines
 * matching the per-connection or DNS patterns and rejoins the rest. RedactTail runs Redact and
 * then keeps only the last part of the result, starting on a line boundary where it can. Anonymize
 * is a separate pass that blanks user folder names and public-looking IP addresses. It leaves
 * private, loopback, link-local and time-like values alone.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Sylevik.Core
{
    public static class CoreLogTailRedactor
    {
        private static readonly Regex UserPath = new Regex(
            @"([a-zA-Z]:\\Users\\)[^\\\r\n]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The lookarounds refuse a match next to another digit or dot, so a run such as 1.2.3.4.5
        /// is left whole; each octet is captured for IsPrivateV4.
        /// </summary>
        private static readonly Regex Ipv4 = new Regex(
            @"(?<![\d.])(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})(?![\d.])",
            RegexOptions.Compiled);

        /// <summary>
        /// Groups may be empty, so "::" and clock times such as 12:34:56 also match; IsLocalV6 and
        /// LooksLikeTime sort those out.
        /// </summary>
        private static readonly Regex Ipv6 = new Regex(
            @"(?<![:\w])(?:[0-9a-fA-F]{0,4}:){2,7}[0-9a-fA-F]{0,4}(?![:\w])",
            RegexOptions.Compiled);

        /// <summary>
        /// Needs an optional date-time stamp, an [Info] or [Debug] level, then a bracketed number;
        /// Warning and Error lines with a number are not matched and survive Redact.
        /// </summary>
        private static readonly Regex PerConnectionInfo = new Regex(
            @"^\s*(?:\d{4}/\d{2}/\d{2}[ T]\d{2}:\d{2}:\d{2}(?:\.\d+)?\s+)?\[(?:Info|Debug)\]\s+\[\d+\]",
            RegexOptions.Compiled);

        private static readonly Regex DnsNameLine = new Regex(
            @"^\s*(?:\d{4}/\d{2}/\d{2}[ T]\d{2}:\d{2}:\d{2}(?:\.\d+)?\s+)?\[(?:Debug|Info|Warning|Error)\]\s.*?(?:\bapp/dns:|:\s+resolve ip for\s)",
            RegexOptions.Compiled);

        private const string DnsModuleMarker = "app/dns:";

        private const string ResolveIpMarker = "resolve ip for ";

        public static string Redact(string tail)
        {
            if (string.IsNullOrEmpty(tail))
            {
                return tail;
            }

            // Fast path: when none of the markers occur, the tail is returned unchanged with no
            // splitting or regex work.
            if (tail.IndexOf("] [", StringComparison.Ordinal) < 0
                && tail.IndexOf(DnsModuleMarker, StringComparison.Ordinal) < 0
                && tail.IndexOf(ResolveIpMarker, StringComparison.Ordinal) < 0)
            {
                return tail;
            }

            // Splitting only on '\n' leaves any '\r' on each line, so kept CRLF lines come back
            // intact when rejoined with '\n'.
            string[] lines = tail.Split('\n');
            StringBuilder kept = new StringBuilder(tail.Length);
            bool first = true;
            foreach (string line in lines)
            {
                if (IsPerConnectionInfoLine(line) || IsDnsNameLine(line))
                {
                    continue;
                }

                // The separator goes before every kept line except the first kept one, so dropped
                // leading lines leave no blank line: "a\n[Info] [7] x\nb" becomes "a\nb".
                if (!first)
                {
                    kept.Append('\n');
                }

                kept.Append(line);
                first = false;
            }

            return kept.ToString();
        }

        public static string RedactTail(string tail, int maxChars)
        {
            string kept = Redact(tail);
            if (string.IsNullOrEmpty(kept) || maxChars <= 0 || kept.Length <= maxChars)
            {
                return kept;
            }

            // Moves past the first newline at or after the cut to drop a partial line: length 100
            // and maxChars 30 give cut 70, and a newline at 75 returns the 24 characters from 76.
            int cut = kept.Length - maxChars;
            int newline = kept.IndexOf('\n', cut);
            // With no usable newline, the raw last maxChars characters are returned rather than an
            // empty string.
            if (newline < 0 || newline + 1 >= kept.Length)
            {
                return kept.Substring(cut);
            }

            return kept.Substring(newline + 1);
        }

        public static bool IsPerConnectionInfoLine(string line)
        {
            return !string.IsNullOrEmpty(line) && PerConnectionInfo.IsMatch(line);
        }

        public static bool IsDnsNameLine(string line)
        {
            return !string.IsNullOrEmpty(line) && DnsNameLine.IsMatch(line);
        }

        public static string Anonymize(string tail)
        {
            if (string.IsNullOrEmpty(tail))
            {
                return tail;
            }

            string n = UserPath.Replace(tail, "$1«user»");
            n = Ipv4.Replace(n, delegate(Match m)
            {
                return IsPrivateV4(m) ? m.Value : "«ip»";
            });
            n = Ipv6.Replace(n, delegate(Match m)
            {
                return (IsLocalV6(m.Value) || LooksLikeTime(m.Value)) ? m.Value : "«ip»";
            });
            return n;
        }

        /// <summary>
        /// True keeps the text: any octet above 255, or leading 0, 10, 127, 255, 172.16–31,
        /// 192.168, 169.254 or 100.64–127; anything else becomes «ip».
        /// </summary>
        private static bool IsPrivateV4(Match m)
        {
            int a;
            int b;
            if (!int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out a)
                || !int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out b))
            {
                return true;
            }

            for (int i = 1; i <= 4; i++)
            {
                int octet;
                if (!int.TryParse(m.Groups[i].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out octet)
                    || octet > 255)
                {
                    return true;
                }
            }

            if (a == 10 || a == 127 || a == 0)
            {
                return true;
            }

            if (a == 172 && b >= 16 && b <= 31)
            {
                return true;
            }

            if (a == 192 && b == 168)
            {
                return true;
            }

            if (a == 169 && b == 254)
            {
                return true;
            }

            if (a == 100 && b >= 64 && b <= 127)
            {
                return true;
            }

            if (a == 255)
            {
                return true;
            }

            return false;
        }

        private static bool IsLocalV6(string value)
        {
            string lower = value.ToLowerInvariant();
            if (lower == "::" || lower == "::1" || lower.StartsWith("::1", StringComparison.Ordinal))
            {
                return true;
            }

            if (lower.StartsWith("fe80:", StringComparison.Ordinal))
            {
                return true;
            }

            return lower.StartsWith("fc", StringComparison.Ordinal)
                || lower.StartsWith("fd", StringComparison.Ordinal);
        }

        /// <summary>
        /// At most three parts of up to two decimal digits each, so 12:34:56 is kept while 12:34:5a
        /// is not.
        /// </summary>
        private static bool LooksLikeTime(string value)
        {
            string[] parts = value.Split(':');
            if (parts.Length > 3)
            {
                return false;
            }

            foreach (string p in parts)
            {
                if (p.Length > 2)
                {
                    return false;
                }

                foreach (char c in p)
                {
                    if (c < '0' || c > '9')
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
