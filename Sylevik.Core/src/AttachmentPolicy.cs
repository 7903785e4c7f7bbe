using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The rules for chat attachments: which files may be sent (by their content, not their name),
    /// how large, how many, what their ids look like, and how their names and types are shown.
    /// </summary>
    public static class AttachmentPolicy
    {
        public const int MaxPerMessage = 3;
        public const long ImageMaxBytes = 8L * 1024 * 1024;
        public const long FileMaxBytes = 20971520L;
        public const int MaxIdLength = 64;
        public const int MaxNameLength = 120;

        internal const string EmptyText = "Файл пуст — выберите другой";
        internal const string ImageTooLargeText = "Фото больше 8 МБ — уменьшите его или выберите другое";
        internal const string BadTypeText = "Можно прислать фото (PNG, JPEG, WebP), PDF, DOCX, XLSX, TXT или MP4";
        internal const string NotImageText = "Это не фото — можно прислать PNG, JPEG или WebP";

        /// <summary>How far into a file the type sniffing reads; an office file names its parts near the start.</summary>
        private const int SniffBytes = 64 * 1024;

        private static readonly Dictionary<string, string[]> MimeExtensions = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "image/png", new[] { "png" } },
            { "image/jpeg", new[] { "jpg", "jpeg" } },
            { "image/webp", new[] { "webp" } },
            { "application/pdf", new[] { "pdf" } },
            { "application/vnd.openxmlformats-officedocument.wordprocessingml.document", new[] { "docx" } },
            { "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", new[] { "xlsx" } },
            { "text/plain", new[] { "txt", "log" } },
            { "video/mp4", new[] { "mp4" } },
        };

        public static bool CanAddMore(int pending)
        {
            return pending < MaxPerMessage;
        }

        /// <summary>An id the service gave to an attachment. It goes into a URL path, so only
        /// letters, digits, '_' and '-' are accepted.</summary>
        public static bool IsValidId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength) return false;
            foreach (char c in id)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>Reads <c>count</c> bytes at <c>offset</c> from the open file (fewer at its end).</summary>
        public static Func<long, int, byte[]> ReaderOver(FileStream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            return delegate(long offset, int count)
            {
                stream.Position = offset;
                byte[] buffer = new byte[Math.Max(0, count)];
                int total = 0;
                while (total < buffer.Length)
                {
                    int n = stream.Read(buffer, total, buffer.Length - total);
                    if (n <= 0) break;
                    total += n;
                }
                if (total == buffer.Length) return buffer;
                byte[] shorter = new byte[total];
                Buffer.BlockCopy(buffer, 0, shorter, 0, total);
                return shorter;
            };
        }

        /// <summary>Judges a file of <paramref name="length"/> bytes by its first bytes.</summary>
        public static AttachmentCheck Classify(long length, Func<long, int, byte[]> read)
        {
            if (read == null) throw new ArgumentNullException("read");
            if (length <= 0) return Refuse(null, false, "empty", EmptyText);
            byte[] head = read(0, (int)Math.Min(length, SniffBytes));
            string kind = Sniff(head);
            if (kind == null) return Refuse(null, false, "bad_type", BadTypeText);
            bool image = kind == "png" || kind == "jpeg" || kind == "webp";
            if (image && length > ImageMaxBytes) return Refuse(kind, true, "too_large", ImageTooLargeText);
            if (!image && length > FileMaxBytes) return Refuse(kind, false, "too_large", ErrorFileTooLarge(FileMaxBytes));
            return new AttachmentCheck(true, kind, image, "ok", null);
        }

        /// <summary>A picture about to be uploaded as one: it must be a PNG, JPEG or WebP within the limit.</summary>
        public static AttachmentCheck Check(byte[] data)
        {
            if (data == null) return Refuse(null, false, "empty", EmptyText);
            AttachmentCheck check = Classify(data.Length, delegate(long offset, int count)
            {
                int take = (int)Math.Max(0, Math.Min(count, data.Length - offset));
                byte[] part = new byte[take];
                Buffer.BlockCopy(data, (int)offset, part, 0, take);
                return part;
            });
            if (check.Ok && !check.IsImage) return Refuse(check.Kind, false, "bad_type", NotImageText);
            return check;
        }

        private static AttachmentCheck Refuse(string kind, bool image, string result, string error)
        {
            return new AttachmentCheck(false, kind, image, result, error);
        }

        private static string Sniff(byte[] b)
        {
            if (b == null || b.Length == 0) return null;
            if (StartsWith(b, 0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)) return "png";
            if (StartsWith(b, 0, 0xFF, 0xD8, 0xFF)) return "jpeg";
            if (StartsWith(b, 0, (byte)'R', (byte)'I', (byte)'F', (byte)'F') && StartsWith(b, 8, (byte)'W', (byte)'E', (byte)'B', (byte)'P')) return "webp";
            if (StartsWith(b, 0, (byte)'%', (byte)'P', (byte)'D', (byte)'F', (byte)'-')) return "pdf";
            if (StartsWith(b, 4, (byte)'f', (byte)'t', (byte)'y', (byte)'p')) return "mp4";
            if (StartsWith(b, 0, (byte)'P', (byte)'K', 3, 4))
            {
                // An Office file is a zip whose part names tell the document kind.
                string names = Encoding.ASCII.GetString(b);
                if (names.IndexOf("word/", StringComparison.Ordinal) >= 0) return "docx";
                if (names.IndexOf("xl/", StringComparison.Ordinal) >= 0) return "xlsx";
                return null;
            }
            return IsText(b) ? "txt" : null;
        }

        private static bool StartsWith(byte[] data, int at, params byte[] magic)
        {
            if (data.Length < at + magic.Length) return false;
            for (int i = 0; i < magic.Length; i++)
            {
                if (data[at + i] != magic[i]) return false;
            }
            return true;
        }

        /// <summary>Plain text: UTF-8 without NUL or other binary control bytes. A sequence cut at the
        /// end of the sniffed part still counts.</summary>
        private static bool IsText(byte[] b)
        {
            int i = 0;
            while (i < b.Length)
            {
                byte c = b[i];
                if (c < 0x80)
                {
                    if (c < 0x20 && c != '\t' && c != '\n' && c != '\r' && c != '\f') return false;
                    i++;
                    continue;
                }
                int extra = c >= 0xF0 && c <= 0xF4 ? 3 : c >= 0xE0 ? 2 : c >= 0xC2 && c < 0xE0 ? 1 : -1;
                if (extra < 0 || c > 0xF4) return false;
                for (int k = 1; k <= extra; k++)
                {
                    if (i + k >= b.Length) return true;
                    if ((b[i + k] & 0xC0) != 0x80) return false;
                }
                i += extra + 1;
            }
            return true;
        }

        public static string ErrorFileTooLarge(long limitBytes)
        {
            long mb = Math.Max(1, limitBytes / (1024 * 1024));
            return "Файл больше " + mb.ToString(System.Globalization.CultureInfo.InvariantCulture) + " МБ — выберите другой";
        }

        /// <summary>The service's own refusal text when it is a readable sentence for people,
        /// else <paramref name="fallback"/> (an error code, a raw HTML page or nothing).</summary>
        public static string ServerRefusalText(string serverText, string fallback)
        {
            if (string.IsNullOrWhiteSpace(serverText)) return fallback;
            string text = serverText.Trim();
            if (text.Length > 200 || text.IndexOf('<') >= 0 || text.IndexOf('\n') >= 0) return fallback;
            // A bare code such as "too_large" or "http_413" is no text for people.
            if (text.IndexOf(' ') < 0) return fallback;
            return text;
        }

        /// <summary>A name safe to show and to save under: no folders, no characters Windows refuses,
        /// at most <see cref="MaxNameLength"/> characters, the extension kept. An empty name becomes
        /// "файл" with the extension of <paramref name="mime"/>.</summary>
        public static string SafeFileName(string name, string mime)
        {
            string raw = name ?? string.Empty;
            int slash = Math.Max(raw.LastIndexOf('/'), raw.LastIndexOf('\\'));
            if (slash >= 0) raw = raw.Substring(slash + 1);
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                if (c < ' ' || c == 0x7F || Array.IndexOf(invalid, c) >= 0 || "<>:\"/\\|?*".IndexOf(c) >= 0) sb.Append('_');
                else sb.Append(c);
            }
            string clean = sb.ToString().Trim().Trim('.', ' ');
            if (clean.Trim('_').Length == 0)
            {
                string[] ext = ExtensionsForMime(mime);
                return ext.Length > 0 ? "файл." + ext[0] : "файл";
            }
            if (clean.Length > MaxNameLength)
            {
                string ext = ExtensionOf(clean);
                int keep = MaxNameLength - (ext == null ? 0 : ext.Length + 1);
                clean = clean.Substring(0, Math.Max(1, keep)).TrimEnd('.', ' ') + (ext == null ? string.Empty : "." + ext);
            }
            return clean;
        }

        /// <summary>The extension in lower case without the dot; null when the name has none.</summary>
        public static string ExtensionOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            int dot = name.LastIndexOf('.');
            if (dot <= 0 || dot == name.Length - 1) return null;
            string ext = name.Substring(dot + 1);
            if (ext.IndexOfAny(new[] { '/', '\\', ' ' }) >= 0) return null;
            return ext.ToLowerInvariant();
        }

        /// <summary>The extensions a type is saved with; empty for a type the chat does not know.</summary>
        public static string[] ExtensionsForMime(string mime)
        {
            if (string.IsNullOrEmpty(mime)) return new string[0];
            int semi = mime.IndexOf(';');
            string bare = (semi >= 0 ? mime.Substring(0, semi) : mime).Trim();
            string[] found;
            return MimeExtensions.TryGetValue(bare, out found) ? (string[])found.Clone() : new string[0];
        }

        /// <summary>A short type label: the known extension of the name (PDF, DOCX, …), else of the
        /// type, else "Файл".</summary>
        public static string TypeLabel(string mime, string name)
        {
            string ext = ExtensionOf(name);
            if (ext != null)
            {
                foreach (string[] known in MimeExtensions.Values)
                {
                    if (Array.IndexOf(known, ext) >= 0) return ext.ToUpperInvariant();
                }
            }
            string[] byMime = ExtensionsForMime(mime);
            return byMime.Length > 0 ? byMime[0].ToUpperInvariant() : "Файл";
        }
    }
}
