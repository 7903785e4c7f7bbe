using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sylevik.Core
{
    /// <summary>
    /// Reads the last output of a core run that exited on its own and names the cause: a local
    /// port already taken, a config the core refused, missing rights, a core that was blocked, or a
    /// crash of the core itself.
    /// </summary>
    public static class CoreFailureClassifier
    {
        // "listen tcp 127.0.0.1:10808: bind: address already in use"; Windows words the same error
        // "Only one usage of each socket address ... is normally permitted".
        static readonly Regex BusyListen = new Regex(
            @"listen\s+tcp[46]?\s+\[?[0-9A-Fa-f.:]*?\]?:(\d{1,5}):\s*bind:",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        static readonly string[] PortBusyNeedles =
        {
            "address already in use",
            "only one usage of each socket address",
            "wsaeaddrinuse",
        };

        static readonly string[] PanicNeedles =
        {
            "panic:",
            "fatal error:",
            "goroutine ",
            "runtime error:",
            "exception 0xc0000005",
        };

        static readonly string[] ElevationNeedles =
        {
            "requires elevation",
            "a required privilege is not held",
            "operation not permitted",
        };

        static readonly string[] BlockedNeedles =
        {
            "access is denied",
            "blocked by your administrator",
            "this program is blocked by group policy",
        };

        // The core says "Failed to start" and then why; a config it could not read or build is
        // the usual why.
        static readonly string[] ConfigNeedles =
        {
            "failed to load config",
            "failed to build",
            "infra/conf:",
            "failed to parse",
            "invalid config",
            "unknown field",
            "json: ",
        };

        /// <summary>Order matters: a busy port also makes the core say it failed to start.</summary>
        public static CoreFailKind Classify(string tail)
        {
            if (string.IsNullOrEmpty(tail)) return CoreFailKind.Unknown;
            string text = tail.ToLowerInvariant();
            if (ContainsAny(text, PortBusyNeedles)) return CoreFailKind.PortBusy;
            if (ContainsAny(text, PanicNeedles)) return CoreFailKind.Crashed;
            if (ContainsAny(text, ElevationNeedles)) return CoreFailKind.NotElevated;
            if (ContainsAny(text, BlockedNeedles)) return CoreFailKind.CoreBlocked;
            if (ContainsAny(text, ConfigNeedles)
                || (text.Contains("failed to start") && !text.Contains("failed to start service")))
                return CoreFailKind.ConfigRejected;
            return CoreFailKind.Unknown;
        }

        /// <summary>The local port the core could not listen on, or null when the tail names none.</summary>
        public static int? BusyPort(string tail)
        {
            if (string.IsNullOrEmpty(tail)) return null;
            MatchCollection matches = BusyListen.Matches(tail);
            // The newest complaint counts.
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                int port;
                if (int.TryParse(matches[i].Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out port)
                    && port > 0 && port <= 65535)
                    return port;
            }
            return null;
        }

        /// <summary>
        /// For a crash: the first frame of the crashing goroutine that is not the runtime's own,
        /// shortened to its package and function; null when the tail holds no stack.
        /// </summary>
        public static string CrashSite(string tail)
        {
            if (string.IsNullOrEmpty(tail)) return null;
            string[] lines = tail.Replace("\r", string.Empty).Split('\n');
            int start = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("goroutine ", StringComparison.Ordinal)) { start = i + 1; break; }
            }
            if (start < 0) return null;
            for (int i = start; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                // Frames are pairs: the function, then an indented file:line.
                if (line.Length == 0 || lines[i].StartsWith("\t", StringComparison.Ordinal)) continue;
                if (line.StartsWith("goroutine ", StringComparison.Ordinal)) break;
                int paren = line.LastIndexOf('(');
                string function = paren > 0 ? line.Substring(0, paren) : line;
                if (function.StartsWith("runtime.", StringComparison.Ordinal) || function == "panic") continue;
                int slash = function.LastIndexOf('/');
                string site = slash >= 0 ? function.Substring(slash + 1) : function;
                return site.Length > 80 ? site.Substring(0, 80) : site;
            }
            return null;
        }

        /// <summary>
        /// The part of a tail written since the core last announced it started, so lines of an
        /// earlier run in the same log do not decide about this one. A tail without such a line is
        /// returned whole.
        /// </summary>
        public static string FreshSegment(string tail)
        {
            if (string.IsNullOrEmpty(tail)) return tail ?? string.Empty;
            string[] lines = tail.Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                if (CoreReadyReport.IsStartedLine(lines[i]))
                    return string.Join("\n", lines, i + 1, lines.Length - i - 1);
            }
            return tail;
        }

        /// <summary>The wire name of a kind, as logs and telemetry write it.</summary>
        public static string Name(CoreFailKind kind)
        {
            switch (kind)
            {
                case CoreFailKind.PortBusy: return "port_busy";
                case CoreFailKind.ConfigRejected: return "config_rejected";
                case CoreFailKind.NotElevated: return "not_elevated";
                case CoreFailKind.Crashed: return "crashed";
                case CoreFailKind.CoreBlocked: return "core_blocked";
                default: return "unknown";
            }
        }

        static bool ContainsAny(string text, string[] needles)
        {
            foreach (string needle in needles)
                if (text.IndexOf(needle, StringComparison.Ordinal) >= 0) return true;
            return false;
        }
    }
}
