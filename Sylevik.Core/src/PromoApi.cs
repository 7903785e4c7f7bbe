/*
 * Fetches and validates the in-app promo feed, queues promo events to the server, and downloads
 * illustrations. Fetch builds a GET through NewRequest and turns the HTTP outcome into a
 * PromoFetch; FetchOf and SendOf do the same for known status codes without any I/O. Parse then
 * turns the body into a PromoFeed by walking slide, action, link, modal, block and span parsers.
 * Each parser returns null to drop the element, and Clip and Line bound every visible string.
 * Illustrations are fetched only after IsAllowedImageUrl passes and are kept only if their leading
 * bytes look like PNG or JPEG.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Sylevik.Core
{
    /// <summary>
    /// Клиент рекламы в клиенте: лента
    /// <c>GET /app/v1/promos</c> (ETag)
    /// и очередь событий <c>POST /app/v1/promos/events</c>. Разбор устойчив:
    /// неизвестные kind/action/блоки пропускаются, картинки берутся только
    /// с хостов из белого списка.
    /// </summary>
    public sealed class PromoApi
    {
        /// <summary>
        /// Used when the constructor or FeedUrl receives a null or empty base URL.
        /// </summary>
        public const string DefaultBaseUrl = "https://sylevik.ru";
        public const string FeedPath = "/app/v1/promos";
        public const string EventsPath = "/app/v1/promos/events";

        /// <summary>
        /// FeedUrl always sends these two values, together with lang=ru, in every feed query.
        /// </summary>
        public const string PlaceSidebar = "sidebar";
        public const string BuildLegacy = "legacy";

        public const string ImageAccept = "image/png, image/jpeg";
        /// <summary>
        /// Counted in UTF-16 chars, not bytes. The same limit applies to the body read in Fetch and
        /// to the text accepted by Parse.
        /// </summary>
        public const int MaxResponseChars = 65536;
        /// <summary>
        /// Caps the slides Parse keeps; rejected or duplicate slides do not count toward it.
        /// </summary>
        public const int MaxFeedSlides = 10;
        public const int MaxSlides = 3;
        /// <summary>
        /// Parse clamps the feed's ttlS into [TtlMin, TtlMax] and uses TtlDefault when the field is
        /// absent.
        /// </summary>
        public const int TtlMin = 300;
        public const int TtlMax = 86400;
        public const int TtlDefault = 3600;
        /// <summary>
        /// Any positive autoplayS is clamped into this range; zero, negative or missing leaves
        /// autoplay at 0.
        /// </summary>
        public const int AutoplayMin = 3;
        public const int AutoplayMax = 30;
        public const int TitleMax = 60;
        public const int TextMax = 120;
        public const int BadgeMax = 12;
        public const int ButtonLabelMax = 40;
        public const int LinkLabelMax = 60;
        public const int MaxBlocks = 6;
        public const int MaxListItems = 7;
        public const int MaxInlineLinks = 5;
        public const int MaxSpans = 20;
        public const int MaxLinkText = 80;
        /// <summary>
        /// Per-modal budgets: ParseModal starts each modal with MaxVisibleChars characters of
        /// visible text and MaxInlineLinks inline links.
        /// </summary>
        public const int MaxVisibleChars = 1000;
        public const int MaxActionButtons = 2;
        /// <summary>
        /// Limit in bytes on a downloaded illustration. Image gives up as soon as the buffered
        /// total exceeds it.
        /// </summary>
        public const int ImageMaxBytes = 262144;

        /// <summary>Хосты, с которых можно грузить картинки.</summary>
        public static readonly string[] ImageHosts = { "sylevik.ru", "sylevik.ru" };

        /// <summary>
        /// Slide ids are 1 to 32 characters: a lowercase letter or digit first, then lowercase
        /// letters, digits, '_' or '-'.
        /// </summary>
        private static readonly Regex SlideIdPattern = new Regex(
            "^[a-z0-9][a-z0-9_-]{0,31}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// A campaign must be "oc_" followed by 1 to 40 lowercase letters or digits; any other
        /// value becomes null on the slide.
        /// </summary>
        private static readonly Regex CampaignPattern = new Regex(
            "^oc_[a-z0-9]{1,40}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Белый список имён векторных иконок:
        /// неизвестное имя с бэкенда сводится к <c>null</c>.
        /// </summary>
        public static readonly string[] Icons =
        {
            "devices", "web", "gift", "percent", "star", "bolt",
            "shield", "chat", "tv", "phone", "router"
        };

        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly string _version;
        private readonly int _timeoutMs;
        /// <summary>
        /// The only mutable field. NewRequest reads it on every call, so a new DeviceId affects all
        /// later requests.
        /// </summary>
        private string _deviceId;

        /// <summary>
        /// A static constructor runs once, before the first instance is created or a static method
        /// or field is used. Reading the const members does not trigger it, because they are
        /// compiled in as constants.
        /// </summary>
        static PromoApi()
        {
            SecureTransport.Ensure();
        }

        public PromoApi(string baseUrl, string deviceId, string appTag, string version, int timeoutMs = 15000)
        {
            // A trailing '/' is trimmed so that appending FeedPath or EventsPath never yields a
            // double slash; a null or empty base falls back to DefaultBaseUrl.
            _baseUrl = (string.IsNullOrEmpty(baseUrl) ? DefaultBaseUrl : baseUrl).TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _version = version ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        /// <summary>
        /// The setter maps null to empty, so NewRequest only has to check for empty to decide
        /// whether to send x-hwid.
        /// </summary>
        public string DeviceId
        {
            get { return _deviceId; }
            set { _deviceId = value ?? string.Empty; }
        }

        /// <summary>
        /// Строка умений клиента через запятую.
        /// </summary>
        public static string Caps(bool referral, bool tg)
        {
            // The base capabilities are always present, in this fixed order. Optional screens are
            // appended in the positions shown below.
            var caps = new List<string>
            {
                /** плашка */ "card", "offer", "icon", "badge", "ends_at", "url", "modal",
                /** иллюстрация: png, jpeg, art-фото справа */ "image:png", "image:jpeg", "image:art"
            };
            // The referral and tg screens are announced only when their flags are set. For
            // example, Caps(false, false) contains neither screen:referral nor screen:tg.
            if (referral)
                caps.Add("screen:referral");
            caps.Add("screen:devices");
            caps.Add("screen:plans");
            caps.Add("screen:offer");
            caps.Add("screen:support");
            if (tg)
                caps.Add("screen:tg");
            caps.Add("text:spans");
            caps.Add("modal:any_url");
            // With both flags on, the result begins "card,offer,icon,…" and ends
            // "…,screen:tg,text:spans,modal:any_url".
            return string.Join(",", caps.ToArray());
        }

        public static string FeedUrl(string baseUrl, string version, string caps)
        {
            return (string.IsNullOrEmpty(baseUrl) ? DefaultBaseUrl : baseUrl.TrimEnd('/'))
                + FeedPath + "?place=" + PlaceSidebar
                + "&" + "build" + "=" + BuildLegacy + "&ver=" + Uri.EscapeDataString(version ?? string.Empty)
                + "&lang=ru&caps=" + (caps ?? string.Empty);
        }

        private HttpWebRequest NewRequest(string method, string url, string accept, string token)
        {
            // The same timeout applies to connecting and to each read or write on the streams.
            var request = ApiHttp.CreateRequest(url);
            request.Method = method;
            request.Timeout = _timeoutMs;
            request.ReadWriteTimeout = _timeoutMs;
            request.Accept = accept;
            request.UserAgent = _appTag;
            // Each optional header is added only when its value is non-empty. UserAgent, however,
            // is always set, even to an empty app tag.
            if (!string.IsNullOrEmpty(_deviceId))
                request.Headers["x-hwid"] = _deviceId;
            if (!string.IsNullOrEmpty(_appTag))
                request.Headers["X-Ion-App"] = _appTag;
            // DeviceInfoHeaders.Apply runs after the identity headers and before Authorization. A
            // bearer token is attached only when one is given.
            DeviceInfoHeaders.Apply(request);
            if (!string.IsNullOrEmpty(token))
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            return request;
        }

        /// <summary>Одна попытка ленты. HTTP 404/405 (ленты нет) и
        /// сеть/таймаут уходят в разные Kind.</summary>
        public PromoFetch Fetch(string caps, string token, string etag)
        {
            // Building the request and sending it are guarded separately, so a bad URL or header
            // yields a Failed result with no HTTP status.
            HttpWebRequest request;
            try
            {
                // The ETag from the previous successful response is sent as If-None-Match. A
                // matching server answers 304, which comes back through the WebException branch
                // below.
                request = NewRequest("GET", FeedUrl(_baseUrl, _version, caps),
                    "application/json", token);
                if (!string.IsNullOrEmpty(etag))
                    request.Headers[HttpRequestHeader.IfNoneMatch] = etag;
            }
            catch (Exception error)
            {
                // The exception's type name becomes the Reason, for example "UriFormatException".
                return Failed(null, error.GetType().Name);
            }

            try
            {
                // Only a success status reaches this block; HttpWebRequest raises WebException for
                // 3xx/4xx/5xx answers, including 304.
                using (var response = ApiHttp.GetResponse(request))
                {
                    var contentType = response.ContentType ?? string.Empty;
                    // A successful reply that is not JSON is treated as a failure with HttpStatus
                    // 200, and its body is never read.
                    if (!contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                        return Failed(200, "content-type");
                    // ReadText returns null once the decoded text passes MaxResponseChars, so an
                    // oversized feed fails instead of being truncated.
                    var body = ReadText(response, MaxResponseChars);
                    if (body == null)
                        return Failed(200, "too big");
                    return new PromoFetch
                    {
                        Kind = PromoFetchKind.Ok, Body = body,
                        ETag = response.Headers["ETag"], HttpStatus = 200
                    };
                }
            }
            catch (WebException webError)
            {
                // A WebException without an HttpWebResponse means no HTTP answer arrived (DNS,
                // connect, timeout). The Reason then carries the WebExceptionStatus name.
                var response = webError.Response as HttpWebResponse;
                if (response == null)
                    return Failed(null, "network " + webError.Status);
                // An error body is read only up to 4096 chars, for RetryAfter; a longer or
                // unreadable body arrives as empty.
                using (response)
                    return FetchOf((int)response.StatusCode, response.Headers["Retry-After"],
                        SafeRead(response));
            }
            catch (Exception error)
            {
                return Failed(null, error.GetType().Name);
            }
        }

        /// <summary>Чистый разбор исхода для ответов с известным статусом:
        /// 304/404/405 — ожидаемые исходы, 429 несёт бюджет, остальное — неудача.</summary>
        public static PromoFetch FetchOf(int status, string retryAfterHeader, string body)
        {
            // The mapping is: 304 gives NotModified; 404/405 give NoEndpoint; 429 gives Failed
            // with RetryAfterS; every other status, including 2xx passed here, gives Failed with
            // Reason "http <status>".
            if (status == 304)
                return new PromoFetch { Kind = PromoFetchKind.NotModified, HttpStatus = status };
            if (status == 404 || status == 405)
                return new PromoFetch
                {
                    Kind = PromoFetchKind.NoEndpoint, HttpStatus = status,
                    Reason = "http " + status.ToString(CultureInfo.InvariantCulture)
                };
            if (status == 429)
                return new PromoFetch
                {
                    Kind = PromoFetchKind.Failed, HttpStatus = status,
                    RetryAfterS = RetryAfter(body, retryAfterHeader), Reason = "rate_limited"
                };
            return Failed(status, "http " + status.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Every failure goes through here, so Reason is never null.
        /// </summary>
        private static PromoFetch Failed(int? status, string reason)
        {
            return new PromoFetch { Kind = PromoFetchKind.Failed, HttpStatus = status, Reason = reason ?? string.Empty };
        }

        /// <summary>Бюджет из тела ошибки, а не только из заголовка.</summary>
        private static int? RetryAfter(string body, string header)
        {
            try
            {
                if (!string.IsNullOrEmpty(body))
                {
                    // The error body's "context" object takes priority. The snake_case key is
                    // tried first, then the camelCase one.
                    var context = Json.GetObject(Json.Parse(body) as Dictionary<string, object>, "context");
                    var fromBody = Json.GetNullableInt(context, "retry_after_s")
                        ?? Json.GetNullableInt(context, "retryAfterS");
                    if (fromBody.HasValue)
                        return fromBody;
                }
            }
            catch (Exception) { }
            // Reached when the body is empty, is not JSON, or has neither key. Only a plain
            // integer header counts: "120" gives 120, while an HTTP-date Retry-After gives null.
            int seconds;
            return int.TryParse(header ?? string.Empty, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out seconds) ? seconds : (int?)null;
        }

        /// <summary>Досылка событий пачкой. Sent — можно удалить из очереди, RetryLater —
        /// повторить позже. NoEndpoint (404/405): сбор статистики выключен,
        /// дальше слать бессмысленно.</summary>
        public PromoSendResult SendEvents(IList<PromoEvent> events, string token)
        {
            // An empty batch reports Sent without any request, so the caller can clear its queue.
            if (events == null || events.Count == 0)
                return PromoSendResult.Sent;
            try
            {
                var wire = new List<object>();
                foreach (var item in events)
                    wire.Add(item.ToWire());
                // The wire format is a single JSON object {"events":[...]}, built from each
                // event's ToWire result and sent as UTF-8.
                var payload = Encoding.UTF8.GetBytes(
                    Json.Serialize(new Dictionary<string, object> { { "events", wire } }));
                var request = NewRequest("POST", _baseUrl + EventsPath, "application/json", token);
                request.ContentType = "application/json";
                request.ContentLength = payload.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(payload, 0, payload.Length);
                // ContentLength is set from the byte count before the stream is opened, so the
                // whole payload is written in one call.
                using (var response = ApiHttp.GetResponse(request))
                    return SendOf((int)response.StatusCode);
            }
            catch (WebException error)
            {
                var response = error.Response as HttpWebResponse;
                // No HTTP answer at all is treated as retryable.
                if (response == null)
                    return PromoSendResult.RetryLater; // сеть/таймаут — повторить позже
                using (response)
                    return SendOf((int)response.StatusCode);
            }
            catch (Exception) { return PromoSendResult.RetryLater; }
        }

        /// <summary>
        /// 2xx gives Sent; 404/405 give NoEndpoint; 401, 408, 429 and 5xx give RetryLater; anything
        /// else gives Rejected. For example, 400 gives Rejected and 503 gives RetryLater. 3xx is
        /// not matched, so it gives Rejected.
        /// </summary>
        public static PromoSendResult SendOf(int status)
        {
            if (status >= 200 && status < 300)
                return PromoSendResult.Sent;
            if (status == 404 || status == 405)
                return PromoSendResult.NoEndpoint;
            if (status == 401 || status == 408 || status == 429 || status >= 500)
                return PromoSendResult.RetryLater;
            return PromoSendResult.Rejected;
        }

        /// <summary>Загрузка иллюстрации: только с хостов белого списка.
        /// Возвращает null при любой ошибке/не-PNG/не-JPEG/лимите.</summary>
        public byte[] Image(string url)
        {
            // The host allowlist is checked before any connection is made.
            if (!IsAllowedImageUrl(url))
                return null;
            try
            {
                // Unlike NewRequest, this request carries no device, app or Authorization headers.
                var request = ApiHttp.CreateRequest(url);
                request.Method = "GET";
                request.Timeout = _timeoutMs;
                request.ReadWriteTimeout = _timeoutMs;
                request.Accept = ImageAccept;
                using (var response = ApiHttp.GetResponse(request))
                using (var stream = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    // Bytes are buffered in 16 KB chunks. The size check runs after each chunk, so
                    // memory can briefly hold up to ImageMaxBytes plus one chunk.
                    var chunk = new byte[16384];
                    int read;
                    // A null response stream leaves the buffer empty, and the format check below
                    // then returns null.
                    while (stream != null && (read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        memory.Write(chunk, 0, read);
                        // 262144 bytes is still accepted; one byte more aborts the download with
                        // null.
                        if (memory.Length > ImageMaxBytes)
                            return null;
                    }
                    var bytes = memory.ToArray();
                    // Only the leading bytes are inspected; the declared Content-Type is not
                    // consulted.
                    return IsPngOrJpeg(bytes) ? bytes : null;
                }
            }
            catch (Exception) { return null; }
        }

        public static bool IsPngOrJpeg(byte[] bytes)
        {
            // Fewer than four bytes can match neither signature.
            if (bytes == null || bytes.Length < 4)
                return false;
            // The first four bytes of the standard PNG signature: 0x89 followed by ASCII "PNG".
            bool png = bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;
            // A JPEG start-of-image marker (FF D8) followed by the 0xFF that begins the next
            // marker.
            bool jpeg = bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
            return png || jpeg;
        }

        private static string ReadText(HttpWebResponse response, int maxChars)
        {
            // A null stream is reported as an empty body, not as a failure.
            using (var stream = response.GetResponseStream())
            {
                if (stream == null)
                    return string.Empty;
                // The body is always decoded as UTF-8, whatever charset the response declares.
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    var buffer = new char[4096];
                    var builder = new StringBuilder();
                    int read;
                    while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        builder.Append(buffer, 0, read);
                        // The check runs after each 4096-char read, so text of exactly maxChars is
                        // kept and maxChars + 1 yields null.
                        if (builder.Length > maxChars)
                            return null;
                    }
                    return builder.ToString();
                }
            }
        }

        private static string SafeRead(HttpWebResponse response)
        {
            // Used only on error responses. Any read failure or overflow becomes an empty string,
            // so RetryAfter falls back to the header.
            try { return ReadText(response, 4096) ?? string.Empty; }
            catch (Exception) { return string.Empty; }
        }

        // -----------------------------------------------------------------
        // Разбор и проверка
        // -----------------------------------------------------------------

        /// <summary>Чистый разбор ответа ленты; null — ответ не по контракту.</summary>
        public static PromoFeed Parse(string body)
        {
            // Parse runs on bodies from Fetch and can also be called directly. It repeats the
            // MaxResponseChars limit so that cached or external text is bounded too.
            if (body == null || body.Length > MaxResponseChars)
                return null;
            Dictionary<string, object> root;
            try { root = Json.Parse(body) as Dictionary<string, object>; }
            catch (Exception) { return null; }
            if (root == null)
                return null;
            // A non-negative integer "rev" and a "slides" array are both required; without either,
            // the whole feed is rejected.
            var rev = Json.GetNullableInt(root, "rev");
            if (rev == null || rev.Value < 0)
                return null;
            if (!root.ContainsKey("slides") || !(root["slides"] is List<object>))
                return null;
            var slides = (List<object>)root["slides"];
            var feed = new PromoFeed { Rev = rev.Value };
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Slides are accepted in array order. The loop stops once MaxFeedSlides are kept, so
            // entries after that are neither parsed nor counted in Skipped.
            foreach (var raw in slides)
            {
                if (feed.Slides.Count >= MaxFeedSlides)
                    break;
                var slide = ParseSlide(raw);
                // An invalid slide, or a repeat of an id already kept, is counted in Skipped. With
                // a duplicate id, the first occurrence wins.
                if (slide == null || !seen.Add(slide.Id))
                {
                    feed.Skipped++;
                    continue;
                }
                feed.Slides.Add(slide);
            }
            // ttlS is clamped: 60 becomes 300, 100000 becomes 86400, and a missing value gives
            // 3600.
            int ttl = Json.GetNullableInt(root, "ttlS") ?? TtlDefault;
            feed.TtlS = Math.Max(TtlMin, Math.Min(TtlMax, ttl));
            // autoplayS is clamped unless it is 0 or less: 1 becomes 3, 45 becomes 30, and 10
            // stays 10.
            int autoplay = Json.GetNullableInt(root, "autoplayS") ?? 0;
            feed.AutoplayS = autoplay <= 0 ? 0 : Math.Max(AutoplayMin, Math.Min(AutoplayMax, autoplay));
            return feed;
        }

        public static PromoSlide ParseSlide(object raw)
        {
            var map = raw as Dictionary<string, object>;
            if (map == null)
                return null;
            // The id is matched exactly against SlideIdPattern; uppercase or empty ids drop the
            // slide.
            string id = Json.GetString(map, "id");
            if (id == null || !SlideIdPattern.IsMatch(id))
                return null;
            PromoKind kind;
            object kindValue;
            map.TryGetValue("kind", out kindValue);
            // Equals(object) on the literal only matches a string. A missing kind means card; a
            // non-string kind drops the slide.
            if (kindValue == null || "card".Equals(kindValue))
                kind = PromoKind.Card;
            else if ("offer".Equals(kindValue))
                kind = PromoKind.Offer;
            else
                return null; // неизвестный вид — слайд пропускается
            string title = Line(Json.GetString(map, "title"), TitleMax);
            // A card needs a non-blank title after Clip; an offer may have none.
            if (kind == PromoKind.Card && title == null)
                return null;
            PromoAction action;
            object actionValue;
            map.TryGetValue("action", out actionValue);
            // An offer without an action defaults to opening the Offer screen. A card without one
            // gets a null action from ParseAction and is dropped.
            if (actionValue == null && kind == PromoKind.Offer)
                action = new PromoAction { Go = new PromoLink { Screen = PromoScreen.Offer } };
            else
            {
                action = ParseAction(actionValue, inModal: false);
                // Slides are parsed with inModal false, so a modal action is allowed here but a
                // close action is not.
                if (action == null || action.Close) // закрывать слайд действие не может
                    return null;
            }
            bool offer = kind == PromoKind.Offer;
            string campaign = Json.GetString(map, "offerCampaign");
            string icon = Json.GetString(map, "icon");
            // Badge and EndsAtUtc are always null for offers. Style is Gift only for the exact
            // string "gift". An unreadable endsAt or image yields null rather than rejecting the
            // slide.
            return new PromoSlide
            {
                Id = id,
                Ver = Json.GetNullableInt(map, "ver") ?? 0,
                Kind = kind,
                Style = "gift".Equals(Json.GetString(map, "style")) ? PromoTileStyle.Gift : PromoTileStyle.Surface,
                // имя иконки — только из белого списка (PromoApi.Icons)
                Icon = icon != null && Array.IndexOf(Icons, icon) >= 0 ? icon : null,
                Title = title,
                Text = Line(Json.GetString(map, "text"), TextMax),
                Badge = offer ? null : Line(Json.GetString(map, "badge"), BadgeMax),
                EndsAtUtc = offer ? (DateTime?)null : ParseDate(Json.GetString(map, "endsAt")),
                OfferCampaign = campaign != null && CampaignPattern.IsMatch(campaign) ? campaign : null,
                Image = ParseImage(Json.GetObject(map, "image")),
                Action = action
            };
        }

        private static string ParseImage(Dictionary<string, object> raw)
        {
            // The image is optional; any problem with it yields null and leaves the slide intact.
            if (raw == null)
                return null;
            // принимается только стиль «art» или его отсутствие
            string fit = Json.GetString(raw, "fit");
            // A missing fit is treated like "art"; any other fit drops the image.
            if (fit != null && fit != "art")
                return null;
            // The URL must pass the image allowlist, which includes the general URL checks.
            string url = Json.GetString(raw, "url");
            if (url == null || !IsAllowedImageUrl(url))
                return null;
            return url;
        }

        /// <summary>Действие с проверками; null — принять
        /// действие целиком нельзя.</summary>
        public static PromoAction ParseAction(object raw, bool inModal)
        {
            var map = raw as Dictionary<string, object>;
            if (map == null)
                return null;
            // The action map is its own link: "screen" and "url" actions read their target from
            // this same map through ParseLink.
            switch (Json.GetString(map, "type"))
            {
                case "screen":
                case "url":
                    var link = ParseLink(map);
                    return link == null ? null : new PromoAction { Go = link };
                case "modal":
                    // Modal depth is limited to one level: a button inside a modal cannot open
                    // another modal.
                    if (inModal) // глубина один уровень
                        return null;
                    var modal = ParseModal(Json.GetObject(map, "modal"));
                    return modal == null ? null : new PromoAction { Modal = modal };
                case "close":
                    // "close" is only valid as a modal button action; on a slide it rejects the
                    // action.
                    return inModal ? new PromoAction { Close = true } : null;
                default:
                    return null;
            }
        }

        public static PromoLink ParseLink(object raw)
        {
            var map = raw as Dictionary<string, object>;
            if (map == null)
                return null;
            // An unknown type, a disallowed URL or an unknown screen name yields null, not a
            // partial link.
            switch (Json.GetString(map, "type"))
            {
                case "url":
                {
                    var url = Json.GetString(map, "url");
                    // Any absolute http/https URL that passes IsAllowedUrl is accepted here; the
                    // image host allowlist does not apply to links.
                    return url != null && IsAllowedUrl(url) ? new PromoLink { Url = url } : null;
                }
                case "screen":
                {
                    var screen = ParseScreen(Json.GetString(map, "screen"));
                    return screen == null ? null : new PromoLink { Screen = screen.Value };
                }
                default:
                    return null;
            }
        }

        public static PromoScreen? ParseScreen(string value)
        {
            switch (value)
            {
                // "friends" is an alias for the referral screen. Matching is case-sensitive, and
                // any other value gives null.
                case "referral":
                case "friends":
                    return PromoScreen.Referral;
                case "devices":
                    return PromoScreen.Devices;
                case "plans":
                    return PromoScreen.Plans;
                case "offer":
                    return PromoScreen.Offer;
                case "support":
                    return PromoScreen.Support;
                case "tg":
                    return PromoScreen.Tg;
                default:
                    return null;
            }
        }

        public static PromoModal ParseModal(Dictionary<string, object> raw)
        {
            if (raw == null)
                return null;
            // Both budgets belong to one modal. links is passed by ref through every block and
            // span parser, so at most five inline links survive across all its blocks.
            int budget = MaxVisibleChars; // общий бюджет видимого текста
            int links = MaxInlineLinks; // бюджет встроенных ссылок
            var modal = new PromoModal { Title = Line(Json.GetString(raw, "title"), TitleMax) };
            if (raw.ContainsKey("blocks") && raw["blocks"] is List<object>)
            {
                foreach (var item in (List<object>)raw["blocks"])
                {
                    // The budget is checked before a block is parsed, so the last block may
                    // overshoot. For example, with 950 chars used, a 300-char block is still
                    // added; the budget reaches -250 and no further blocks are read.
                    if (modal.Blocks.Count >= MaxBlocks || budget <= 0)
                        break;
                    // Rejected blocks cost nothing from the text budget and are not counted toward
                    // MaxBlocks.
                    var block = ParseBlock(item, ref links);
                    if (block != null)
                    {
                        budget -= VisibleLength(block);
                        modal.Blocks.Add(block);
                    }
                }
            }
            // Divider cleanup runs after all blocks are parsed, so drops caused by rejected
            // neighbours are handled too.
            CollapseDividers(modal.Blocks);
            if (raw.ContainsKey("buttons") && raw["buttons"] is List<object>)
            {
                var buttons = (List<object>)raw["buttons"];
                // Index records the button's position in the source array, including skipped
                // entries. The second of two entries has Index 1 even if the first was invalid.
                for (int index = 0; index < buttons.Count; index++)
                {
                    var map = buttons[index] as Dictionary<string, object>;
                    if (map == null)
                        continue;
                    // A button needs both a non-blank label and a valid action; otherwise it is
                    // skipped and the rest are still parsed.
                    string label = Line(Json.GetString(map, "label"), ButtonLabelMax);
                    object actionValue;
                    map.TryGetValue("action", out actionValue);
                    var action = ParseAction(actionValue, inModal: true);
                    if (label == null || action == null)
                        continue;
                    modal.Buttons.Add(new PromoButton
                    {
                        Label = label, Action = action, Index = index,
                        Primary = Json.GetBool(map, "primary", false)
                    });
                }
            }
            // A modal that IsEmpty reports as empty is returned as null, which also makes its
            // modal action null.
            return modal.IsEmpty ? null : modal;
        }

        private static PromoBlock ParseBlock(object raw, ref int links)
        {
            var map = raw as Dictionary<string, object>;
            if (map == null)
                return null;
            // Each known kind has its own length limits. Code blocks and unknown kinds drop only
            // that block, not the modal.
            switch (Json.GetString(map, "kind"))
            {
                case "title":
                    var heading = Line(Json.GetString(map, "text"), TextMax);
                    return heading == null ? null : new PromoBlock { Kind = PromoBlockKind.Heading, Text = heading };
                case "text":
                case "lead":
                case "callout":
                {
                    var kind = Json.GetString(map, "kind");
                    // The limits are 1200 chars for text, 300 for lead and 400 for callout. Markup
                    // longer than its limit falls back to plain clipped text in Rich.
                    int limit = kind == "text" ? 1200 : kind == "lead" ? 300 : 400;
                    var spans = Rich(map, limit, ref links);
                    if (spans == null)
                        return null;
                    return new PromoBlock
                    {
                        Kind = kind == "text" ? PromoBlockKind.Paragraph
                            : kind == "lead" ? PromoBlockKind.Lead : PromoBlockKind.Callout,
                        Spans = spans
                    };
                }
                case "steps":
                case "list":
                {
                    // List items may have up to 300 chars each and steps up to 200. The optional
                    // block title is capped at 80.
                    var items = RichItems(map, Json.GetString(map, "kind") == "list" ? 300 : 200, ref links);
                    if (items == null)
                        return null;
                    return new PromoBlock
                    {
                        Kind = Json.GetString(map, "kind") == "list" ? PromoBlockKind.List : PromoBlockKind.Steps,
                        Items = items, Title = Line(Json.GetString(map, "title"), 80)
                    };
                }
                case "divider":
                    return new PromoBlock { Kind = PromoBlockKind.Divider };
                case "link":
                case "button":
                {
                    // "link" and "button" both produce a LinkRow; they differ only in label limit,
                    // 60 or 40.
                    var label = Line(Json.GetString(map, "label"), Json.GetString(map, "kind") == "link" ? LinkLabelMax : ButtonLabelMax);
                    if (label == null)
                        return null;
                    // Only a missing action or "open_url" is accepted. The URL must pass
                    // IsAllowedUrl.
                    var action = Json.GetString(map, "action");
                    if (action != null && action != "open_url")
                        return null;
                    var url = Json.GetString(map, "url");
                    if (url == null || !IsAllowedUrl(url))
                        return null;
                    return new PromoBlock
                    {
                        Kind = PromoBlockKind.LinkRow, Text = label,
                        Link = new PromoLink { Url = url }, N = Index(map, "n")
                    };
                }
                default:
                    return null; // code и любые неизвестные видимые блоки не принимаются
            }
        }

        private static int? Index(Dictionary<string, object> map, string key)
        {
            var value = Json.GetNullableInt(map, key);
            // Negative values are treated like absent ones.
            return value == null || value.Value < 0 ? (int?)null : value;
        }

        /// <summary>Строка с ссылками: сверяем <c>text</c> с конкатенацией
        /// <c>spans[].text</c>; при рассинхроне разметка отбрасывается
        /// и блок показывается простым текстом.</summary>
        private static List<PromoSpan> Rich(Dictionary<string, object> map, int limit, ref int links)
        {
            // The raw text is clipped for the fallback, but the spans are compared with the
            // unclipped raw text.
            var text = Json.GetString(map, "text");
            var clipped = Clip(text, limit);
            if (clipped == null)
                return null;
            object spansValue;
            map.TryGetValue("spans", out spansValue);
            // CheckSpans returns null for any markup problem. Null or an empty span list falls
            // back to one plain span with the clipped text.
            var spans = CheckSpans(spansValue, text, limit, ref links);
            return spans == null || spans.Count == 0
                ? new List<PromoSpan> { new PromoSpan { Text = clipped } }
                : spans;
        }

        private static List<List<PromoSpan>> RichItems(Dictionary<string, object> map, int limit, ref int links)
        {
            object itemsValue;
            // A block without an "items" array is rejected whole.
            if (!map.TryGetValue("items", out itemsValue) || !(itemsValue is List<object>))
                return null;
            var items = (List<object>)itemsValue;
            object spansValue;
            map.TryGetValue("itemSpans", out spansValue);
            var itemSpans = spansValue as List<object>;
            // Per-item spans are used only when itemSpans has exactly as many entries as items;
            // otherwise every item is shown as plain text.
            bool paired = itemSpans != null && itemSpans.Count == items.Count;
            var result = new List<List<PromoSpan>>();
            for (int index = 0; index < items.Count && result.Count < MaxListItems; index++)
            {
                // A non-string or blank item is skipped. The loop index still advances, so the
                // remaining items stay paired with their own itemSpans entries.
                var item = items[index] as string;
                var clipped = Clip(item, limit);
                if (clipped == null)
                    continue;
                // Items whose markup fails CheckSpans fall back to plain text individually; the
                // other items keep theirs.
                var spans = paired ? CheckSpans(itemSpans[index], item, limit, ref links) : null;
                result.Add(spans != null && spans.Count > 0
                    ? spans : new List<PromoSpan> { new PromoSpan { Text = clipped } });
            }
            // A list whose items were all skipped produces no block.
            return result.Count == 0 ? null : result;
        }

        private static List<PromoSpan> CheckSpans(object raw, string text, int limit, ref int links)
        {
            var spans = raw as List<object>;
            // Markup is refused outright if there are no spans or more than MaxSpans, or if the
            // raw text is missing or longer than the block limit.
            if (spans == null || spans.Count == 0 || spans.Count > MaxSpans || text == null || text.Length > limit)
                return null;
            var builder = new StringBuilder();
            var result = new List<PromoSpan>();
            foreach (var item in spans)
            {
                var map = item as Dictionary<string, object>;
                if (map == null)
                    return null;
                var value = Json.GetString(map, "text");
                // Every span needs non-empty text. Any invalid span rejects all markup for the
                // string, not just that span.
                if (string.IsNullOrEmpty(value))
                    return null;
                object linkValue;
                map.TryGetValue("link", out linkValue);
                var n = Index(map, "n");
                // A span carrying a link must also carry a non-negative "n"; without it, all
                // markup is discarded.
                if (linkValue != null && n == null)
                    return null; // ссылка без номера — разметка отбрасывается
                // The raw span text goes into the comparison string before cleaning, so the check
                // below tests exact equality with the raw text.
                builder.Append(value);
                var link = linkValue == null ? null : ParseLink(linkValue);
                // A link whose span text is longer than MaxLinkText is dropped, but its text stays
                // as a plain span.
                if (link != null && value.Length > MaxLinkText)
                    link = null;
                if (link != null)
                {
                    // Each surviving link uses one unit of the modal's link budget. Once the
                    // budget is used up, later spans keep their text but lose their link.
                    if (links <= 0)
                        link = null;
                    else
                        links--;
                }
                // Clean strips control and direction characters without truncating. A span that
                // becomes empty is left out of the result but still counted in the comparison.
                var clipped = Clean(value);
                if (clipped.Length == 0)
                    continue;
                result.Add(new PromoSpan { Text = clipped, Bold = Json.GetBool(map, "bold", false), Link = link, N = link == null ? (int?)null : n });
            }
            // For example, text "Hi there" with spans "Hi " and "there" is accepted, while spans
            // "Hi" and "there" are rejected and the block falls back to plain text.
            return builder.ToString() == text ? result : null;
        }

        private static int VisibleLength(PromoBlock block)
        {
            // Counts the cleaned characters actually shown: label or heading text, the list title,
            // and every span in Spans and Items. Dividers count 0.
            int total = (block.Text ?? string.Empty).Length + (block.Title ?? string.Empty).Length;
            foreach (var span in block.Spans)
                total += span.Text.Length;
            foreach (var item in block.Items)
                foreach (var span in item)
                    total += span.Text.Length;
            return total;
        }

        private static void CollapseDividers(List<PromoBlock> blocks)
        {
            // The loop runs backwards so removals do not shift unvisited indices, and a divider
            // exposed at the end is still seen. For example, [A, D, D] becomes [A] and [D, D, A]
            // becomes [A].
            for (int index = blocks.Count - 1; index >= 0; index--)
            {
                if (blocks[index].Kind != PromoBlockKind.Divider)
                    continue;
                // Despite their names, lead is true for the last block and trail for the first; a
                // divider is removed in either position.
                bool lead = index == blocks.Count - 1;
                bool trail = index == 0;
                // A divider directly after another divider is removed, so any run of dividers
                // collapses to one.
                bool duplicate = index > 0 && blocks[index - 1].Kind == PromoBlockKind.Divider;
                if (lead || trail || duplicate)
                    blocks.RemoveAt(index);
            }
        }

        /// <summary>Полный URL со схемой: http/https, без служебных символов в
        /// сыром тексте и без данных пользователя. Символы вне ASCII в хосте
        /// не разрешаются.</summary>
        public static bool IsAllowedUrl(string raw)
        {
            // Used for all clickable links and, through IsAllowedImageUrl, for images.
            if (string.IsNullOrEmpty(raw))
                return false;
            foreach (var symbol in raw)
            {
                // Any space, ASCII control character or DEL in the raw text rejects the URL before
                // Uri sees it; escaped forms such as %20 pass this check.
                if (symbol <= ' ' || symbol == 0x7F)
                    return false;
            }
            Uri uri;
            // Only absolute URLs are accepted, so relative paths and bare hosts are rejected.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out uri))
                return false;
            // The scheme must be http or https. Schemes such as mailto, file and javascript are
            // rejected here.
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                return false;
            if (!string.IsNullOrEmpty(uri.UserInfo))
                return false;
            var host = uri.Host;
            // A host ending in a dot, or containing '%', is rejected.
            if (string.IsNullOrEmpty(host) || host.EndsWith(".", StringComparison.Ordinal) || host.Contains("%"))
                return false;
            // The check runs on the raw text, so a non-ASCII host such as "пример.рф" is rejected
            // however Uri normalizes it.
            foreach (var symbol in RawHost(raw))
            {
                if (symbol > 127)
                    return false;
            }
            return true;
        }

        /// <summary>Иллюстрация: только с хостов белого списка, https-порт 443, и через
        /// ту же проверку формы URL, что и кнопки.</summary>
        public static bool IsAllowedImageUrl(string raw)
        {
            // The general URL checks run first; new Uri below can then rely on TryCreate having
            // succeeded for the same string.
            if (!IsAllowedUrl(raw))
                return false;
            var uri = new Uri(raw);
            if (uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443)
                return false;
            // A host matches an allowed entry exactly or as a subdomain. "img.x.ru" matches
            // "x.ru", but "evilx.ru" does not, because the required "." prefix prevents plain
            // suffix matches.
            var host = uri.Host.ToLowerInvariant();
            foreach (var allowed in ImageHosts)
            {
                if (host == allowed || host.EndsWith("." + allowed, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private static string RawHost(string raw)
        {
            // Without "://" there is no authority; an empty string then passes the ASCII loop
            // trivially.
            int start = raw.IndexOf("://", StringComparison.Ordinal);
            if (start < 0)
                return string.Empty;
            start += 3;
            // The host text ends at the first '/', '?', '#' or ':', so a port or path is not
            // inspected. Userinfo has already been rejected by then.
            int end = raw.IndexOfAny(new[] { '/', '?', '#', ':' }, start);
            return end < 0 ? raw.Substring(start) : raw.Substring(start, end - start);
        }

        private static DateTime? ParseDate(string value)
        {
            DateTime parsed;
            // Text without an offset is read as UTF-C? No: text without an offset is taken as UTC,
            // and text with an offset is converted to UTC, so "+03:00" moves the time back three
            // hours. Blank or unparsable input gives null.
            return !string.IsNullOrEmpty(value) &&
                DateTime.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc) : (DateTime?)null;
        }

        /// <summary>Однострочные поля (заголовок, текст, бейдж, кнопка):
        /// перевод строки заменяется пробелом.</summary>
        public static string Line(string value, int limit)
        {
            // Line keeps Clip's rules, including null for blank input. Only '\n' can survive Clip,
            // so this yields a single line.
            var clipped = Clip(value, limit);
            // The replacement happens after clipping, so the length never changes.
            return clipped == null ? null : clipped.Replace('\n', ' ');
        }

        /// <summary>Очистка и усечение: удаление управляющих (кроме перевода строки)
        /// и невидимых символов, усечение до limit и обрезка пробелов по краям.</summary>
        public static string Clip(string value, int limit)
        {
            if (value == null)
                return null;
            var builder = new StringBuilder();
            int count = 0;
            foreach (var symbol in value)
            {
                // Stripped characters are skipped before counting, so they neither appear in the
                // result nor use up the limit.
                if (Stripped(symbol))
                    continue;
                if (count >= limit)
                    break;
                builder.Append(symbol);
                // A high surrogate is not counted, so its low half can follow it even when the
                // limit is otherwise reached, and a pair is never split.
                if (!char.IsHighSurrogate(symbol))
                    count++;
            }
            // Trimming happens after truncation, so the result can be shorter than the limit.
            // Whitespace-only input gives null.
            var result = builder.ToString().Trim();
            return result.Length == 0 ? null : result;
        }

        /// <summary>
        /// Same filtering as Clip, but with no limit and no trimming, so span text keeps its spaces
        /// and still matches the raw text it was checked against.
        /// </summary>
        private static string Clean(string value)
        {
            var builder = new StringBuilder();
            foreach (var symbol in value)
            {
                if (!Stripped(symbol))
                    builder.Append(symbol);
            }
            return builder.ToString();
        }

        private static bool Stripped(char c)
        {
            // Removes C0 controls except '\n', DEL, the Unicode line and paragraph separators, and
            // the bidirectional embedding, override and isolate characters.
            return (c <= 0x1F && c != '\n') || c == 0x7F
                || c == 0x2028 || c == 0x2029
                || (c >= 0x202A && c <= 0x202E)
                || (c >= 0x2066 && c <= 0x2069);
        }
    }
}
