/*
 * Covers the support chat client and the rules around it. AttachmentPolicy classifies picked files
 * by their leading bytes and their size. SupportGate reads whether support is closed, either from
 * a gate object or from a refusal's context. SupportContacts keeps only links that may be opened,
 * and ChatActionMemory keeps button results as a string. SupportChatApi runs against a local
 * listener to check how messages, attachments and actions are parsed, how afterId advances from
 * one fetch to the next, how uploads are framed as multipart, and how refusals and network
 * failures become ApiException while LastGate is updated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class SupportChatTests
    {
        /// <summary>
        /// Minimal leading bytes that the policy classifies as png, reused both by the file check
        /// and by the size-limit readers.
        /// </summary>
        private static readonly byte[] PngHead = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 };

        /// <summary>
        /// Writes the bytes to a temp file, then classifies them through a reader over the open
        /// stream, using the stream length as the size. The finally block deletes the file even if
        /// classification throws.
        /// </summary>
        private static AttachmentCheck CheckFile(byte[] content)
        {
            // The way the chat window checks a picked file: open it, then classify through a reader.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, content);
            try
            {
                // Read access with FileShare.Read lets another program keep the picked file open
                // while it is checked.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    return AttachmentPolicy.Classify(stream.Length, AttachmentPolicy.ReaderOver(stream));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void PickedFileIsCheckedByTheAttachmentRules()
        {
            AttachmentCheck png = CheckFile(PngHead);
            Assert.True(png.Ok);
            Assert.True(png.IsImage);
            Assert.Equal("png", png.Kind);

            // Plain UTF-8 text with non-ASCII letters and a CRLF ending still counts as txt.
            AttachmentCheck log = CheckFile(Encoding.UTF8.GetBytes("2026-12-01 ошибка подключения\r\n"));
            Assert.True(log.Ok);
            Assert.False(log.IsImage);
            Assert.Equal("txt", log.Kind);

            // A renamed program is judged by its bytes, not its name.
            AttachmentCheck exe = CheckFile(new byte[] { (byte)'M', (byte)'Z', 0x90, 0, 3, 0, 0, 0 });
            Assert.False(exe.Ok);
            // AttachResult maps a refused check to the log code bad_type, and the error text
            // mentions PDF.
            Assert.Equal("bad_type", ChatAttachLog.AttachResult(exe));
            Assert.Contains("PDF", exe.Error);

            // An empty file is refused.
            Assert.False(CheckFile(new byte[0]).Ok);
        }

        [Fact]
        public void SizeLimitsDependOnWhetherItIsAPicture()
        {
            // Classify takes a reader of offset and count, so the tests can pass fixed header
            // bytes here instead of a file. These readers ignore both arguments.
            Func<long, int, byte[]> png = (offset, count) => PngHead;
            Func<long, int, byte[]> pdf = (offset, count) => Encoding.ASCII.GetBytes("%PDF-1.7\n");
            // One byte over ImageMaxBytes refuses a picture but not a PDF, and a PDF is refused
            // one byte over FileMaxBytes, so the file limit lies above the picture limit.
            Assert.False(AttachmentPolicy.Classify(AttachmentPolicy.ImageMaxBytes + 1, png).Ok);
            Assert.True(AttachmentPolicy.Classify(AttachmentPolicy.ImageMaxBytes + 1, pdf).Ok);
            Assert.False(AttachmentPolicy.Classify(AttachmentPolicy.FileMaxBytes + 1, pdf).Ok);
            // Only pictures go through the picture upload.
            Assert.False(AttachmentPolicy.Check(Encoding.ASCII.GetBytes("%PDF-1.7\n")).Ok);
            // CanAddMore takes the number already attached: with 2 one more is allowed, with 3
            // none.
            Assert.True(AttachmentPolicy.CanAddMore(2));
            Assert.False(AttachmentPolicy.CanAddMore(3));
        }

        [Fact]
        public void NamesAndIdsAreMadeSafe()
        {
            // SafeFileName drops directory parts, including parent steps and backslashes, and
            // keeps only the last segment.
            Assert.Equal("evil.txt", AttachmentPolicy.SafeFileName(@"..\..\evil.txt", "text/plain"));
            // A colon is replaced by an underscore.
            Assert.Equal("a_b.pdf", AttachmentPolicy.SafeFileName("a:b.pdf", null));
            // A blank name falls back to a default name whose extension follows the MIME type.
            Assert.Equal("файл.pdf", AttachmentPolicy.SafeFileName("  ", "application/pdf"));
            // TypeLabel ignores the charset parameter and gives an upper-case extension label, so
            // text/plain becomes TXT rather than its subtype.
            Assert.Equal("TXT", AttachmentPolicy.TypeLabel("text/plain; charset=utf-8", null));
            // Letters, underscores and hyphens are accepted in ids, a path-like id is rejected,
            // and an empty action id is invalid.
            Assert.True(AttachmentPolicy.IsValidId("att_x-1"));
            Assert.False(AttachmentPolicy.IsValidId("att/../x"));
            Assert.False(ChatActions.IsValidId(""));
        }

        [Fact]
        public void ClosedSupportIsReadFromTheGateOrTheRefusal()
        {
            // Parse reads the gate object inside a messages body. Without a gate it returns null
            // rather than an open gate.
            SupportGate open = SupportGate.Parse(Json.ParseObject("{\"messages\":[],\"gate\":{\"blocked\":false,\"allowRead\":true,\"rev\":1}}"));
            Assert.False(open.Blocked);
            SupportGate closed = SupportGate.Parse(Json.ParseObject(
                "{\"gate\":{\"blocked\":true,\"allowRead\":false,\"title\":\"Профилактика\",\"until\":\"2026-12-01T12:00:00Z\",\"rev\":2}}"));
            Assert.True(closed.Blocked);
            Assert.False(closed.AllowRead);
            // until is read as a UTC instant.
            Assert.Equal(new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc), closed.UntilUtc);
            // blocked, allowRead and rev all change between the two gates, so Differs is true.
            Assert.True(SupportGate.Differs(open, closed));
            Assert.Null(SupportGate.Parse(Json.ParseObject("{\"messages\":[]}")));
            // support_disabled without a context still closes support.
            Assert.True(SupportGate.FromErrorContext(null).Blocked);
        }

        [Fact]
        public void ContactsKeepOnlyLinksTheShellMayOpen()
        {
            // The email entry carries a file URL, so Parse drops the whole entry instead of
            // keeping the address without a link. The https entry is kept, and its username gains
            // an @ prefix as Label.
            SupportContacts contacts = SupportContacts.Parse(
                "{\"telegram\":{\"username\":\"sylevik_support\",\"url\":\"https://t.me/sylevik_support\"},"
                + "\"email\":{\"address\":\"support@sylevik.example\",\"url\":\"file:///C:/Windows/system32/calc.exe\"},"
                + "\"responseTime\":\"обычно в течение часа\"}");
            Assert.Equal("@sylevik_support", contacts.Telegram.Label);
            Assert.Null(contacts.Email);
            // StatusLine capitalises the first letter of responseTime. Its second argument is what
            // comes back when the contacts are null.
            Assert.Equal("Обычно в течение часа", SupportContacts.StatusLine(contacts, "x"));
            // A body that is not JSON yields null instead of throwing.
            Assert.Null(SupportContacts.Parse("<html>"));
            Assert.Equal("x", SupportContacts.StatusLine(null, "x"));
        }

        [Fact]
        public void ActionResultsAreRememberedAcrossRestarts()
        {
            // Serialize followed by Parse brings both results back, which is how they outlast a
            // restart.
            ChatActionMemory memory = new ChatActionMemory();
            memory.Remember("ca_1", ChatActionResult.Done);
            memory.Remember("ca_2", ChatActionResult.Unavailable);
            ChatActionMemory back = ChatActionMemory.Parse(memory.Serialize());
            Assert.Equal(ChatActionResult.Done, back.Lookup("ca_1"));
            Assert.Equal(ChatActionResult.Unavailable, back.Lookup("ca_2"));
            // Unreadable text parses into an empty memory, so a lookup gives None instead of
            // throwing.
            Assert.Equal(ChatActionResult.None, ChatActionMemory.Parse("garbage;;=x").Lookup("ca_1"));
        }
    
        /// <summary>
        /// Three messages: a support one with an image, a file inside attachments, a file in files
        /// and five actions; a user one with an action; and one without an id, which is dropped, so
        /// two come back. A gate with rev 4 comes alongside.
        /// </summary>
        private const string MessagesBody =
            "{\"messages\":["
            + "{\"id\":12,\"author\":\"support\",\"text\":\"Пришлите логи\",\"ts\":\"2026-12-01T10:00:00Z\","
            + "\"attachments\":[{\"id\":\"att_img\",\"bytes\":1234,\"mime\":\"image/png\",\"width\":640,\"height\":360},"
            + "{\"kind\":\"file\",\"id\":\"att_doc\",\"name\":\"..\\\\report.pdf\",\"mime\":\"application/pdf\",\"bytes\":10}],"
            + "\"files\":[{\"kind\":\"file\",\"id\":\"att_log\",\"name\":\"sylevik.log\",\"mime\":\"text/plain\",\"bytes\":10,\"available\":false}],"
            + "\"actions\":[{\"id\":\"ca_1\",\"kind\":\"mode_full\",\"label\":\"  Весь\\n трафик \",\"done\":\"\"},"
            + "{\"id\":\"ca_1\",\"kind\":\"send_logs\"},{\"id\":\"bad id\",\"kind\":\"send_logs\"},{\"id\":\"ca_2\",\"kind\":\"teleport\"},"
            + "{\"id\":\"ca_3\",\"kind\":\"send_logs\",\"label\":\"\",\"done\":\"done\"}]},"
            + "{\"id\":13,\"author\":\"user\",\"text\":\"вот\",\"ts\":\"2026-12-01T10:01:00Z\",\"actions\":[{\"id\":\"ca_9\",\"kind\":\"send_logs\"}]},"
            + "{\"author\":\"support\",\"text\":\"без id\"}],"
            + "\"gate\":{\"blocked\":false,\"allowRead\":true,\"rev\":4}}";

        [Fact]
        public void MessagesBodyIsParsedIntoMessagesWithAttachmentsAndActions()
        {
            // The first fetch asks with afterId=0 and gets the full body; any other query gets an
            // empty list.
            using (var server = new ListenerServer(seen => ListenerServer.Json(200,
                seen.PathAndQuery.EndsWith("afterId=0") ? MessagesBody : "{\"messages\":[]}")))
            {
                var chat = new SupportChatApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000);
                // FetchNew takes the token and asks only for messages after the last id it has
                // seen.
                List<ChatMessage> messages = chat.FetchNew("tok");
                Assert.Equal(2, messages.Count);

                ChatMessage support = messages[0];
                Assert.False(support.FromUser);
                Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc), support.TsUtc);
                // Only the image stays in Attachments; the entry of kind file inside attachments
                // moves to Files.
                Assert.Equal("att_img", Assert.Single(support.Attachments).Id);
                Assert.Equal(640, support.Attachments[0].Width);
                // Files lists the entries from files first and the file-kind attachments after
                // them, so att_log comes before att_doc. The name with a parent step is cut down
                // to its last segment.
                Assert.Equal(new[] { "att_log", "att_doc" }, support.Files.ConvertAll(f => f.Id));
                // available set to false is kept as a flag; the file is not dropped.
                Assert.False(support.Files[0].Available);
                Assert.Equal("report.pdf", support.Files[1].Name);

                // Duplicate ids, bad ids and unknown kinds are dropped; labels are cleaned.
                Assert.Equal(2, support.Actions.Count);
                // ca_1, the id containing a space, and the unknown kind teleport are dropped,
                // which leaves ca_1 and ca_3 in their original order.
                Assert.Equal(ChatActionKind.ModeFull, support.Actions[0].Kind);
                // Leading and trailing spaces are trimmed, and the inner newline with its spaces
                // collapses into one space.
                Assert.Equal("Весь трафик", support.Actions[0].Label);
                // ca_3 has the done string done, which maps to Done, and its empty label falls
                // back to DefaultLabel for its kind.
                Assert.Equal(ChatActionResult.Done, support.Actions[1].Done);
                Assert.Equal(ChatActions.DefaultLabel(ChatActionKind.SendLogs), support.Actions[1].Label);

                // The user's own message never carries buttons.
                Assert.True(messages[1].FromUser);
                // For the user's message Actions is null, not an empty list.
                Assert.Null(messages[1].Actions);
                // LastGate keeps the gate read from the latest messages body.
                Assert.Equal(4, chat.LastGate.Rev);

                chat.FetchNew("tok");
                // The second fetch asks after id 13, the highest id received, even though a later
                // entry in the body had no id.
                Assert.EndsWith("afterId=13", server.Requests[1].PathAndQuery);
            }
        }

        [Fact]
        public void MessageWithAnAttachmentIsSentAsMultipart()
        {
            // Requests to the attachments path get an attachment record; every other request is
            // treated as the send and gets a message id and a timestamp.
            using (var server = new ListenerServer(seen => seen.PathAndQuery == "/app/v1/chat/attachments"
                ? ListenerServer.Json(200, "{\"id\":\"att_new\",\"kind\":\"image\",\"mime\":\"image/png\",\"bytes\":12,\"width\":0,\"height\":0}")
                : ListenerServer.Json(200, "{\"id\":21,\"ts\":\"2026-12-01T10:05:00Z\"}")))
            {
                var chat = new SupportChatApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000);
                byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 };
                // UploadAttachment takes raw bytes and returns the parsed record together with the
                // HTTP status of the upload.
                ChatAttachment uploaded = chat.UploadAttachment("tok", png);
                Assert.Equal("att_new", uploaded.Id);
                Assert.Equal(200, uploaded.UploadStatus);

                var upload = server.Requests[0];
                string contentType = upload.Headers["Content-Type"];
                Assert.StartsWith("multipart/form-data; boundary=", contentType);
                // The boundary is whatever follows the first '=' in Content-Type. The checks below
                // follow the framing exactly: the opening delimiter with the file part, and the
                // closing delimiter with a trailing CRLF.
                string boundary = contentType.Substring(contentType.IndexOf('=') + 1);
                Assert.StartsWith("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"", upload.Body);
                Assert.Contains("Content-Type: image/", upload.Body);
                Assert.EndsWith("\r\n--" + boundary + "--\r\n", upload.Body);

                // SendMessage posts the text and the uploaded ids as JSON with the token as a
                // bearer header, and the id in the reply becomes SentMessage.Id.
                SentMessage sent = chat.SendMessage("tok", "вот скриншот", new List<string> { uploaded.Id });
                Assert.Equal(21, sent.Id);
                var body = Json.ParseObject(server.Requests[1].Body);
                // Json.ParseObject returns arrays as lists of objects, hence the cast.
                Assert.Equal("att_new", ((List<object>)body["attachmentIds"])[0]);
                Assert.Equal("Bearer tok", server.Requests[1].Headers["Authorization"]);
            }
        }

        [Fact]
        public void FileKeepsItsNameAndSupportClosedIsReported()
        {
            string deadUrl;
            // Uploads succeed; every other call gets 403 support_disabled with a context that
            // holds a title and a rev.
            using (var server = new ListenerServer(seen => seen.PathAndQuery == "/app/v1/chat/attachments"
                ? ListenerServer.Json(200, "{\"id\":\"att_f\",\"kind\":\"file\",\"name\":\"Отчёт.pdf\",\"mime\":\"application/pdf\",\"bytes\":9}")
                : ListenerServer.Json(403, "{\"code\":\"support_disabled\",\"detail\":\"closed\",\"context\":{\"title\":\"Профилактика\",\"rev\":7}}")))
            {
                // Kept so that a second api can target the same address after this server is
                // disposed.
                deadUrl = server.BaseUrl;
                var chat = new SupportChatApi(server.BaseUrl, "hw1", "legacy/1.4.132", 5000);
                // UploadFile reads from a stream with a length given explicitly, and the returned
                // name is the one in the server's reply.
                using (var pdf = new MemoryStream(Encoding.ASCII.GetBytes("%PDF-1.7\n")))
                    Assert.Equal("Отчёт.pdf", chat.UploadFile("tok", "Отчёт.pdf", pdf, pdf.Length).Name);
                // A non-ASCII name is sent in the filename* parameter as UTF-8 percent-encoding,
                // and the part is labelled application/pdf.
                Assert.Contains("filename*=UTF-8''%D0%9E%D1%82%D1%87%D1%91%D1%82.pdf", server.Requests[0].Body);
                Assert.Contains("Content-Type: application/pdf", server.Requests[0].Body);

                // The 403 refusal becomes ApiException with the server's code, and its context
                // updates LastGate, so the chat knows support is closed and has its title.
                var refused = Assert.Throws<ApiException>(() => chat.SendMessage("tok", "есть кто?"));
                Assert.Equal("support_disabled", refused.Code);
                Assert.True(chat.LastGate.Blocked);
                Assert.Equal("Профилактика", chat.LastGate.Title);
            }

            // With the server gone, sending a message is a network error, not a raw WebException.
            var down = new SupportChatApi(deadUrl, "hw1", "legacy/1.4.132", 3000);
            // The failure to connect comes out as the same ApiException type, with Code set to
            // network_error.
            Assert.Equal("network_error", Assert.Throws<ApiException>(() => down.SendMessage("tok", "есть кто?")).Code);
        }
}
}
