/*
 * Turns an exception and its causes into a bounded report for disk, then, through Summary, into
 * one short line. Format visits causes breadth-first from a queue, writing type name, message and
 * stack trace for each, and every piece goes through Append, which enforces the length cap and
 * sanitises the text. Summary works on a finished report rather than on the exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Sylevik.Core;

namespace Sylevik.App
{
    // The crash path must not create a second failure.
    // Walk every aggregate exception, cap the retained text, sanitise it, and never call
    // ToString on an exception.
    internal static class CrashReportFormatter
    {
        internal const int MaxChars = 16 * 1024;
        internal const int MaxCauses = 8;
        /// <summary>
        /// Content stops at 16384 - 128 = 16256 characters, so the newline and the truncation
        /// marker appended after the loop still fit under MaxChars.
        /// </summary>
        private const int Reserve = 128;
        private const string Truncated = "[crash details truncated]";

        public static string Format(Exception error)
        {
            if (error == null)
            {
                // A null error gives the same word Summary returns for an empty report.
                return "unknown";
            }

            StringBuilder text = new StringBuilder();
            // A cause that shows up twice, for example through a cycle of inner exceptions, is
            // skipped and does not count towards MaxCauses.
            HashSet<Exception> seen = new HashSet<Exception>();
            Queue<Exception> pending = new Queue<Exception>();
            pending.Enqueue(error);
            int causes = 0;
            bool truncated = false;

            // Stops after eight written causes or once the text reaches the reserve line; anything
            // still queued then marks the report truncated.
            while (pending.Count > 0 && causes < MaxCauses && text.Length < MaxChars - Reserve)
            {
                Exception current = pending.Dequeue();
                if (current == null || !seen.Add(current))
                {
                    continue;
                }
                causes++;
                // Every cause after the first is prefixed, so the report reads as the top
                // exception followed by its causes in breadth-first order.
                Append(text, causes == 1 ? string.Empty : "InnerException: ", ref truncated);
                Append(text, current.GetType().FullName, ref truncated);
                Append(text, ": ", ref truncated);
                // Message and StackTrace can be overridden by a derived exception, so each is read
                // in its own try and replaced by a marker if reading it throws.
                try { Append(text, current.Message, ref truncated); }
                catch (Exception) { Append(text, "[message unavailable]", ref truncated); }
                Append(text, Environment.NewLine, ref truncated);
                try { Append(text, current.StackTrace, ref truncated); }
                catch (Exception) { Append(text, "[stack unavailable]", ref truncated); }
                Append(text, Environment.NewLine, ref truncated);

                AggregateException aggregate = current as AggregateException;
                if (aggregate != null)
                {
                    foreach (Exception nested in aggregate.InnerExceptions)
                    {
                        // The queue is held to MaxCauses entries; nested exceptions beyond that
                        // are dropped and the report is marked truncated.
                        if (pending.Count >= MaxCauses) { truncated = true; break; }
                        pending.Enqueue(nested);
                    }
                }
                else if (current.InnerException != null)
                {
                    pending.Enqueue(current.InnerException);
                }
            }
            if (pending.Count > 0) { truncated = true; }
            if (truncated) { text.AppendLine().Append(Truncated); }
            return text.ToString();
        }

        private static void Append(StringBuilder target, string value, ref bool truncated)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            int remaining = MaxChars - Reserve - target.Length;
            if (remaining <= 0)
            {
                truncated = true;
                return;
            }
            if (value.Length > remaining)
            {
                int cut = remaining;
                // Backs the cut up to the last whitespace so no word is split. Example: remaining
                // 10 and value "alpha beta gamma" give cut 6 and "alpha ". A value with no
                // whitespace before the limit gets cut 0 and adds nothing.
                for (; cut > 0 && !char.IsWhiteSpace(value[cut - 1]); cut--) { }
                value = value.Substring(0, cut);
                truncated = true;
            }
            // The report is kept on disk, so secrets carried by the exception text are stripped
            // the same way as for the log. The sanitised form must still fit the same cap.
            string clean = AppLogStream.SanitizeForWire(value);
            // This second cut is a hard one, at remaining, with no search for whitespace.
            if (clean.Length > remaining)
            {
                clean = clean.Substring(0, remaining);
                truncated = true;
            }
            target.Append(clean);
        }

        // One line naming the throw site, for the customer-visible wording.
        public static string Summary(string report)
        {
            if (string.IsNullOrEmpty(report)) { return "unknown"; }
            // Keeps everything before the first CR or LF, which for a Format report is the top
            // exception's type name and the start of its message; a longer line is cut to 430
            // characters plus an ellipsis.
            int end = report.IndexOfAny(new[] { '\r', '\n' });
            string first = end < 0 ? report : report.Substring(0, end);
            return first.Length > 430 ? first.Substring(0, 430) + "…" : first;
        }
    }
}
