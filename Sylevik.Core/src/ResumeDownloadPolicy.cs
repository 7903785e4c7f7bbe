using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// How an interrupted installer download is continued: the bytes so far stay in a ".part" file
    /// next to the target, each attempt asks for the rest with a Range request, and the part is
    /// dropped when the server cannot continue it or the resume stops moving.
    /// </summary>
    public static class ResumeDownloadPolicy
    {
        /// <summary>Attempts in a row that added nothing before the part is thrown away.</summary>
        public const int MaxStalls = 2;

        public static string PartPathFor(string target)
        {
            return target + ".part";
        }

        /// <summary>The part already holds the whole file; only the move is left. An unknown total (0) is never complete.</summary>
        public static bool IsComplete(long existing, long expectedTotal)
        {
            return expectedTotal > 0 && existing == expectedTotal;
        }

        /// <summary>The part is longer than the file on the server, so it is not a prefix of it.</summary>
        public static bool ShouldDiscardPart(long existing, long expectedTotal)
        {
            return expectedTotal > 0 && existing > expectedTotal;
        }

        /// <summary>Ask only for the rest when some bytes are kept and the file is not known to be complete.</summary>
        public static bool ShouldResume(long existing, long expectedTotal)
        {
            return existing > 0 && (expectedTotal <= 0 || existing < expectedTotal);
        }

        /// <summary>The server answered with something other than 206 while bytes were kept: it sends
        /// the whole file, so the part must start again.</summary>
        public static bool MustRestartFile(int status, long existing)
        {
            return existing > 0 && status != 206;
        }

        /// <summary>416: the server refused the range, so the kept bytes are useless.</summary>
        public static bool MustRestartOnRangeRejected(int status)
        {
            return status == 416;
        }

        /// <summary>Resuming has stopped moving: the part did not grow for <see cref="MaxStalls"/> attempts.</summary>
        public static bool ShouldGiveUpResuming(long sizeBefore, long sizeNow, int stalls)
        {
            return sizeNow > 0 && sizeNow <= sizeBefore && stalls >= MaxStalls;
        }

        /// <summary>The total of "bytes a-b/total"; 0 when the header is missing, the total unknown ("*") or unreadable.</summary>
        public static long TotalFromContentRange(string header)
        {
            if (string.IsNullOrEmpty(header)) return 0;
            int slash = header.LastIndexOf('/');
            if (slash < 0) return 0;
            long total;
            return long.TryParse(header.Substring(slash + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out total) ? total : 0;
        }
    }
}
