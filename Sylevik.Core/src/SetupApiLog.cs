/*
 * Reads the end of Windows' setupapi.dev.log and picks out recent device-install sections.
 * ReadTail loads the tail and turns any exception into an error name. Extract then splits that
 * text into lines and keeps, for each section started at or after a local time, its header, start
 * line, "!!!" error lines and "<<<" end lines. It returns only the last few such sections, capped
 * at a total line count. Stats reports how many sections were seen, counted as recent, picked and
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Sylevik.Core
{
    /// <summary>
    /// Reads the Windows device-install log (setupapi.dev.log) for evidence of a tunnel adapter
    /// install that failed: the recent install sections with their headers, error lines and exit
    /// status.
    /// </summary>
    public static class SetupApiLog
    {
        public sealed class ReadResult
        {
            // Null when the file could not be read; Error then says why.
            public string Text;
            public string Error;
            /// <summary>
            /// Byte count reported by LogTail.ReadTailText.
            /// </summary>
            public long Bytes;
        }

        public sealed class Stats
        {
            public int Sections;
            public int Recent;
            public int Picked;
            public int Lines;
            public int Errors;

            public string Describe()
            {
                return "sections=" + Sections.ToString(CultureInfo.InvariantCulture)
                    + " recent=" + Recent.ToString(CultureInfo.InvariantCulture)
                    + " picked=" + Picked.ToString(CultureInfo.InvariantCulture)
                    + " lines=" + Lines.ToString(CultureInfo.InvariantCulture)
                    + " errors=" + Errors.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Falls back to C:\Windows when the system folder lookup returns empty.
        /// </summary>
        public static string DefaultPath()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(windows)) windows = @"C:\Windows";
            return Path.Combine(Path.Combine(windows, "INF"), "setupapi.dev.log");
        }

        /// <summary>The last maxBytes of the log, starting at a whole line.</summary>
        public static ReadResult ReadTail(string path, int maxBytes)
        {
            // A negative maxBytes is passed on as 0. Any exception leaves Text null and stores
            // only the exception's type name in Error.
            ReadResult result = new ReadResult();
            try
            {
                int read;
                result.Text = LogTail.ReadTailText(path, Math.Max(0, maxBytes), out read);
                result.Bytes = read;
            }
            catch (Exception ex)
            {
                result.Error = ex.GetType().Name;
            }
            return result;
        }

        /// <summary>
        /// From the install sections started at or after sinceLocal (the log writes local time),
        /// the last maxSections: each one's header, start, error lines ("!!!") and end, at most
        /// maxLines lines in all.
        /// </summary>
        public static IList<string> Extract(string text, DateTime sinceLocal, int maxSections, int maxLines, out Stats stats)
        {
            // Stats comes back zeroed when the text is empty.
            stats = new Stats();
            List<List<string>> recent = new List<List<string>>();
            if (string.IsNullOrEmpty(text)) return new List<string>();
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            List<string> current = null;
            string header = null;
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                // A ">>>  [" header is held until the next section start and belongs only to that
                // section.
                if (line.StartsWith(">>>  [", StringComparison.Ordinal))
                {
                    header = line;
                    // A new header closes the open section, so later error or end lines do not
                    // attach to it.
                    current = null;
                    continue;
                }
                if (line.StartsWith(">>>  Section start", StringComparison.Ordinal))
                {
                    stats.Sections++;
                    DateTime started;
                    current = null;
                    // Every start line counts in Sections. A section is kept only when its stamp
                    // parses and is not earlier than sinceLocal; otherwise current stays null and
                    // its lines are skipped.
                    if (TryStamp(line.Substring(">>>  Section start".Length).Trim(), out started) && started >= sinceLocal)
                    {
                        stats.Recent++;
                        current = new List<string>();
                        if (header != null) current.Add(header);
                        current.Add(line);
                        recent.Add(current);
                    }
                    // The header is used up even when its section was skipped, so it never
                    // attaches to a later section.
                    header = null;
                    continue;
                }
                // Lines outside a kept section are skipped, so Errors counts only "!!!" lines
                // inside recent sections.
                if (current == null) continue;
                if (line.StartsWith("!!!", StringComparison.Ordinal))
                {
                    stats.Errors++;
                    current.Add(line);
                }
                else if (line.StartsWith("<<<", StringComparison.Ordinal))
                {
                    current.Add(line);
                }
            }
            List<string> picked = new List<string>();
            // With 7 recent sections and maxSections 3, from is 4, so sections 4, 5 and 6 are
            // taken. A negative maxSections counts as 0, and then nothing is picked.
            int from = Math.Max(0, recent.Count - Math.Max(0, maxSections));
            for (int i = from; i < recent.Count; i++)
            {
                stats.Picked++;
                foreach (string line in recent[i])
                {
                    // The line cap can cut a section short. Later sections are still counted in
                    // Picked even if they add no lines.
                    if (picked.Count >= maxLines) break;
                    picked.Add(line);
                }
            }
            stats.Lines = picked.Count;
            return picked;
        }

        private static bool TryStamp(string text, out DateTime value)
        {
            // The text after "Section start" must match one of the two formats exactly, with or
            // without milliseconds. It is read as local time so it can be compared with
            // sinceLocal.
            return DateTime.TryParseExact(text, new[] { "yyyy/MM/dd HH:mm:ss.fff", "yyyy/MM/dd HH:mm:ss" },
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out value);
        }
    }
}
