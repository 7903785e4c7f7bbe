using System;
using System.Diagnostics;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Journal lines about chat attachments: what was picked and how the rules judged it, and how
    /// each upload and each message with attachments went (time taken, backend host index, error
    /// code). Only kinds, sizes and codes are written, never names or contents.
    /// </summary>
    public static class ChatAttachLog
    {
        /// <summary>The log word of a check: ok, empty, too_large, bad_type; read_failed when the
        /// file could not be read at all.</summary>
        public static string AttachResult(AttachmentCheck check)
        {
            return check == null ? "read_failed" : check.Result;
        }

        public static void NoteAttach(AttachmentCheck check, long length)
        {
            NoteAttach(check == null ? null : check.Kind, length, AttachResult(check));
        }

        public static void NoteAttach(string kind, long bytes, string result)
        {
            CoreLog.Write("chat_attach kind=" + (kind ?? "other")
                + " bytes=" + bytes.ToString(CultureInfo.InvariantCulture)
                + " result=" + (result ?? "unknown"));
        }

        /// <summary>Runs one upload and logs it; the upload's own exception is passed on.</summary>
        public static ChatAttachment Upload(string kind, long bytes, int endpoint, Func<ChatAttachment> upload)
        {
            return Timed("chat_attach_upload kind=" + (kind ?? "other")
                + " bytes=" + bytes.ToString(CultureInfo.InvariantCulture), endpoint, upload);
        }

        /// <summary>Runs the send of a message with <paramref name="count"/> attachments and logs it.</summary>
        public static SentMessage Send(int count, int endpoint, Func<SentMessage> send)
        {
            return Timed("chat_attach_send count=" + count.ToString(CultureInfo.InvariantCulture), endpoint, send);
        }

        private static T Timed<T>(string head, int endpoint, Func<T> call)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string tail = " host=" + endpoint.ToString(CultureInfo.InvariantCulture) + " ms=";
            try
            {
                T result = call();
                CoreLog.Write(head + tail + watch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " result=ok");
                return result;
            }
            catch (Exception ex)
            {
                ApiException api = ex as ApiException;
                string code = api != null
                    ? api.StatusCode.ToString(CultureInfo.InvariantCulture) + " " + api.Code
                    : ex.GetType().Name;
                CoreLog.Write(head + tail + watch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " result=fail " + code);
                throw;
            }
        }
    }
}
