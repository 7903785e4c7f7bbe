/*
 * Turns an installer log into a bounded, redacted summary. ReadHeadTail pulls at most a capped
 * number of bytes from a stream, Decode picks UTF-16LE or UTF-8, and SplitLines breaks the text
 * into lines for Classify, TargetVersion and Tail. Classify looks for success and failure phrases.
 * On success it reports a stale result when the exe is marked not replaced, or when
 * UpdateNoticePolicy.IsNewerSafe holds for the running and targeted versions. Tail and Redact mask
 * user folder names and attribution values and cap each line's length. DecodeLogName and
 * IsValidSetupLogName together turn an escaped log name into a bare file name of the expected
 * pattern, or refuse it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Sylevik.Core
{
    // The bounded post-mortem of an installer log. The caller opens the file and hands
    // this class its bytes or lines.
    public static class InstallerLog
    {
        // Tail is line-based, not byte-based.
        public const int TailLines = 40;
        /// <summary>
        /// Maximum characters Redact keeps; a longer line is cut to this length plus an ellipsis,
        /// 471 characters in all.
        /// </summary>
        public const int LineLimit = 470;
        /// <summary>
        /// 524288 bytes, that is 512 KiB.
        /// </summary>
        public const int ReadCap = 524288;

        private static readonly Regex ExpectedVersion = new Regex(
            @"\bexpected=(\d+(?:\.\d+){2,3})",
            RegexOptions.CultureInvariant);

        // Fallback, consulted only on the "original setup exe filename" line.
        private static readonly Regex SetupFileVersion = new Regex(
            @"Sylevik(?:Legacy)?Setup-(\d+\.\d+\.\d+)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        // Everything after Users\ is personal.
        private static readonly Regex UserPath = new Regex(
            @"([A-Za-z]:\\Users\\)[^\\]+",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Anchored at both ends: the whole name must be Setup Log, a dashed four-two-two digit
        /// date, a space, # with three or four digits, then .txt.
        /// </summary>
        private static readonly Regex SetupLogName = new Regex(
            @"^Setup Log \d{4}-\d{2}-\d{2} #\d{3,4}\.txt$",
            RegexOptions.CultureInvariant);

        private static readonly Regex AttributionKey = new Regex(
            // The value is either quoted (closing quote optional) or a run of non-space,
            // non-quote characters; an already redacted /AID=<n> is left alone.
            @"/AID=(?!<[0-9]+>)(""[^""]*""?|[^\s""]+)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private static readonly Regex AttributionToken = new Regex(
            // _aid_<tok> - the token spells the key inside it.
            @"_aid_([A-Za-z0-9_-]+)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Success outranks failure, so a log that succeeds but also holds a failure phrase is Ok
        /// or OkStale. Matching is a lower-cased substring search, so abort also matches words such
        /// as aborted.
        /// </summary>
        public static InstallerLogOutcome Classify(IEnumerable<string> lines, string currentVersion)
        {
            bool failed = false;
            bool succeeded = false;
            bool exeNotReplaced = false;
            var all = new List<string>();
            foreach (string raw in lines)
            {
                string line = raw ?? string.Empty;
                all.Add(line);
                string lower = line.ToLowerInvariant();
                if (lower.Contains("installation process succeeded"))
                {
                    succeeded = true;
                }

                if (lower.Contains("exe_not_replaced"))
                {
                    exeNotReplaced = true;
                }

                if (lower.Contains("rollback")
                    || lower.Contains("installation process failed")
                    || lower.Contains("setup exited")
                    || lower.Contains("fatal exception")
                    || lower.Contains("abort")
                    || lower.Contains("failed to")
                    || lower.Contains("access is denied")
                    || lower.Contains("отказано в доступе")
                    || lower.Contains("error:"))
                {
                    failed = true;
                }
            }

            if (succeeded)
            {
                if (exeNotReplaced)
                {
                    return InstallerLogOutcome.OkStale;
                }

                // An attempt that ended OK but left an older exe behind is stale.
                string target = TargetVersion(all);
                // A succeeded log needs both a non-empty current version and a found target for
                // this check; otherwise it is Ok.
                if (!string.IsNullOrEmpty(currentVersion) && target != null
                    && UpdateNoticePolicy.IsNewerSafe(currentVersion, target))
                {
                    return InstallerLogOutcome.OkStale;
                }

                return InstallerLogOutcome.Ok;
            }

            if (failed)
            {
                return InstallerLogOutcome.Failed;
            }

            // With neither success nor any failure phrase, an empty log included, the outcome is
            // Unknown.
            return InstallerLogOutcome.Unknown;
        }

        // The first expected= on an exe_ line wins; otherwise the version in the setup
        // file name, taken from the first line that declares it.
        public static string TargetVersion(IEnumerable<string> lines)
        {
            string fromFileName = null;
            foreach (string raw in lines)
            {
                string line = raw ?? string.Empty;
                // Returns at the first line carrying both expected= and the case-sensitive text
                // exe_, even if a file-name version was seen earlier. Example: a line holding
                // exe_check expected=2.4.1 yields 2.4.1.
                Match expected = ExpectedVersion.Match(line);
                if (expected.Success && line.IndexOf("exe_", StringComparison.Ordinal) >= 0)
                {
                    return expected.Groups[1].Value;
                }

                // The first line that names the original setup exe filename and also matches
                // SetupFileVersion sets the fallback. A line with the phrase but no match leaves
                // it open for later lines.
                if (fromFileName == null && line.ToLowerInvariant().Contains("original setup exe filename"))
                {
                    Match fileVersion = SetupFileVersion.Match(line);
                    if (fileVersion.Success)
                    {
                        fromFileName = fileVersion.Groups[1].Value;
                    }
                }
            }

            // null when neither form appears.
            return fromFileName;
        }

        public static List<string> Tail(IEnumerable<string> lines)
        {
            return Tail(lines, TailLines);
        }

        // Non-empty lines only, each redacted, the last max of them.
        public static List<string> Tail(IEnumerable<string> lines, int max)
        {
            var kept = new List<string>();
            foreach (string raw in lines)
            {
                // Trailing whitespace is trimmed and lines left empty are dropped before counting,
                // so blank lines never take a tail slot.
                string line = (raw ?? string.Empty).TrimEnd();
                if (line.Length != 0)
                {
                    kept.Add(Redact(line));
                }
            }

            if (kept.Count <= max)
            {
                return kept;
            }

            // Example: 55 kept lines with max 40 return entries 15 through 54.
            return kept.GetRange(kept.Count - max, max);
        }

        // Attribution values are replaced by their length.
        public static string RedactAttribution(string line)
        {
            // Key values are replaced before tokens. Neither pattern matches the markers they
            // write, so redacting a line twice changes nothing.
            string keyRedacted = AttributionKey.Replace(line ?? string.Empty, match =>
                "/AID=<" + KeyValueLength(match.Groups[1].Value).ToString(CultureInfo.InvariantCulture) + ">");
            return AttributionToken.Replace(keyRedacted, match =>
                "_aid_<" + match.Groups[1].Value.Length.ToString(CultureInfo.InvariantCulture) + ">");
        }

        /// <summary>
        /// Counts the characters inside quotes. Examples: "abc" gives 3, an unclosed "abc gives 3,
        /// a lone quote gives 0, and unquoted abc gives 3.
        /// </summary>
        private static int KeyValueLength(string value)
        {
            int length = value.Length;
            if (length > 0 && value[0] == '"')
            {
                length--;
                if (length > 0 && value[value.Length - 1] == '"')
                {
                    length--;
                }
            }

            return length;
        }

        public static string Redact(string line)
        {
            // Attribution runs first, so its length markers reflect the raw values. The folder
            // segment after a drive's Users\ becomes <user>, and truncation measures the redacted
            // text.
            string redacted = UserPath.Replace(RedactAttribution(line), match => match.Groups[1].Value + "<user>");
            if (redacted.Length <= LineLimit)
            {
                return redacted;
            }

            return redacted.Substring(0, LineLimit) + "…";
        }

        // Decodes %NN hex escapes; anything else is copied as it stands.
        public static string DecodeLogName(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
            {
                return encoded;
            }

            var decoded = new StringBuilder(encoded.Length);
            for (int index = 0; index < encoded.Length; index++)
            {
                char character = encoded[index];
                // index + 2 < Length requires both hex digits to exist, so a trailing % or %4 is
                // copied unchanged. Example: Setup%20Log decodes to Setup Log, while %5C decodes
                // to a backslash that IsValidSetupLogName then refuses.
                if (character == '%' && index + 2 < encoded.Length
                    && IsHex(encoded[index + 1]) && IsHex(encoded[index + 2]))
                {
                    int value = (HexValue(encoded[index + 1]) << 4) | HexValue(encoded[index + 2]);
                    // Each escape yields one char from 0 to 255; escapes are never combined into
                    // UTF-8 sequences.
                    decoded.Append((char)value);
                    index += 2;
                }
                else
                {
                    decoded.Append(character);
                }
            }

            return decoded.ToString();
        }

        private static bool IsHex(char character)
        {
            return (character >= '0' && character <= '9')
                || (character >= 'A' && character <= 'F')
                || (character >= 'a' && character <= 'f');
        }

        private static int HexValue(char character)
        {
            if (character >= '0' && character <= '9')
            {
                return character - '0';
            }

            if (character >= 'A' && character <= 'F')
            {
                return character - 'A' + 10;
            }

            return character - 'a' + 10;
        }

        public static bool IsValidSetupLogName(string decodedName)
        {
            if (string.IsNullOrEmpty(decodedName)) return false;

            // A name that could leave the log folder is refused outright.
            if (decodedName.IndexOf('\\') >= 0 || decodedName.IndexOf('/') >= 0
                || decodedName.IndexOf(':') >= 0 || decodedName.IndexOf("..", StringComparison.Ordinal) >= 0)
                return false;

            return SetupLogName.IsMatch(decodedName);
        }

        // UTF-16LE when the file starts with FF FE, UTF-8 otherwise.
        public static string Decode(byte[] bytes)
        {
            if (bytes == null)
            {
                return string.Empty;
            }

            // FF FE marks UTF-16LE: the two marker bytes are skipped and each following pair is
            // joined low byte first. An odd final byte is dropped.
            if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
            {
                var text = new StringBuilder((bytes.Length - 2) / 2);
                for (int index = 2; index + 1 < bytes.Length; index += 2)
                {
                    text.Append((char)(bytes[index] | (bytes[index + 1] << 8)));
                }

                return text.ToString();
            }

            try
            {
                // Without the FF FE marker the bytes are decoded as UTF-8 with throwOnInvalidBytes
                // false, so malformed sequences become replacement characters.
                return new UTF8Encoding(false, false).GetString(bytes);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static List<string> SplitLines(string text)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return lines;
            }

            // CRLF is collapsed first, then any lone CR. Example: a\r\nb\rc\n gives a, b, c once
            // the trailing empty entry is removed below.
            lines.AddRange(text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'));
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }

            return lines;
        }

        // Files over the cap are read as their first and last halves with a marker line
        // between them, written in the file's own encoding.
        public static byte[] ReadHeadTail(Stream stream, long size, int readCap)
        {
            // A file within the cap is read whole, up to readCap bytes, from the stream's current
            // position.
            if (size <= readCap)
            {
                return ReadUpTo(stream, readCap);
            }

            int half = readCap / 2;
            byte[] head = ReadUpTo(stream, half);
            // tailStart moves back to an even offset to keep UTF-16 pairs aligned. Example: size
            // 1000001 and readCap 524288 give half 262144, and tailStart 737857 becomes 737856.
            // The tail then covers bytes 737856 to 999999, so the last byte is not read.
            long tailStart = size - half;
            if (tailStart % 2 != 0)
            {
                tailStart--;
            }

            // The stream must support seeking, and the head read above treats its starting
            // position as offset 0.
            stream.Seek(tailStart, SeekOrigin.Begin);
            byte[] tail = ReadUpTo(stream, half);
            // The marker is written in UTF-16LE when the head starts with FF FE, so Decode reads
            // it in the same encoding as the bytes around it.
            bool utf16 = head.Length > 1 && head[0] == 0xFF && head[1] == 0xFE;
            string marker = "\ninstaller_log_truncated original_bytes="
                + size.ToString(CultureInfo.InvariantCulture) + "\n";
            byte[] markerBytes = utf16 ? Encoding.Unicode.GetBytes(marker) : new UTF8Encoding(false).GetBytes(marker);
            var result = new byte[head.Length + markerBytes.Length + tail.Length];
            Buffer.BlockCopy(head, 0, result, 0, head.Length);
            Buffer.BlockCopy(markerBytes, 0, result, head.Length, markerBytes.Length);
            Buffer.BlockCopy(tail, 0, result, head.Length + markerBytes.Length, tail.Length);
            return result;
        }

        private static byte[] ReadUpTo(Stream stream, int count)
        {
            var buffer = new byte[count];
            int total = 0;
            // Stream.Read may return fewer bytes than asked, so reads repeat until count bytes
            // arrive or the stream ends; a short buffer is then trimmed.
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read <= 0)
                {
                    break;
                }

                total += read;
            }

            if (total != count)
            {
                Array.Resize(ref buffer, total);
            }

            return buffer;
        }

        public static string OutcomeLine(InstallerLogOutcome outcome, int lineCount, long ageSeconds, long bytes, string version)
        {
            // Values are neither clamped nor redacted here; a null version prints as none.
            return "installer_log outcome=" + Wire(outcome)
                 + " lines=" + lineCount.ToString(CultureInfo.InvariantCulture)
                 + " age_s=" + ageSeconds.ToString(CultureInfo.InvariantCulture)
                 + " bytes=" + bytes.ToString(CultureInfo.InvariantCulture)
                 + " version=" + (version ?? "none");
        }

        public static string TailLine(int index1Based, int total, string text)
        {
            // Example: index 3 of 40 renders installer_tail 3/40: followed by the text.
            return "installer_tail " + index1Based.ToString(CultureInfo.InvariantCulture)
                 + "/" + total.ToString(CultureInfo.InvariantCulture) + ": " + text;
        }

        public static string Wire(InstallerLogOutcome outcome)
        {
            switch (outcome)
            {
                case InstallerLogOutcome.Ok:
                    return "ok";
                case InstallerLogOutcome.OkStale:
                    return "ok_stale";
                case InstallerLogOutcome.Failed:
                    return "failed";
                // Unknown and any unlisted enum value both map to unknown.
                default:
                    return "unknown";
            }
        }
    }
}
