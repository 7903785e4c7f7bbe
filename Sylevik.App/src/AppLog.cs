using System;
using System.Globalization;
using System.IO;
using System.Security;
using Sylevik.Core;

namespace Sylevik.App
{
    internal static class AppLog
    {
        private static readonly object Sync = new object();
        private static BoundedLogWriter _writer;

        public static void Write(string message)
        {
            Write(message, message);
        }

        public static void Write(string message, string wire)
        {
            try
            {
                string record = message ?? string.Empty;
                // Records over 65 536 characters are cut and marked, so one message cannot fill
                // the bounded file.
                if (record.Length > 65536)
                    record = record.Substring(0, 65536) + " [log_record_truncated]";

                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:sszzz", CultureInfo.InvariantCulture)
                              + "  " + record;
                lock (Sync)
                {
                    // The writer is created on first use, inside the lock, so concurrent first
                    // writes share one instance.
                    if (_writer == null) _writer = new BoundedLogWriter(AppPaths.AppLogPath, 2097152L, 2, 1048576, 256);
                    _writer.TryWriteLine(line);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }

            // In-process push path, best effort and silent.
            AppLogStream.Publish(wire);
        }

        /// <summary>An info line tagged with the user-facing state it stands for (e.g. "connected").</summary>
        public static void InfoWithUserHint(string hint, string message)
        {
            Write("info user_hint=" + (string.IsNullOrEmpty(hint) ? "-" : hint) + " " + (message ?? string.Empty));
        }

        /// <summary>Drains the persistent log so a caller that needs "this line is on disk" may say so.</summary>
        public static bool Flush(int timeoutMs = 3000)
        {
            BoundedLogWriter writer;
            // The writer is read under the lock but flushed outside it, so writers are not blocked
            // while the flush waits. A null writer means nothing is pending.
            lock (Sync) { writer = _writer; }
            return writer == null || writer.Flush(timeoutMs);
        }
    }
}
