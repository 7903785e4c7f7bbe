using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>Client of the support-chat service.</summary>
    public sealed class SupportChatApi
    {
        /// <summary>Production service (override in tests).</summary>
        public const string DefaultBaseUrl = "https://sylevik.example";

        /// <summary>Longest text a single message may carry.</summary>
        public const int MaxTextLength = 2000;

        /// <summary>Timeout for one picture upload/download.</summary>
        public const int AttachmentTimeoutMs = 60000;

        /// <summary>Timeout for one file request.</summary>
        public const int FileTimeoutMs = 120000;

        /// <summary>Streaming buffer size.</summary>
        internal const int UploadChunkSize = 64 * 1024;

        /// <summary>When positive, replaces the per-call floor of an upload attempt.</summary>
        internal int UploadFloorMs;

        /// <summary>The attempt limit: <paramref name="floorMs"/> plus
        /// <c>msPer64K</c> per whole 64 KB of body, capped at <see cref="int.MaxValue"/>.</summary>
        public static int UploadDeadlineMs(int floorMs, long bodyBytes, int msPer64K)
        {
            // A body under 64 KiB earns no extra time. For example, with floor 60000, 200000 bytes
            // and 1000 ms per unit: 200000 / 65536 = 3 whole units, giving 63000 ms.
            long extra = bodyBytes <= 0 ? 0 : bodyBytes / UploadChunkSize; // whole 64 KiB units
            // A negative per-unit rate counts as 0, and long arithmetic keeps a large body from
            // wrapping before the cap below.
            long v = (long)floorMs + extra * Math.Max(0, msPer64K);
            return v > int.MaxValue ? int.MaxValue : (int)v;
        }

        private int UploadTimeoutFor(int floorMs, long bodyBytes)
        {
            // A positive UploadFloorMs overrides the caller's floor for every upload; zero or
            // negative leaves the caller's floor.
            return UploadDeadlineMs(UploadFloorMs > 0 ? UploadFloorMs : floorMs, bodyBytes, UploadMsPer64K);
        }

        static SupportChatApi()
        {
            // A static constructor runs once, before the first instance is created or any
            // non-const static member is used.
            SecureTransport.Ensure();
        }

        private readonly string _baseUrl;
        private string _deviceId;
        private readonly string _appTag;
        private readonly int _timeoutMs;

        /// <summary>0 = no cursor yet, ask for the whole history.</summary>
        private long _lastFetchedId;

        private SupportGate _lastGate;

        public string DeviceId
        {
            get { return _deviceId; }
            // Null is stored as empty, which CreateRequest reads as "omit the x-hwid header".
            set { _deviceId = value ?? string.Empty; }
        }

        /// <summary>Extra upload time granted per 64 KB of body.</summary>
        internal int UploadMsPer64K = 1000;

        /// <summary>Guards the polling cursor, which the poll task and the UI thread
        /// both touch; a 64-bit field cannot be declared volatile.</summary>
        private readonly object _cursorLock = new object();

        /// <summary>Guards <see cref="_lastGate"/>; never the same lock as the cursor.</summary>
        private readonly object _gateLock = new object();

        public SupportChatApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
            _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        /// <summary>Highest message id the last fetch returned; every poll after the
        /// first asks only for newer ones.</summary>
        public long LastFetchedId
        {
            get { lock (_cursorLock) return _lastFetchedId; }
        }

        /// <summary>The latest gate, taken from a decoded /messages body or from a
        /// support_disabled error context.</summary>
        public SupportGate LastGate
        {
            get { lock (_gateLock) return _lastGate; }
        }

        /// <summary>The only assignment of <see cref="_lastGate"/>; a null gate is ignored.</summary>
        private void NoteGate(SupportGate gate)
        {
            if (gate == null) return;
            // A non-null gate replaces the previous one; nothing clears it afterwards.
            lock (_gateLock) _lastGate = gate;
        }

        /// <summary>support_disabled is the one error that carries a gate; every other
        /// body leaves the gate alone.</summary>
        private void NoteGateFromError(int status, string body)
        {
            // Only a 403 can carry a gate. Whatever FromErrorContext returns, including for a
            // missing context, goes through NoteGate, which drops a null.
            if (status != 403 || string.IsNullOrEmpty(body)) return;
            try
            {
                Dictionary<string, object> err = Json.ParseObject(body);
                if (!string.Equals(Json.GetString(err, "code"), "support_disabled", StringComparison.Ordinal)) return;
                object ctx;
                err.TryGetValue("context", out ctx);
                NoteGate(SupportGate.FromErrorContext(ctx as Dictionary<string, object>));
            }
            catch (Exception)
            {
                // An unreadable error body keeps the gate.
            }
        }

        /// <summary>Forgets how far down the history we have read.</summary>
        public void ResetCursor()
        {
            lock (_cursorLock) _lastFetchedId = 0;
        }

        /// <summary>Fetches messages newer than the cursor, advancing the cursor to the
        /// newest id returned.</summary>
        public List<ChatMessage> FetchNew(string clientToken)
        {
            long after;
            lock (_cursorLock) after = _lastFetchedId;
            List<ChatMessage> result = FetchMessages(clientToken, after);
            // The lock is not held during the request. The cursor only moves upward here, so an
            // empty page or a page of older ids leaves it unchanged.
            lock (_cursorLock)
            {
                for (int i = 0; i < result.Count; i++)
                {
                    if (result[i].Id > _lastFetchedId) _lastFetchedId = result[i].Id;
                }
            }
            return result;
        }

        /// <summary>One page of messages newer than <paramref name="afterId"/>.</summary>
        public List<ChatMessage> FetchMessages(string clientToken, long afterId)
        {
            // A negative id is clamped to 0, which asks for the whole history.
            if (afterId < 0) afterId = 0;
            string path = "/app/v1/chat/messages?afterId=" + afterId.ToString(CultureInfo.InvariantCulture);
            HttpResult http = Execute("GET", path, null, clientToken);

            List<ChatMessage> messages = new List<ChatMessage>();
            if (string.IsNullOrEmpty(http.Body)) return messages;

            List<object> raw = null;
            try
            {
                Dictionary<string, object> root = Json.ParseObject(http.Body);
                // The gate is recorded from any readable body, even one with no messages key.
                NoteGate(SupportGate.Parse(root));
                object msgs;
                if (root.TryGetValue("messages", out msgs)) raw = msgs as List<object>;
            }
            catch (FormatException)
            {
                // A 2xx body we cannot read is "not now", not "a message arrived".
                return messages;
            }
            if (raw == null) return messages;

            for (int i = 0; i < raw.Count; i++)
            {
                ChatMessage m = ParseMessage(raw[i] as Dictionary<string, object>);
                if (m != null) messages.Add(m);
            }
            return messages;
        }

        /// <summary>Null for objects that are not messages - a malformed entry must
        /// neither throw nor fabricate one.</summary>
        internal static ChatMessage ParseMessage(Dictionary<string, object> obj)
        {
            if (obj == null) return null;
            long id = GetLong(obj, "id");
            // GetLong yields 0 for a missing or unparsable id, so such an entry is dropped here.
            if (id <= 0) return null;
            string tsRaw = Json.GetString(obj, "ts");
            ChatMessage msg = new ChatMessage
            {
                Id = id,
                Author = Json.GetString(obj, "author") ?? string.Empty,
                Text = Json.GetString(obj, "text") ?? string.Empty,
                TsUtc = ParseTimestamp(tsRaw),
                TsRaw = tsRaw,
                Attachments = ParseAttachments(obj),
                Files = ParseFiles(obj)
            };
            // Actions belong to the service's own messages, never the user's.
            if (!msg.FromUser) msg.Actions = ParseActions(obj);
            return msg;
        }

        /// <summary>The <c>actions</c> key: an array, at most 3, each {id, kind, label, done};
        /// null when the message has no usable one. Invalid entries and duplicate ids
        /// are dropped.</summary>
        internal static List<ChatAction> ParseActions(Dictionary<string, object> message)
        {
            object raw;
            if (message == null || !message.TryGetValue("actions", out raw)) return null;
            List<object> items = raw as List<object>;
            if (items == null || items.Count == 0) return null;

            List<ChatAction> result = new List<ChatAction>(3);
            // The cap of 3 counts accepted actions only, so invalid or duplicate entries do not
            // use up a slot.
            for (int i = 0; i < items.Count && result.Count < 3; i++)
            {
                Dictionary<string, object> obj = items[i] as Dictionary<string, object>;
                if (obj == null) continue;
                string id = Json.GetString(obj, "id");
                ChatActionKind kind;
                if (!ChatActions.IsValidId(id) || !ChatActions.TryParseKind(Json.GetString(obj, "kind"), out kind)) continue;
                bool duplicate = false;
                for (int k = 0; k < result.Count; k++)
                {
                    if (string.Equals(result[k].Id, id, StringComparison.Ordinal)) { duplicate = true; break; }
                }
                // On a repeated id the first occurrence wins.
                if (duplicate) continue;

                result.Add(new ChatAction
                {
                    Id = id,
                    Kind = kind,
                    Label = ChatActions.NormalizeLabel(Json.GetString(obj, "label"), kind),
                    Done = ChatActions.ParseResult(Json.GetString(obj, "done"))
                });
            }
            return result.Count > 0 ? result : null;
        }

        /// <summary>The <c>attachments</c> key: image descriptors only
        /// {kind:'image', id, bytes, mime, width?, height?}; a non-image kind is dropped
        /// here. Invalid ids are dropped; null when the message has none.</summary>
        internal static List<ChatAttachment> ParseAttachments(Dictionary<string, object> message)
        {
            object raw;
            if (message == null || !message.TryGetValue("attachments", out raw)) return null;
            List<object> items = raw as List<object>;
            if (items == null || items.Count == 0) return null;

            List<ChatAttachment> result = new List<ChatAttachment>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                Dictionary<string, object> obj = items[i] as Dictionary<string, object>;
                if (obj == null) continue;
                string id = Json.GetString(obj, "id");
                if (!AttachmentPolicy.IsValidId(id) || !IsImageKind(obj)) continue;

                int width = Json.GetInt(obj, "width", 0);
                int height = Json.GetInt(obj, "height", 0);
                result.Add(new ChatAttachment
                {
                    Id = id,
                    Bytes = GetLong(obj, "bytes"),
                    Mime = Json.GetString(obj, "mime") ?? string.Empty,
                    Width = width > 0 ? width : 0,
                    Height = height > 0 ? height : 0
                });
            }
            return result.Count > 0 ? result : null;
        }

        /// <summary>An absent kind means image; a present kind that is not exactly
        /// 'image' is not an image.</summary>
        private static bool IsImageKind(Dictionary<string, object> item)
        {
            string kind = Json.GetString(item, "kind");
            return kind == null || string.Equals(kind, "image", StringComparison.Ordinal);
        }

        /// <summary>The <c>files</c> key ({kind:'file', id, name, mime, bytes} each) plus
        /// any non-image entry of <c>attachments</c>; invalid and repeated ids are
        /// ignored, null when there are none.</summary>
        internal static List<ChatFile> ParseFiles(Dictionary<string, object> message)
        {
            if (message == null) return null;
            List<ChatFile> result = new List<ChatFile>();
            // Files are read before attachments, so when an id appears in both, the files entry is
            // the one kept.
            AddFiles(result, message, "files", false);
            AddFiles(result, message, "attachments", true);
            return result.Count > 0 ? result : null;
        }

        private static void AddFiles(List<ChatFile> result, Dictionary<string, object> message, string key, bool onlyExplicitFiles)
        {
            object container;
            if (!message.TryGetValue(key, out container)) return;
            List<object> items = container as List<object>;
            if (items == null) return;
            foreach (object item in items)
            {
                Dictionary<string, object> d = item as Dictionary<string, object>;
                if (d == null) continue;
                // Attachment entries without a kind count as images and are left to
                // ParseAttachments, so no entry appears in both lists.
                if (onlyExplicitFiles && IsImageKind(d)) continue;
                string id = Json.GetString(d, "id");
                if (!AttachmentPolicy.IsValidId(id)) continue;
                // Ids are compared ordinally, so ids differing only in case are distinct.
                if (result.Exists(delegate(ChatFile f) { return string.Equals(f.Id, id, StringComparison.Ordinal); })) continue;
                string mime = Json.GetString(d, "mime") ?? string.Empty;
                result.Add(new ChatFile
                {
                    Id = id,
                    Name = DisplayName(Json.GetString(d, "name"), mime),
                    Mime = mime,
                    Bytes = Math.Max(0L, GetLong(d, "bytes")),
                    Available = Json.GetNullableBool(d, "available") != false
                }); // an absent/mistyped flag keeps the file
            }
        }

        /// <summary>A display name made safe by the attachment policy; empty falls back
        /// to the mime default.</summary>
        internal static string DisplayName(string name, string mime)
        {
            return AttachmentPolicy.SafeFileName(name, mime);
        }

        /// <summary>Tells the service how far down the chat the user is reading.</summary>
        /// <remarks>A 404/405 answer (a service without this route) returns false; any
        /// other failure is thrown.</remarks>
        public bool MarkRead(string clientToken, long lastReadId)
        {
            // A non-positive id returns false without any request.
            if (lastReadId <= 0) return false;
            try
            {
                Execute("POST", "/app/v1/chat/read", BuildReadBody(lastReadId), clientToken);
                return true;
            }
            catch (ApiException e)
            {
                // Only an old server is quiet; anything else propagates.
                if (e.StatusCode == 404 || e.StatusCode == 405) return false;
                throw;
            }
        }

        /// <summary>The acknowledgement body: the <c>lastReadId</c> key, the id as a bare
        /// unquoted number.</summary>
        internal static string BuildReadBody(long lastReadId)
        {
            return "{\"lastReadId\":" + lastReadId.ToString(CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>Sends a reply. `POST /app/v1/chat/messages {text}`.</summary>
        public SentMessage SendMessage(string clientToken, string text)
        {
            return SendMessage(clientToken, text, null);
        }

        /// <summary>Sends a reply, optionally with up to three attachment ids. `text` may
        /// be empty, in which case ids are required.</summary>
        public SentMessage SendMessage(string clientToken, string text, IList<string> attachmentIds)
        {
            return SendMessage(clientToken, text, attachmentIds, null);
        }

        /// <summary>Sends a reply with the user's button result attached.</summary>
        public SentMessage SendMessage(string clientToken, string text, IList<string> attachmentIds, ChatActionReport action)
        {
            string body = BuildSendBody(text, attachmentIds, action);
            HttpResult http = Execute("POST", "/app/v1/chat/messages", body, clientToken);

            Dictionary<string, object> obj;
            try
            {
                obj = string.IsNullOrEmpty(http.Body)
                    ? new Dictionary<string, object>(StringComparer.Ordinal)
                    : Json.ParseObject(http.Body);
            }
            catch (FormatException ex)
            {
                throw new ApiException(http.StatusCode, "bad_response", "Некорректный ответ сервера: " + ex.Message);
            }

            string tsRaw = Json.GetString(obj, "ts");
            return new SentMessage
            {
                Id = GetLong(obj, "id"),
                TsUtc = ParseTimestamp(tsRaw),
                TsRaw = tsRaw,
                Status = http.StatusCode
            };
        }

        /// <summary>The outgoing JSON body: <c>text</c> always (possibly empty), an
        /// <c>attachmentIds</c> key only when there are ids, and an <c>action</c> object
        /// when a report is given. Throws for an empty/over-length text with no ids,
        /// more than three ids, or a malformed id or report.</summary>
        internal static string BuildSendBody(string text, IList<string> attachmentIds)
        {
            return BuildSendBody(text, attachmentIds, null);
        }

        internal static string BuildSendBody(string text, IList<string> attachmentIds, ChatActionReport action)
        {
            int count = attachmentIds == null ? 0 : attachmentIds.Count;
            // Text may be empty only when ids are given; whitespace-only text is accepted.
            if (string.IsNullOrEmpty(text) && count == 0)
                throw new ArgumentException("пустое сообщение", "text");
            // The limit counts UTF-16 chars of the raw text, before JSON escaping.
            if (text != null && text.Length > MaxTextLength)
                throw new ArgumentException("длина превышает лимит " + MaxTextLength.ToString(CultureInfo.InvariantCulture), "text");
            // The count is checked before any id is validated; an invalid id throws midway and the
            // partial builder is discarded.
            if (count > 3)
                throw new ArgumentException("К одному сообщению можно приложить не больше трёх файлов", "attachmentIds");

            StringBuilder b = new StringBuilder(64);
            // A null text with ids is sent as an empty string, so the text key is always present.
            b.Append("{\"text\":").Append(Json.Quote(text ?? string.Empty));
            if (count > 0)
            {
                b.Append(",\"attachmentIds\":[");
                for (int i = 0; i < count; i++)
                {
                    string id = attachmentIds[i];
                    if (!AttachmentPolicy.IsValidId(id)) throw new ArgumentException("кривой id вложения", "attachmentIds");
                    if (i > 0) b.Append(',');
                    b.Append(Json.Quote(id));
                }
                b.Append(']');
            }
            if (action != null)
            {
                if (!ChatActions.IsValidId(action.Id)) throw new ArgumentException("кривой id кнопки", "action");
                // A report without a result (None) is never sent.
                if (action.Result == ChatActionResult.None) throw new ArgumentException("итог кнопки не назван", "action");
                if (!ChatActions.IsValidDetail(action.Detail)) throw new ArgumentException("кривой detail итога", "action");
                b.Append(",\"action\":{\"id\":").Append(Json.Quote(action.Id))
                 .Append(",\"kind\":").Append(Json.Quote(ChatActions.KindSlug(action.Kind)))
                 .Append(",\"result\":").Append(Json.Quote(ChatActions.ResultSlug(action.Result)))
                 .Append(",\"detail\":").Append(Json.Quote(action.Detail ?? string.Empty))
                 .Append('}');
            }
            b.Append('}');
            return b.ToString();
        }

        /// <summary>Uploads one picture as multipart/form-data and returns the server's
        /// descriptor. Throws <see cref="ArgumentException"/> for an empty or
        /// over-policy file and <see cref="ApiException"/> for an HTTP/transport
        /// failure.</summary>
        public ChatAttachment UploadAttachment(string clientToken, byte[] data)
        {
            if (data == null || data.Length == 0)
                throw new ArgumentException("Файл пуст — выберите другой", "data");
            AttachmentCheck check = AttachmentPolicy.Check(data);
            if (!check.Ok) throw new ArgumentException(check.Error, "data");

            string boundary = MultipartForm.BuildBoundary();
            byte[] prologue = MultipartForm.BuildPrologue(boundary);
            byte[] epilogue = MultipartForm.BuildEpilogue(boundary);

            HttpWebRequest request = CreateRequest("POST", "/app/v1/chat/attachments", clientToken, AttachmentTimeoutMs);
            // Only Timeout grows with body size. ReadWriteTimeout keeps the fixed value
            // CreateRequest gave it and still bounds each single read or write.
            request.Timeout = UploadTimeoutFor(AttachmentTimeoutMs, data.Length);
            request.ContentType = MultipartForm.ContentType(boundary);
            // The cast makes the sum long, so it cannot overflow int before being assigned.
            request.ContentLength = (long)prologue.Length + data.Length + epilogue.Length;
            // The body is sent straight away instead of waiting for a 100 Continue reply.
            request.ServicePoint.Expect100Continue = false;
            // With buffering off, the bytes written must add up to ContentLength exactly. The sum
            // of prologue, data and epilogue set above is that contract.
            request.AllowWriteStreamBuffering = false;

            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(prologue, 0, prologue.Length);
                    WriteBodyInChunks(stream, data);
                    stream.Write(epilogue, 0, epilogue.Length);
                }
                using (HttpWebResponse response = ApiHttp.GetResponse(request))
                {
                    return ParseUploadResponse((int)response.StatusCode, ReadBody(response));
                }
            }
            catch (WebException ex)
            {
                throw ToUploadException(ex, "Фото больше 8 МБ — уменьшите его или выберите другое");
            }
        }

        /// <summary>Uploads one arbitrary file, streaming the bytes straight from
        /// <paramref name="content"/> into the request. Throws
        /// <see cref="AttachmentSourceException"/> when the local file stops reading
        /// mid-stream, separable from a server/network error.</summary>
        public ChatAttachment UploadFile(string clientToken, string fileName, Stream content, long length)
        {
            if (content == null || length <= 0)
                throw new ArgumentException("Файл пуст — выберите другой", "content");
            // The same limit is passed to ErrorFileTooLarge for the message and for the mapped 413
            // below.
            if (length > 20971520L)
                throw new ArgumentException(AttachmentPolicy.ErrorFileTooLarge(20971520L), "content");
            // A seekable source is rewound; a non-seekable one must already be at its start.
            if (content.CanSeek) content.Position = 0;

            string boundary = MultipartForm.BuildBoundary();
            byte[] prologue = MultipartForm.BuildPrologue(boundary, fileName);
            byte[] epilogue = MultipartForm.BuildEpilogue(boundary);

            HttpWebRequest request = CreateRequest("POST", "/app/v1/chat/attachments", clientToken, FileTimeoutMs);
            request.Timeout = UploadTimeoutFor(FileTimeoutMs, length);
            request.ContentType = MultipartForm.ContentType(boundary);
            request.ContentLength = prologue.Length + length + epilogue.Length;
            request.ServicePoint.Expect100Continue = false;
            request.AllowWriteStreamBuffering = false;

            AttachmentSourceException sourceFail = null;
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(prologue, 0, prologue.Length);
                    // expected and maxBytes are both the declared length, so reading stops at
                    // exactly that many bytes. A source that ends early raises
                    // AttachmentSourceException rather than IOException.
                    try { CopyBody(content, stream, length, length, true); }
                    catch (AttachmentSourceException sse) { sourceFail = sse; throw; }
                    stream.Write(epilogue, 0, epilogue.Length);
                }
                using (HttpWebResponse response = ApiHttp.GetResponse(request))
                {
                    return ParseUploadResponse((int)response.StatusCode, ReadBody(response));
                }
            }
            catch (Exception) when (sourceFail != null)
            {
                // Closing the half-written request stream may raise its own error;
                // the local source failure is the one that happened.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(sourceFail).Throw();
                throw; // not reachable: Capture(...).Throw() always throws
            }
            catch (WebException ex)
            {
                throw ToUploadException(ex, AttachmentPolicy.ErrorFileTooLarge(20971520L));
            }
        }

        /// <summary>Downloads a file to a stream and returns its length. HTTP failures
        /// surface as <see cref="ApiException"/>; a declared length above the reader cap
        /// is refused as too large.</summary>
        /// <param name="destination">The stream that receives the file body.</param>
        public long DownloadFile(string clientToken, string id, Stream destination)
        {
            if (!AttachmentPolicy.IsValidId(id)) throw new ArgumentException("кривой id вложения", "id");
            if (destination == null) throw new ArgumentNullException("destination");

            HttpWebRequest request = CreateRequest("GET", "/app/v1/chat/attachments/" + id, clientToken, FileTimeoutMs);
            try
            {
                using (HttpWebResponse response = ApiHttp.GetResponse(request))
                {
                    long declared = response.ContentLength;
                    // ContentLength is -1 when the header is absent, which passes this check. The
                    // cap is then enforced while streaming, by CopyBody's maxBytes.
                    if (declared > 22020096L)
                        throw new ApiException((int)response.StatusCode, "too_large",
                            AttachmentPolicy.ErrorFileTooLarge(20971520L));
                    Stream body = response.GetResponseStream();
                    if (body == null) throw new IOException("пустой ответ вместо файла");
                    using (body)
                    {
                        // A declared length makes CopyBody fail on a short body; -1 copies until
                        // end of stream.
                        return CopyBody(body, destination, declared, 22020096L);
                    }
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null) throw new ApiException(0, "network_error", ex.Message, ex);
                using (response)
                {
                    int status = (int)response.StatusCode;
                    string located;
                    // If the error body cannot be read, the status description stands in as the
                    // text to map.
                    try { located = ReadBody(response); }
                    catch (Exception) { located = response.StatusDescription; }
                    // The gate is recorded before the mapped error is thrown, so LastGate already
                    // reflects a 403 support_disabled when the caller sees the exception.
                    NoteGateFromError(status, located);
                    throw TrialApi.ParseError(status, located);
                }
            }
        }

        /// <summary>Copies at most <paramref name="maxBytes"/>; with a non-negative
        /// <paramref name="expected"/> never reads past it and fails on a short body.</summary>
        internal static long CopyBody(Stream source, Stream destination, long expected, long maxBytes)
        {
            return CopyBody(source, destination, expected, maxBytes, false);
        }

        internal static long CopyBody(Stream source, Stream destination, long expected, long maxBytes, bool sourceIsLocalFile)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (destination == null) throw new ArgumentNullException("destination");
            byte[] chunk = new byte[UploadChunkSize];
            long copied = 0;
            while (true)
            {
                int want = chunk.Length;
                // Never read past the advertised length.
                if (expected >= 0 && expected - copied < want) want = (int)(expected - copied);
                if (want == 0) break;
                int n;
                try { n = source.Read(chunk, 0, want); }
                // A local file that stops reading mid-upload is a local state, not a
                // server one; only re-typed when the source is the local file.
                catch (Exception ex) when (sourceIsLocalFile)
                {
                    throw new AttachmentSourceException("файл не прочитался посреди загрузки", ex);
                }
                if (n <= 0) break;
                copied += n;
                // This check runs before the Write, so the destination never receives the chunk
                // that crosses the limit. With maxBytes 100000, the second chunk brings copied to
                // 131072 and throws while the destination holds 65536.
                if (copied > maxBytes) throw new IOException("файл больше предела");
                destination.Write(chunk, 0, n);
            }
            // A short body is an error whenever a length was given. For example, 600 of 1000 bytes
            // reads "обрыв: пришло 600 из 1000".
            if (expected >= 0 && copied != expected)
            {
                string shortWhat = "обрыв: пришло " + copied.ToString(CultureInfo.InvariantCulture)
                    + " из " + expected.ToString(CultureInfo.InvariantCulture);
                if (sourceIsLocalFile) throw new AttachmentSourceException(shortWhat, null);
                throw new IOException(shortWhat);
            }
            return copied;
        }

        /// <summary>
        /// Writes one already-validated request body, never above 64 KiB per Write.
        /// </summary>
        internal static void WriteBodyInChunks(Stream stream, byte[] data)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (data == null) throw new ArgumentNullException("data");
            int offset = 0;
            while (offset < data.Length)
            {
                // Example: 150000 bytes are written as 65536, 65536 and 18928.
                int take = Math.Min(UploadChunkSize, data.Length - offset);
                stream.Write(data, offset, take);
                offset += take;
            }
        }

        /// <summary>The answer of a successful upload: a JSON object carrying at least a
        /// valid <c>id</c>; anything else is a bad response.</summary>
        internal static ChatAttachment ParseUploadResponse(int statusCode, string body)
        {
            Dictionary<string, object> obj;
            try
            {
                // A null body is parsed as an empty string.
                obj = Json.ParseObject(body ?? string.Empty);
            }
            catch (FormatException ex)
            {
                throw new ApiException(statusCode, "bad_response", "Некорректный ответ сервера: " + ex.Message);
            }
            string id = Json.GetString(obj, "id");
            if (!AttachmentPolicy.IsValidId(id)) throw new ApiException(statusCode, "bad_response", "Сервер не вернул id вложения");
            string mime = Json.GetString(obj, "mime") ?? string.Empty;
            string kind = Json.GetString(obj, "kind");
            string name = Json.GetString(obj, "name");
            return new ChatAttachment
            {
                Id = id,
                Bytes = GetLong(obj, "bytes"),
                Mime = mime,
                Width = Math.Max(0, Json.GetInt(obj, "width", 0)),
                Height = Math.Max(0, Json.GetInt(obj, "height", 0)),
                Kind = kind,
                // Normalized, never raw.
                Name = string.IsNullOrEmpty(name) ? null : DisplayName(name, mime),
                UploadStatus = statusCode
            };
        }

        /// <summary>The shared upload failure shape. A 413 whose mapped code is not
        /// "too_large" becomes one with <paramref name="tooLargeText"/>, keeping the
        /// server code; anything else keeps its status mapping.</summary>
        private static ApiException ToUploadException(WebException ex, string tooLargeText)
        {
            HttpWebResponse responseObj = ex.Response as HttpWebResponse;
            if (responseObj == null) return new ApiException(0, "network_error", ex.Message, ex);
            using (responseObj)
            {
                int status = (int)responseObj.StatusCode;
                string body;
                try { body = ReadBody(responseObj); }
                catch (Exception) { body = responseObj.StatusDescription; }
                ApiException mapped = TrialApi.ParseError(status, body);
                // Every 413 ends up as too_large with the caller's text. The server's own code is
                // kept in ServerCode.
                if (status == 413 && mapped.Code != "too_large")
                {
                    return new ApiException(413, "too_large", tooLargeText) { ServerCode = mapped.ServerCode };
                }
                return mapped;
            }
        }

        /// <summary>Downloads one picture's bytes by id — `GET
        /// /app/v1/chat/attachments/:id`; the bytes are returned raw.</summary>
        public byte[] FetchAttachment(string clientToken, string id)
        {
            if (!AttachmentPolicy.IsValidId(id)) throw new ArgumentException("кривой id вложения", "id");
            HttpWebRequest request = CreateRequest("GET", "/app/v1/chat/attachments/" + id, clientToken, AttachmentTimeoutMs);
            try
            {
                using (HttpWebResponse response = ApiHttp.GetResponse(request))
                {
                    return ReadBinaryBody(response);
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null) throw new ApiException(0, "network_error", ex.Message, ex);
                using (response)
                {
                    int status = (int)response.StatusCode;
                    string body;
                    try { body = ReadBody(response); }
                    catch (Exception) { body = response.StatusDescription; }
                    NoteGateFromError(status, body);
                    throw TrialApi.ParseError(status, body);
                }
            }
        }

        private static byte[] ReadBinaryBody(HttpWebResponse response)
        {
            Stream stream = response.GetResponseStream();
            // A response without a stream yields an empty array.
            if (stream == null) return new byte[0];
            long declared = response.ContentLength;
            using (stream)
            using (MemoryStream target = new MemoryStream(
                declared > 0 && declared <= int.MaxValue ? (int)declared : UploadChunkSize))
            {
                byte[] chunk = new byte[UploadChunkSize];
                int n;
                while ((n = stream.Read(chunk, 0, chunk.Length)) > 0) target.Write(chunk, 0, n);
                return target.ToArray();
            }
        }

        private static long GetLong(Dictionary<string, object> obj, string key)
        {
            object v;
            if (obj == null || !obj.TryGetValue(key, out v)) return 0;
            // JSON numbers arrive as double and are truncated toward zero. Numeric strings are
            // also accepted; anything else yields 0.
            if (v is double) return (long)(double)v;
            string s = v as string;
            long l;
            if (s != null && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
            return 0;
        }

        private static DateTime ParseTimestamp(string value)
        {
            DateTime parsed;
            // A timestamp without a zone is taken as UTC. Missing or unparsable input gives
            // DateTime.MinValue, while TsRaw keeps the original text.
            if (!string.IsNullOrEmpty(value) &&
                DateTime.TryParse(value, CultureInfo.InvariantCulture,
                                  DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }
            return DateTime.MinValue;
        }

        private HttpResult Execute(string method, string pathAndQuery, string jsonBody, string bearerToken)
        {
            HttpWebRequest request = CreateRequest(method, pathAndQuery, bearerToken, _timeoutMs);
            byte[] bytes = null;
            if (jsonBody != null)
            {
                request.ContentType = "application/json";
                // ContentLength counts UTF-8 bytes, not characters; "ё" is one char but two bytes.
                bytes = Encoding.UTF8.GetBytes(jsonBody);
                request.ContentLength = bytes.Length;
            }
            else if (method != "GET")
            {
                request.ContentLength = 0;
            }

            try
            {
                if (bytes != null)
                {
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                using (HttpWebResponse response = ApiHttp.GetResponse(request))
                {
                    return new HttpResult { StatusCode = (int)response.StatusCode, Body = ReadBody(response) };
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    // No HTTP status at all: DNS failure, connection refused, TLS error,
                    // timeout. The caller at least distinguishes this from rejection.
                    throw new ApiException(0, "network_error", ex.Message, ex);
                }
                using (response)
                {
                    int status = (int)response.StatusCode;
                    string body;
                    try { body = ReadBody(response); }
                    catch (Exception) { body = response.StatusDescription; }
                    NoteGateFromError(status, body);
                    throw TrialApi.ParseError(status, body);
                }
            }
        }

        /// <param name="timeoutMs">The attempt budget, applied to both the request and
        /// its reads/writes.</param>
        private HttpWebRequest CreateRequest(string method, string pathAndQuery, string bearerToken, int timeoutMs)
        {
            HttpWebRequest request = ApiHttp.CreateRequest(_baseUrl + pathAndQuery);
            request.Method = method;
            // The same budget bounds the whole request and each read or write.
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.Accept = "application/json";
            request.UserAgent = _appTag;
            // Optional headers are omitted when empty, and Authorization is added only when a
            // token is given.
            if (!string.IsNullOrEmpty(_deviceId))
            {
                request.Headers["x-hwid"] = _deviceId;
            }
            if (!string.IsNullOrEmpty(_appTag))
            {
                request.Headers["X-Ion-App"] = _appTag;
            }
            DeviceInfoHeaders.Apply(request);
            if (!string.IsNullOrEmpty(bearerToken))
            {
                request.Headers["Authorization"] = "Bearer " + bearerToken;
            }
            return request;
        }

        private static string ReadBody(HttpWebResponse response)
        {
            Stream stream = response.GetResponseStream();
            if (stream == null) return string.Empty;
            using (stream)
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                // The body is decoded as UTF-8 regardless of the response's declared charset.
                return reader.ReadToEnd();
            }
        }

        private struct HttpResult
        {
            public int StatusCode;
            public string Body;
        }
    }
}
