/*
 * Parses the line-based phase record an installer writes into an InstallPhases snapshot, and
 * renders it as bounded one-line diagnostics. Parse splits the bytes into printable ASCII lines
 * and requires a sylevik_install header with v=1. For each known phase name it keeps the token map
 * of that phase's latest line. Most fields are then derived from those maps through Clean, Result,
 * Digits or CleanDrift, so each is none when absent, bad when present but outside its rules, or
 * the checked raw value. GuardEvidence and HasFreshEvidence combine a parse with the file's age;
 * FormatLine and FormatMsLine print a parsed instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    // The typed form of installer-phases.txt. Pure: no filesystem, the caller feeds it
    // bytes it already bounded.
    public sealed class InstallPhases
    {
        /// <summary>
        /// Byte cap used by the string overload of HasFreshEvidence; a longer text is parsed from
        /// its first 16384 UTF-8 bytes only.
        /// </summary>
        public const int ReadCap = 16384;

        // Bounds that keep one artifact line short; every refusal renders "bad".
        private const int FreeValueMax = 32;

        /// <summary>
        /// Caps lines= in FormatLine at five digits; a larger count prints as 99999.
        /// </summary>
        private const int LinesMax = 99999;
        /// <summary>
        /// Upper clamp for age_s= in FormatLine, which also clamps negative ages to 0.
        /// </summary>
        private const long AgeMax = 9999999999L;

        /// <summary>
        /// Longest digit run Digits accepts; a nine-digit ms= value renders as bad.
        /// </summary>
        private const int MsDigitsMax = 8;

        // The window in which a phase file counts as fresh evidence.
        public static readonly TimeSpan EvidenceWindow = TimeSpan.FromMinutes(20);

        // How far in the future an mtime may lie and still count.
        public static readonly TimeSpan FutureTolerance = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Only lines whose phase= value is one of these words are kept; any other phase line is
        /// skipped as if it were absent.
        /// </summary>
        private static readonly HashSet<string> PhaseNames = Set(
            "prepare", "guard", "fetch", "stop_ipc", "kill_app", "restore_net", "kill_tun",
            "kill_core", "app_stopped", "files_done", "restore", "autostart", "optional",
            "post_error", "relaunch", "done", "exit");
        private static readonly HashSet<string> Kinds =
            Set("modern", "legacy");
        private static readonly HashSet<string> Modes =
            Set("silent", "wizard", "handoff");
        /// <summary>
        /// Each result set is the vocabulary handed to Result for one phase; a value outside its
        /// set renders as bad.
        /// </summary>
        private static readonly HashSet<string> GuardResults =
            Set("begin", "registered", "failed", "off", "not_update", "no_exe", "prev_died", "no_phases");
        private static readonly HashSet<string> AppStoppedResults =
            Set("ok", "survived");
        private static readonly HashSet<string> ExeResults =
            Set("replaced", "not_replaced", "unknown");
        private static readonly HashSet<string> RestoreResults =
            Set("done", "timeout", "skipped");
        private static readonly HashSet<string> AutostartResults =
            Set("current", "rewritten", "created", "failed", "kept", "removed");
        private static readonly HashSet<string> OptionalResults =
            Set("skipped", "done");
        private static readonly HashSet<string> RelaunchResults =
            Set("launching", "ok", "blocked_alive", "version_mismatch", "no_file", "exec_fail", "not_needed");
        /// <summary>
        /// Words allowed in the comma-separated drift= list of the autostart phase, checked by
        /// CleanDrift.
        /// </summary>
        private static readonly HashSet<string> DriftWords =
            Set("action", "path", "args", "trigger", "user", "run_level", "logon_type",
                "battery", "time_limit", "start_when_available", "disabled");

        /// <summary>
        /// Every string field except LogName starts as none, so an unreadable file still formats
        /// with defined values; LogName stays null.
        /// </summary>
        private InstallPhases()
        {
            Kind = Ver = Prev = Mode = "none";
            Last = Guard = AppStopped = Exe = Restore = Autostart = Drift = Optional = Relaunch = Exit = "none";
            GuardMs = FilesDoneMs = RelaunchMs = DoneMs = ExitMs = RelaunchCode = "none";
        }

        /// <summary>
        /// True only when the header passed the sylevik_install and v=1 checks; otherwise every
        /// other field keeps its constructor default.
        /// </summary>
        public bool Readable { get; private set; }
        /// <summary>
        /// The size the caller reports, which may exceed the bytes actually parsed.
        /// </summary>
        public long Bytes { get; private set; }
        public string Kind { get; private set; }
        public string Ver { get; private set; }
        public string Prev { get; private set; }
        public string Mode { get; private set; }
        // log=<name> from the header, copied unvalidated.
        public string LogName { get; private set; }
        /// <summary>
        /// Count of printable lines, header included, whether or not they carry a known phase.
        /// </summary>
        public int Lines { get; private set; }

        /// <summary>
        /// The phase word of the last recognised phase line in file order, or none.
        /// </summary>
        public string Last { get; private set; }
        public string Guard { get; private set; }
        public string AppStopped { get; private set; }
        public string Exe { get; private set; }
        public string Restore { get; private set; }
        public string Autostart { get; private set; }
        public string Drift { get; private set; }
        public string Optional { get; private set; }

        // Any post_error phase, not merely the last phase=.
        public bool PostError { get; private set; }
        public string Relaunch { get; private set; }
        public string Exit { get; private set; }

        /// <summary>
        /// Digit strings from ms= and code= tokens, kept as text: none when absent, bad when
        /// malformed.
        /// </summary>
        public string GuardMs { get; private set; }
        public string FilesDoneMs { get; private set; }
        public string RelaunchMs { get; private set; }
        public string DoneMs { get; private set; }
        public string ExitMs { get; private set; }
        public string RelaunchCode { get; private set; }

        /// <summary>
        /// Reads only the last phase, so a done line followed by a later phase line no longer
        /// counts as finished.
        /// </summary>
        public bool Finished
        {
            get
            {
                return string.Equals(Last, "done", StringComparison.Ordinal)
                    || string.Equals(Last, "exit", StringComparison.Ordinal);
            }
        }

        // A wizard run with no live setup is abandoned, so it never blocks.
        public bool Settled(bool setupRunning)
        {
            if (Finished)
            {
                return true;
            }

            // An unfinished run counts as settled only when no setup is running and its mode is
            // not wizard. Example: mode=silent with setupRunning false gives true; mode=wizard
            // gives false.
            return !setupRunning && !string.Equals(Mode, "wizard", StringComparison.Ordinal);
        }

        /// <summary>
        /// Encodes the text as UTF-8 without a preamble and parses all of it. No ReadCap bound
        /// applies here, and Bytes becomes the encoded length.
        /// </summary>
        public static InstallPhases Parse(string text)
        {
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            byte[] bytes = utf8.GetBytes(text ?? string.Empty);
            return Parse(bytes, bytes.Length);
        }

        // Only printable ASCII lines are considered; anything else cannot be the writer's.
        public static InstallPhases Parse(byte[] data, long fileSize)
        {
            // Bytes is set first so that even an early return reports the size.
            var phases = new InstallPhases { Bytes = fileSize };

            // A null buffer parses as empty and yields an unreadable result.
            List<string> lines = PrintableLines(data ?? new byte[0]);
            if (lines.Count == 0)
            {
                return phases;
            }

            string lead;
            // The first token must be sylevik_install. Any key=value tokens on that line, the
            // first included, go into head.
            Dictionary<string, string> head = Tokens(lines[0], out lead);
            // The header is the first printable line, so when earlier lines were dropped for
            // non-printable bytes, a later line is judged here instead.
            if (!string.Equals(lead, "sylevik_install", StringComparison.Ordinal))
            {
                return phases;
            }

            // v is compared for equality only.
            string version;
            // A missing or empty v, or any value other than 1 (such as 2 or 01), leaves the result
            // unreadable.
            if (!head.TryGetValue("v", out version)
                || !string.Equals(version, "1", StringComparison.Ordinal))
            {
                return phases;
            }

            // Duplicates on one phase line resolve last-wins, the same rule as lines.
            var latest = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            // last follows file order, while latest keeps the token map of each phase's final
            // line; an earlier line of the same phase is replaced whole, not merged.
            string last = "none";
            bool rankedPostError = false;
            bool done = false;
            // Starts at 1 because lines[0] was the header.
            for (int index = 1; index < lines.Count; index++)
            {
                string name;
                // The record name in name is never checked; only the phase= token decides whether
                // a line counts.
                Dictionary<string, string> values = Tokens(lines[index], out name);

                string word;
                if (!values.TryGetValue("phase", out word) || !PhaseNames.Contains(word))
                {
                    continue;
                }

                last = word;
                latest[word] = values;
                if (word == "post_error")
                {
                    // Set by any post_error line, so it holds even after later phases move last
                    // and latest on.
                    rankedPostError = true;
                }
                if (word == "done")
                {
                    // Kept apart from last so that a done line followed by other phases still
                    // yields Exit=done.
                    done = true;
                }
            }

            // From here on, every field is derived from head and latest.
            phases.Readable = true;
            phases.Kind = Clean(Get(head, "kind"), Kinds);
            phases.Ver = Clean(Get(head, "ver"), null);
            phases.Prev = Clean(Get(head, "prev"), null);
            phases.Mode = Clean(Get(head, "mode"), Modes);
            // Not passed through Clean, so its length and characters are whatever the header held;
            // FormatLine does not print it.
            phases.LogName = Get(head, "log");
            phases.Last = last;
            phases.Guard = Result(latest, "guard", GuardResults, "result");
            phases.AppStopped = Result(latest, "app_stopped", AppStoppedResults, "result");
            // The exe outcome lives on the files_done phase, under the exe= key rather than
            // result=.
            phases.Exe = Result(latest, "files_done", ExeResults, "exe");
            phases.Restore = Result(latest, "restore", RestoreResults, "result");
            phases.Autostart = Result(latest, "autostart", AutostartResults, "result");
            // Drift is read from the same latest autostart line as Autostart; with no autostart
            // phase it is none.
            phases.Drift = latest.TryGetValue("autostart", out Dictionary<string, string> autostart)
                ? CleanDrift(Get(autostart, "drift")) : "none";
            phases.Optional = Result(latest, "optional", OptionalResults, "result");
            phases.PostError = rankedPostError;
            phases.Relaunch = Result(latest, "relaunch", RelaunchResults, "result");
            // A done phase anywhere, or a last exit phase that reports itself incomplete.
            phases.Exit = done
                ? "done"
                : (last == "exit"
                    && latest.TryGetValue("exit", out Dictionary<string, string> exitValues)
                    && string.Equals(Get(exitValues, "result"), "incomplete", StringComparison.Ordinal))
                        ? "incomplete"
                        : "none";
            // Millisecond fields come from each phase's latest line; a phase that is present but
            // has no ms= still gives none.
            phases.GuardMs = Digits(latest, "guard", "ms");
            phases.FilesDoneMs = Digits(latest, "files_done", "ms");
            phases.RelaunchMs = Digits(latest, "relaunch", "ms");
            phases.DoneMs = Digits(latest, "done", "ms");
            phases.ExitMs = Digits(latest, "exit", "ms");
            // The relaunch code follows the same digit rules as the ms fields, so a negative code
            // renders bad.
            phases.RelaunchCode = Digits(latest, "relaunch", "code");
            phases.Lines = lines.Count;
            return phases;
        }

        // The one gate: a readable file inside the evidence window whose guard registered.
        public static bool GuardEvidence(InstallPhases phases, TimeSpan age)
        {
            // An unreadable parse never counts, whatever its age.
            if (phases == null || !phases.Readable)
            {
                return false;
            }

            // age is now minus mtime, so a negative age means an mtime in the future. Both bounds
            // are inclusive: 20 minutes old passes and 21 fails; 2 minutes ahead passes and 3
            // fails.
            if (age > EvidenceWindow || age < -FutureTolerance)
            {
                return false;
            }

            // Only the guard result registered counts; begin, failed, bad and none do not.
            return string.Equals(phases.Guard, "registered", StringComparison.Ordinal);
        }

        public static bool HasFreshEvidence(byte[] data, long fileSize, DateTime mtimeUtc, DateTime nowUtc)
        {
            // Parses the bytes as given, with no further bounding, then judges them by mtime
            // against nowUtc.
            return GuardEvidence(Parse(data, fileSize), nowUtc - mtimeUtc);
        }

        // Text is bounded to ReadCap bytes like a file read would be.
        public static bool HasFreshEvidence(string text, DateTime mtimeUtc, DateTime nowUtc)
        {
            byte[] all = new UTF8Encoding(false).GetBytes(text ?? string.Empty);
            byte[] bounded = all;
            // Truncation mirrors a capped file read. A 20000-byte text is parsed from its first
            // 16384 bytes, yet Bytes records 20000 because the full length is passed as fileSize.
            if (all.Length > ReadCap)
            {
                bounded = new byte[ReadCap];
                Array.Copy(all, bounded, ReadCap);
            }

            return GuardEvidence(Parse(bounded, all.Length), nowUtc - mtimeUtc);
        }

        // One line, fixed prefix, space-separated key=value; age and line count are clamped.
        public string FormatLine(long ageSeconds, string app, string launchBy)
        {
            // An unreadable file yields a short v=0 line carrying only the reported size.
            if (!Readable)
            {
                return "installer_phases v=0 unreadable bytes="
                     + Bytes.ToString(CultureInfo.InvariantCulture);
            }

            // Example: -5 becomes 0, and 12000000000 becomes 9999999999.
            long age = ageSeconds < 0 ? 0 : (ageSeconds > AgeMax ? AgeMax : ageSeconds);
            int lines = Lines > LinesMax ? LinesMax : Lines;
            var line = new StringBuilder(320);
            // Parse already reduced every field to none, bad or a checked token, so none can hold
            // a space that would break the key=value layout. app and launch_by go through Clean
            // here for the same reason.
            line.Append("installer_phases v=1")
                .Append(" kind=").Append(Kind).Append(" ver=").Append(Ver)
                .Append(" prev=").Append(Prev).Append(" mode=").Append(Mode)
                .Append(" last=").Append(Last)
                .Append(" guard=").Append(Guard).Append(" app_stopped=").Append(AppStopped)
                .Append(" exe=").Append(Exe).Append(" restore=").Append(Restore)
                .Append(" autostart=").Append(Autostart).Append(" drift=").Append(Drift)
                .Append(" optional=").Append(Optional).Append(" post_error=")
                .Append(PostError ? "1" : "0")
                .Append(" relaunch=").Append(Relaunch).Append(" exit=").Append(Exit)
                .Append(" lines=").Append(lines.ToString(CultureInfo.InvariantCulture))
                .Append(" age_s=").Append(age.ToString(CultureInfo.InvariantCulture))
                .Append(" app=").Append(Clean(app, null))
                .Append(" launch_by=").Append(Clean(launchBy, null));
            return line.ToString();
        }

        public string FormatMsLine()
        {
            if (!Readable)
            {
                return null;
            }

            // Returns null rather than a line for an unreadable file, so callers must allow for a
            // missing second line.
            return "installer_phases_ms v=1 guard=" + GuardMs
                 + " files_done=" + FilesDoneMs + " relaunch=" + RelaunchMs
                 + " done=" + DoneMs + " exit=" + ExitMs + " relaunch_code=" + RelaunchCode;
        }

        // A line holding any byte outside 0x20..0x7E is dropped, the rest are kept.
        private static List<string> PrintableLines(byte[] data)
        {
            var lines = new List<string>();
            int start = 0;
            // Runs one step past the end so that a final line without a trailing newline is still
            // flushed.
            for (int index = 0; index <= data.Length; index++)
            {
                if (index < data.Length && data[index] != (int)'\n')
                {
                    continue;
                }

                int end = index;
                // Strips one carriage return, so CRLF files split the same way as LF files.
                if (end > start && data[end - 1] == (int)'\r')
                {
                    end--;
                }

                // Empty lines are skipped and never counted.
                if (end > start)
                {
                    bool printable = true;
                    for (int position = start; position < end; position++)
                    {
                        byte value = data[position];
                        // A byte below 32 (FreeValueMax) or above 0x7E drops the whole line; this
                        // covers tabs and every byte of a UTF-8 multibyte sequence.
                        if (value < FreeValueMax || value > 0x7e)
                        {
                            printable = false;
                            break;
                        }
                    }

                    if (printable)
                    {
                        // Every byte here is printable ASCII, so ASCII decoding maps each byte to
                        // one char.
                        lines.Add(Encoding.ASCII.GetString(data, start, end - start));
                    }
                }

                start = index + 1;
            }

            return lines;
        }

        // The first token names the record (head); key=value with an empty key never counts.
        private static Dictionary<string, string> Tokens(string line, out string head)
        {
            head = null;
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Splits on single spaces; runs of spaces produce empty tokens, which are skipped.
            foreach (string token in line.Split(' '))
            {
                if (token.Length == 0)
                {
                    continue;
                }

                // The first non-empty token becomes head and is still parsed below. So a line such
                // as phase=done ms=5 both names itself phase=done and puts phase into the map.
                if (head == null)
                {
                    head = token;
                }

                int splitAt = token.IndexOf('=');
                // splitAt > 0 skips tokens without = and tokens that start with =. A later
                // duplicate key overwrites an earlier one, and the value after the first = may be
                // empty or hold more = signs.
                if (splitAt > 0)
                {
                    values[token.Substring(0, splitAt)] = token.Substring(splitAt + 1);
                }
            }

            // An all-space line yields an empty head, never null.
            if (head == null)
            {
                head = string.Empty;
            }

            return values;
        }

        private static string Get(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        // Latest-wins lookup, then the vocabulary check.
        private static string Result(
            Dictionary<string, Dictionary<string, string>> latest,
            string phase,
            HashSet<string> vocab,
            string key)
        {
            Dictionary<string, string> values;
            // A phase that never appeared and a phase line lacking the key both give none; only a
            // present but unacceptable value gives bad.
            if (!latest.TryGetValue(phase, out values))
            {
                return "none";
            }

            return Clean(Get(values, key), vocab);
        }

        // Present-and-invalid is "bad", distinct from absent "none".
        private static string Digits(
            Dictionary<string, Dictionary<string, string>> latest,
            string phase,
            string key)
        {
            Dictionary<string, string> values;
            if (!latest.TryGetValue(phase, out values))
            {
                return "none";
            }

            string raw = Get(values, key);
            if (raw == null)
            {
                return "none";
            }

            // An empty value such as ms= is bad, as is one over eight characters. Leading zeros
            // are kept as written, so 007 stays 007.
            if (raw.Length == 0 || raw.Length > MsDigitsMax)
            {
                return "bad";
            }

            // Only ASCII digits pass; a sign, a decimal point or a letter makes the value bad.
            foreach (char character in raw)
            {
                if (character < '0' || character > '9')
                {
                    return "bad";
                }
            }

            return raw;
        }

        private static string Clean(string raw, HashSet<string> vocab)
        {
            if (raw == null)
            {
                return "none";
            }

            // Length and character checks come before the vocabulary. An empty value fails
            // ValueChars and is therefore bad, not none. Example: kind=Modern passes the
            // characters but fails the ordinal vocabulary check and renders bad.
            if (raw.Length > FreeValueMax || !ValueChars(raw))
            {
                return "bad";
            }

            if (vocab != null && !vocab.Contains(raw))
            {
                return "bad";
            }

            return raw;
        }

        // Every comma-separated word must be a known drift word, each at most once.
        private static string CleanDrift(string raw)
        {
            if (raw == null)
            {
                return "none";
            }

            // The one explicit value beyond the word list.
            if (raw == "unreadable")
            {
                return raw;
            }

            // An empty value or a character outside ValueChars gives bad. There is no length cap
            // here, but the rules below limit the list to the eleven known words, each used once.
            if (raw.Length == 0 || !ValueChars(raw))
            {
                return "bad";
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Splitting keeps empty pieces, so a leading, trailing or doubled comma yields an
            // empty word that is not in DriftWords. Example: path,args passes; path,path and
            // path,,args are bad.
            foreach (string word in raw.Split(new[] { ',' }))
            {
                if (!DriftWords.Contains(word) || !seen.Add(word))
                {
                    return "bad";
                }
            }

            return raw;
        }

        // Allow-list: ASCII letters, digits, '_', '.', ',' and '-'.
        private static bool ValueChars(string value)
        {
            // Refusing the empty string here is why Clean maps an empty value to bad.
            if (value.Length == 0)
            {
                return false;
            }

            foreach (char character in value)
            {
                // Spaces, = and control characters are all excluded, so a passing value can sit
                // inside a key=value token unchanged.
                bool allowed = (character >= 'A' && character <= 'Z')
                    || (character >= 'a' && character <= 'z')
                    || (character >= '0' && character <= '9')
                    || character == '_' || character == '.' || character == ',' || character == '-';
                if (!allowed)
                {
                    return false;
                }
            }

            return true;
        }

        private static HashSet<string> Set(params string[] words)
        {
            // Ordinal comparison makes every vocabulary case-sensitive.
            return new HashSet<string>(words, StringComparer.Ordinal);
        }
    }
}
