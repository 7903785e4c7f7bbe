using System;
using System.Collections.Generic;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The framing of a <c>multipart/form-data</c> body with one file part. The file bytes are
    /// streamed between the prologue and the epilogue, so the whole body never sits in memory and
    /// its length is known before sending.
    /// </summary>
    public static class MultipartForm
    {
        /// <summary>The form field the file travels in.</summary>
        public const string FieldName = "file";

        private static readonly Dictionary<string, string> MimeByExtension = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "png", "image/png" }, { "jpg", "image/jpeg" }, { "jpeg", "image/jpeg" }, { "webp", "image/webp" },
            { "pdf", "application/pdf" },
            { "docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { "txt", "text/plain" }, { "log", "text/plain" }, { "mp4", "video/mp4" },
        };

        /// <summary>A boundary no file body is expected to contain: a fixed prefix and 32 random hex digits.</summary>
        public static string BuildBoundary()
        {
            return "----SylevikFormBoundary" + Guid.NewGuid().ToString("N");
        }

        public static string ContentType(string boundary)
        {
            return "multipart/form-data; boundary=" + boundary;
        }

        /// <summary>The opening of a picture part: the name is not known, only that it is a picture.</summary>
        public static byte[] BuildPrologue(string boundary)
        {
            return Prologue(boundary, "filename=\"image\"", "image/*");
        }

        /// <summary>The opening of a file part under its own name. The name is sent plain in ASCII and
        /// in full as UTF-8 (RFC 5987), so a Cyrillic name arrives intact.</summary>
        public static byte[] BuildPrologue(string boundary, string fileName)
        {
            string name = string.IsNullOrEmpty(fileName) ? "file" : fileName;
            StringBuilder ascii = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                ascii.Append(c < 0x20 || c > 0x7E || c == '"' || c == '\\' ? '_' : c);
            }
            string disposition = "filename=\"" + ascii + "\"; filename*=UTF-8''" + Uri.EscapeDataString(name);
            string ext = AttachmentPolicy.ExtensionOf(name);
            string mime;
            if (ext == null || !MimeByExtension.TryGetValue(ext, out mime)) mime = "application/octet-stream";
            return Prologue(boundary, disposition, mime);
        }

        public static byte[] BuildEpilogue(string boundary)
        {
            return Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
        }

        private static byte[] Prologue(string boundary, string filename, string mime)
        {
            string head = "--" + boundary + "\r\n"
                + "Content-Disposition: form-data; name=\"" + FieldName + "\"; " + filename + "\r\n"
                + "Content-Type: " + mime + "\r\n\r\n";
            return Encoding.UTF8.GetBytes(head);
        }
    }
}
