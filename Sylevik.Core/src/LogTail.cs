using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// Reads the last lines of a log file that another writer may still hold open.
    /// </summary>
    public static class LogTail
    {
        // Only the end of the file is read, so a large log costs no more than this.
        private const int MaxReadBytes = 1048576;

        // The last maxLines lines, oldest first; null when the file cannot be read.
        public static List<string> ReadLastLines(string path, int maxLines)
        {
            if (string.IsNullOrEmpty(path) || maxLines <= 0) return null;
            string text;
            try
            {
                int read;
                text = ReadTailText(path, MaxReadBytes, out read);
            }
            catch (Exception)
            {
                return null;
            }
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            List<string> result = new List<string>();
            int end = lines.Length;
            // The text ends with a line break, which leaves one empty entry behind.
            if (end > 0 && lines[end - 1].Length == 0) end--;
            for (int i = Math.Max(0, end - maxLines); i < end; i++) result.Add(lines[i]);
            return result;
        }

        /// <summary>
        /// The last maxBytes of the file as UTF-8, starting at a whole line; read is the number of
        /// bytes read. Throws when the file cannot be opened or read.
        /// </summary>
        internal static string ReadTailText(string path, long maxBytes, out int read)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                long start = Math.Max(0, stream.Length - maxBytes);
                stream.Seek(start, SeekOrigin.Begin);
                byte[] buffer = new byte[stream.Length - start];
                read = 0;
                while (read < buffer.Length)
                {
                    int n = stream.Read(buffer, read, buffer.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                string text = Encoding.UTF8.GetString(buffer, 0, read);
                // A read that began mid-file starts mid-line: that partial line is dropped.
                if (start > 0)
                {
                    int firstBreak = text.IndexOf('\n');
                    text = firstBreak < 0 ? string.Empty : text.Substring(firstBreak + 1);
                }
                return text;
            }
        }
    }
}
