using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// Клиент App API аккаунтов (<c>/app/v1</c>): HWID‑триал, статус аккаунта, перевыпуск ссылки.
    /// Все идентификаторы в URL экранируются.
    ///
    /// Заголовок <c>Date</c> каждого успешного ответа разбирается в дату сервера: по ней
    /// <see cref="GetMe"/> считает разъезд часов.
    /// </summary>
    public sealed class TrialApi
    {
        /// <summary>Адрес сервера по умолчанию.</summary>
        public const string DefaultBaseUrl = "https://sylevik.example";

        /// <summary>
        /// Null becomes empty, and an empty id sends no x-hwid header. The new value applies to
        /// every later request, including the signer headers built in RequestTrial.
        /// </summary>
        public string DeviceId { get => _deviceId; set => _deviceId = value ?? string.Empty; }

        private readonly string _baseUrl;
        private string _deviceId;
        private readonly string _appTag;
        private readonly RequestSigner _signer;
        private readonly int _timeoutMs;

        static TrialApi()
        {
            // До первого HTTPS-вызова: ServicePointManager глобален для AppDomain, повторная установка безвредна.
            SecureTransport.Ensure();
        }

        public TrialApi(string baseUrl, string deviceId, string appTag, RequestSigner signer = null, int timeoutMs = 20000)
        {
            _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            // Without a signer, a default one built with nulls still supplies the trial headers.
            _signer = signer ?? new RequestSigner(null, null);
            _timeoutMs = timeoutMs;
        }

        /// <summary>HWID-триал; возвращает состояние аккаунта с <c>clientToken</c> и ссылкой.
        /// Отказ сервера (<c>trial.granted=false</c>) приходит в том же состоянии и разбирается
        /// <see cref="TrialGrantPolicy"/>.</summary>
        public AccountState RequestTrial(string deviceName, string os, string appVersion)
        {
            // This behaves the same as passing newAccount false: the body has no newAccount field
            // and the usual ApiRetry policy applies.
            return RequestTrial(deviceName, os, appVersion, newAccount: false);
        }

        /// <summary>Триал; <paramref name="newAccount"/> просит сервер завести для устройства новый аккаунт.
        /// Без флага — прежний запрос.</summary>
        public AccountState RequestTrial(string deviceName, string os, string appVersion, bool newAccount)
        {
            // The body is built once, so every retry resends exactly the same payload.
            string payload = TrialBody(deviceName, os, appVersion, newAccount);
            // Без newAccount — обычная политика повторов ApiRetry. С newAccount повтор решает
            // NewAccountPolicy.RetryNewAccountCall.
            HttpResult r = newAccount
                ? Execute("POST", "/app/v1/trial", payload, null, _signer.HeadersFor(_deviceId), NewAccountPolicy.RetryNewAccountCall)
                : Execute("POST", "/app/v1/trial", payload, null, _signer.HeadersFor(_deviceId));
            var obj = Json.ParseObject(r.Body);
            var account = ReadAccountState(obj);
            // Завершённые подписки устройства разбираются из того же ответа.
            account.EndedSessions = EndedSessionsPolicy.Parse(obj);
            return account;
        }

        /// <summary>Тело запроса триала: <c>deviceName</c>, <c>os</c>, <c>appVersion</c>, обрезанные по длине,
        /// и — только при <paramref name="newAccount"/> — <c>"newAccount":true</c>.</summary>
        public static string TrialBody(string deviceName, string os, string appVersion, bool newAccount)
        {
            var body = new StringBuilder(192).Append('{')
                .Append("\"deviceName\":").Append(Json.Quote(Clamp(deviceName, 64))).Append(',')
                .Append("\"os\":").Append(Json.Quote(Clamp(os, 64))).Append(',')
                .Append("\"appVersion\":").Append(Json.Quote(Clamp(appVersion, 32)));
            // Поле только когда флаг задан: без него тело то же, что до появления флага.
            if (newAccount) body.Append(',').Append("\"newAccount\":true");
            return body.Append('}').ToString();
        }

        /// <summary>Состояние прилинкованного аккаунта.</summary>
        public AccountState GetMe(string clientToken)
        {
            var r = Execute("GET", "/app/v1/me", null, clientToken, null);
            var obj = Json.ParseObject(r.Body);
            var state = ReadAccountState(obj);
            // UtcNow is taken after the body has been read, while Date is stamped by the server
            // before sending. Transfer time therefore adds a small positive bias to the skew. Only
            // GetMe fills this field.
            state.ServerClockSkewS = ClockSkewS(r.ServerDateUtc, DateTime.UtcNow);
            return state;
        }

        /// <summary>Разъезд часов в секундах (<c>local − server</c>); <c>null</c> без даты сервера.
        /// Значение насыщается до границ <c>int</c>.</summary>
        public static int? ClockSkewS(DateTime? serverUtc, DateTime localUtc)
        {
            if (serverUtc == null) return null;
            // Positive means local clocks run ahead. For example, local 10:00:30 against server
            // 10:00:00 gives 30. The cast below truncates toward zero, so 29.9 becomes 29.
            var d = (localUtc - serverUtc.Value).TotalSeconds;
            // Casting a double outside the int range gives an unspecified value, so both ends are
            // clamped first.
            if (d > int.MaxValue) return int.MaxValue;
            if (d < int.MinValue) return int.MinValue;
            return (int)d;
        }

        /// <summary>Дата из заголовка <c>Date</c> ответа, разобранная в <c>InvariantCulture</c> как UTC.
        /// <c>null</c> при пустом/нераспознанном заголовке.</summary>
        public static DateTime? ParseServerDate(string header)
        {
            if (string.IsNullOrEmpty(header)) return null;
            DateTime d;
            // AssumeUniversal treats a string without a zone as UTC. AdjustToUniversal keeps the
            // result in UTC with Kind Utc; without it the value would be converted to local time.
            return DateTime.TryParse(header, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d) ? d : (DateTime?)null;
        }

        /// <summary>То же, что <see cref="GetMe"/>, но отказ возвращается видом <see cref="MeRefreshKind"/>
        /// вместо исключения.</summary>
        public MeRefresh TryGetMe(string clientToken)
        {
            try
            {
                return new MeRefresh { Kind = MeRefreshKind.Ok, Account = GetMe(clientToken) };
            }
            catch (ApiException ex)
            {
                // Only ApiException is classified; other exception types propagate to the caller.
                return new MeRefresh { Kind = ClassifyRefreshError(ex), Error = ex };
            }
            // Провал JSON-разбора считается временным, как обрыв связи.
            catch (FormatException)
            {
                return new MeRefresh { Kind = MeRefreshKind.Transient };
            }
        }

        /// <summary>Вид ошибки перепроверки: statusCode 0 — обрыв связи, 401 — токен не принят,
        /// 408/429/5xx — временные, прочее — отказ.</summary>
        public static MeRefreshKind ClassifyRefreshError(ApiException error)
        {
            if (error == null) return MeRefreshKind.Failed;
            // Checked before the 5xx test: 0 comes only from ExecuteOnce when there was no
            // response.
            if (error.StatusCode == 0) return MeRefreshKind.Transient;
            if (error.StatusCode == 401) return MeRefreshKind.Unauthorized;
            // Everything else, such as 400, 403 or 404, is a final refusal.
            if (error.StatusCode == 408 || error.StatusCode == 429 || error.StatusCode >= 500) return MeRefreshKind.Transient;
            return MeRefreshKind.Failed;
        }

        /// <summary>Доступ по подписке (<c>GET /app/v1/subscription</c>) с коротким таймаутом
        /// <see cref="SubscriptionAccessTimeoutMs"/>.</summary>
        public SubscriptionAccess GetSubscriptionAccess(string clientToken)
        {
            return GetSubscriptionAccess(clientToken, SubscriptionAccessTimeoutMs);
        }

        /// <summary>Доступ по подписке с явным таймаутом; одна попытка, без повторов.</summary>
        public SubscriptionAccess GetSubscriptionAccess(string clientToken, int timeoutMs)
        {
            // This goes straight to ExecuteOnce, bypassing ApiRetry, so one slow server costs at
            // most timeoutMs.
            var r = ExecuteOnce("GET", "/app/v1/subscription", null, clientToken, null, timeoutMs);
            return SubscriptionAccess.Parse(Json.ParseObject(r.Body));
        }

        /// <summary>Таймаут ответа на /subscription.</summary>
        public const int SubscriptionAccessTimeoutMs = 5000;

        /// <summary>Таймаут предварительного подключения к серверу.</summary>
        public const int SubscriptionAccessPreconnectTimeoutMs = 3000;

        /// <summary>Перевыпуск ссылки; возвращает новую <c>subUrl</c>.</summary>
        public string ResetLink(string clientToken)
        {
            var r = Execute("POST", "/app/v1/reset-link", null, clientToken, null);
            return Json.GetString(Json.ParseObject(r.Body), "subUrl");
        }

        /// <summary>Новейшая версия канала обновлений (<c>GET /app/v1/update/manifest</c>); <c>null</c>,
        /// если версий нет (ответ <c>204</c> или пустое тело) или сервер не знает ручку (<c>404</c>).</summary>
        public UpdateManifest GetUpdateManifest(string build, string arch, string channel)
        {
            HttpResult r;
            try
            {
                // Uri.EscapeDataString throws ArgumentNullException on null, so build, arch and
                // channel must not be null.
                r = Execute("GET", "/app/v1/update/manifest?build=" + Uri.EscapeDataString(build)
                    + "&arch=" + Uri.EscapeDataString(arch)
                    + "&channel=" + Uri.EscapeDataString(channel), null, null, null);
            }
            catch (ApiException ex)
            {
                // Only 404 means there is nothing to report. Other statuses are rethrown with
                // `throw;`, which keeps the original stack.
                if (ex.StatusCode == 404) return null;
                throw;
            }
            // This is checked before parsing, because an empty 204 body is not JSON.
            if (r.StatusCode == 204 || string.IsNullOrEmpty(r.Body)) return null;
            var obj = Json.ParseObject(r.Body);
            return new UpdateManifest
            {
                Version = Json.GetString(obj, "version"),
                Url = Json.GetString(obj, "url"),
                Sha256 = Json.GetString(obj, "sha256"),
                Mandatory = Json.GetBool(obj, "mandatory", false),
                Notes = Json.GetString(obj, "notes"),
                ReleasedAt = Json.GetString(obj, "releasedAt"),
            };
        }

        /// <summary>Сертификат ключей подписи обновлений (<c>GET /app/v1/update/keys</c>) текстом ответа.
        /// <c>null</c> при ответе <c>204</c>, <c>404</c> или пустом теле.</summary>
        public string GetUpdateKeyCertificate()
        {
            HttpResult r;
            try
            {
                r = Execute("GET", "/app/v1/update/keys", null, null, null);
            }
            catch (ApiException ex)
            {
                // 404 — сервер без этой ручки.
                if (ex.StatusCode == 404) return null;
                throw;
            }
            if (r.StatusCode == 204 || string.IsNullOrEmpty(r.Body)) return null;
            return r.Body;
        }

        /// <summary>Подписанное описание релиза (<c>GET /app/v1/update/release</c>). Параметр
        /// <paramref name="version"/> необязателен. <c>null</c> при ответе <c>204</c>, <c>404</c> или пустом теле.</summary>
        public string GetSignedRelease(string build, string arch, string channel, string version)
        {
            HttpResult r;
            try
            {
                string path = "/app/v1/update/release?build=" + Uri.EscapeDataString(build)
                    + "&arch=" + Uri.EscapeDataString(arch) + "&channel=" + Uri.EscapeDataString(channel);
                // The parameter is left out entirely when empty rather than sent as "version=".
                if (!string.IsNullOrEmpty(version)) path += "&version=" + Uri.EscapeDataString(version);
                r = Execute("GET", path, null, null, null);
            }
            catch (ApiException ex)
            {
                // 404 — сервер без этой ручки.
                if (ex.StatusCode == 404) return null;
                throw;
            }
            if (r.StatusCode == 204 || string.IsNullOrEmpty(r.Body)) return null;
            return r.Body;
        }

        /// <summary>Разбор ответа <c>GET /app/v1/me</c> и <c>POST /app/v1/trial</c>.</summary>
        public static AccountState ReadAccountState(Dictionary<string, object> obj)
        {
            var trial = Json.GetObject(obj, "trial");
            return new AccountState
            {
                TrialGranted = Json.GetNullableBool(trial, "granted"),
                TrialReason = Json.GetString(trial, "reason"),
                ClientToken = Json.GetString(obj, "clientToken"),
                AccountId = Json.GetScalarString(obj, "accountId"),
                SubUrl = Json.GetString(obj, "subUrl"),
                Status = Json.GetString(obj, "status"),
                ExpireAt = Json.GetString(obj, "expireAt"),
                DaysLeft = Json.GetInt(obj, "daysLeft", 0),
                DeviceLimit = Json.GetInt(obj, "deviceLimit", 0),
                AutoRenew = Json.GetNullableBool(obj, "autoRenew"),
                PlanTitle = Json.GetString(obj, "planTitle"),
                PlanCode = Json.GetString(obj, "planCode"),
                IsTrial = Json.GetBool(obj, "isTrial", false),
                TrafficUsedBytes = Json.GetNullableLong(obj, "trafficUsedBytes"),
                TrafficLimitGb = Json.GetNullableInt(obj, "trafficLimitGb"),
                TrafficResetAt = Json.GetString(obj, "trafficResetAt"),
                SupportCode = Json.GetString(obj, "supportCode"),
                DevicesUsed = Json.GetNullableInt(obj, "devicesUsed"),
                HasEmail = Json.GetNullableBool(obj, "hasEmail"),
            };
        }

        private static string Clamp(string value, int max)
        {
            // Null and empty both become an empty string, so Json.Quote never receives null. For
            // example, a 70-character name keeps its first 64 characters.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length <= max ? value : value.Substring(0, max);
        }

        private struct HttpResult
        {
            public int StatusCode;
            public string Body;
            public DateTime? ServerDateUtc;
        }

        /// <summary>Исполнение с политикой автоповтора <see cref="ApiRetry"/> для данного метода и пути.</summary>
        private HttpResult Execute(string method, string pathAndQuery, string jsonBody, string bearerToken,
            Dictionary<string, string> extraHeaders)
        {
            // The schedule is chosen by method and full path, query string included.
            var schedule = ApiRetry.Schedule(method, pathAndQuery);
            return ApiRetry.Run(schedule, () => ExecuteOnce(method, pathAndQuery, jsonBody, bearerToken, extraHeaders));
        }

        /// <summary>Исполнение, в котором повтор после ошибки решает <paramref name="retryWhen"/>;
        /// пауза между попытками — <see cref="Thread.Sleep(int)"/>.</summary>
        private HttpResult Execute(string method, string pathAndQuery, string jsonBody, string bearerToken,
            Dictionary<string, string> extraHeaders, Func<Exception, bool> retryWhen)
        {
            var schedule = ApiRetry.Schedule(method, pathAndQuery);
            // Thread.Sleep is passed explicitly because this overload also takes the retry
            // predicate.
            return ApiRetry.Run(schedule, () => ExecuteOnce(method, pathAndQuery, jsonBody, bearerToken, extraHeaders),
                System.Threading.Thread.Sleep, retryWhen);
        }

        private HttpResult ExecuteOnce(string method, string pathAndQuery, string jsonBody, string bearerToken,
            Dictionary<string, string> extraHeaders)
        {
            return ExecuteOnce(method, pathAndQuery, jsonBody, bearerToken, extraHeaders, _timeoutMs);
        }

        private HttpResult ExecuteOnce(string method, string pathAndQuery, string jsonBody, string bearerToken,
            Dictionary<string, string> extraHeaders, int timeoutMs)
        {
            var request = ApiHttp.CreateRequest(_baseUrl + pathAndQuery);
            request.Method = method;
            // Timeout bounds getting the request stream and the response. ReadWriteTimeout bounds
            // reading and writing the streams. Both are set so that reading a slow body is also
            // limited to timeoutMs.
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.Accept = "application/json";
            request.UserAgent = _appTag;
            // HWID и тег приложения идут отдельными заголовками.
            if (!string.IsNullOrEmpty(_deviceId))
                request.Headers["x-hwid"] = _deviceId;
            if (!string.IsNullOrEmpty(_appTag))
                request.Headers["X-Ion-App"] = _appTag;
            DeviceInfoHeaders.Apply(request);
            // Extra headers go on after x-hwid, X-Ion-App and the device info headers, so an extra
            // header with the same name replaces them. Signer headers arrive this way.
            if (extraHeaders != null)
                foreach (var kv in extraHeaders) request.Headers[kv.Key] = kv.Value;
            // Authorization is set after the extra headers, so a bearer token always wins over an
            // Authorization entry in extraHeaders.
            if (!string.IsNullOrEmpty(bearerToken))
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;
            if (jsonBody != null)
            {
                request.ContentType = "application/json";
                // ContentLength counts UTF-8 bytes, not characters, so it matches the bytes
                // written below. For example, "é" is one character but two bytes; using the string
                // length would declare a body shorter than the one sent.
                request.ContentLength = Encoding.UTF8.GetByteCount(jsonBody);
            }
            else if (method != "GET")
            {
                // A POST with no body sends an explicit zero length. GET gets no length at all.
                request.ContentLength = 0;
            }

            try
            {
                if (jsonBody != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(jsonBody);
                    using (var s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                }
                using (var response = ApiHttp.GetResponse(request))
                {
                    return new HttpResult
                    {
                        StatusCode = (int)response.StatusCode,
                        Body = ReadBody(response),
                        // Дата сервера для разъезда часов; нет заголовка или он не дата — null.
                        ServerDateUtc = ParseServerDate(response.Headers[HttpResponseHeader.Date]),
                    };
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    // Status 0 marks a failure with no HTTP response at all, such as a timeout or
                    // a failed connect. ClassifyRefreshError treats 0 as transient.
                    throw new ApiException(0, "network_error", ex.Message, ex, 0);
                }
                // The error response is disposed even though the method leaves by throwing.
                using (response)
                {
                    throw ToApiException(response);
                }
            }
        }

        /// <summary>Разбор ошибки <c>{ "code": "...", "detail": "...", "context": { ... } }</c> в
        /// <see cref="ApiException"/>.</summary>
        public static ApiException ParseError(int status, string body)
        {
            // This is the fallback when the body carries no usable code. For example, status 503
            // gives "http_503".
            string code = "http_" + status.ToString(CultureInfo.InvariantCulture);
            string detail = body ?? string.Empty;
            int retryAfter = 0;
            // -1 means the server did not report a count, which keeps it distinct from a real 0
            // attempts left.
            int attemptsLeft = -1;
            string suggestion = null;
            string emailHint = null;
            string serverCode = null;
            SessionEndContext sessionEnd = null;
            try
            {
                // A null or non-JSON body lands in the catch below. Then code stays http_NNN and
                // detail stays the raw body.
                var obj = Json.ParseObject(body);
                serverCode = Json.GetString(obj, "code");
                code = serverCode ?? code;
                detail = Json.GetString(obj, "detail") ?? detail;
                object ctx;
                if (obj.TryGetValue("context", out ctx))
                {
                    var context = ctx as Dictionary<string, object>;
                    if (context != null)
                    {
                        retryAfter = Json.GetInt(context, "retry_after_s", 0);
                        attemptsLeft = Json.GetInt(context, "attempts_left", -1);
                        suggestion = Json.GetString(context, "suggestion");
                        emailHint = EmailHintOf(context);
                        // Контекст завершения сессии — только для 401 с кодом invalid_token.
                        sessionEnd = SessionEndOf(status, code, context);
                    }
                }
            }
            catch (Exception)
            {
                // Тело не JSON (роутер недоступен и т. п.) — остаётся код по HTTP-статусу.
            }
            // Код сервера — только если он пришёл в теле ответа.
            return new ApiException(status, code, detail, retryAfter, attemptsLeft, suggestion, emailHint) { SessionEnd = sessionEnd, ServerCode = string.IsNullOrEmpty(serverCode) ? null : serverCode };
        }

        /// <summary>Контекст завершения сессии из ошибки: только при статусе <c>401</c> с кодом
        /// <c>invalid_token</c>, иначе <c>null</c>.</summary>
        internal static SessionEndContext SessionEndOf(int status, string code, Dictionary<string, object> context)
        {
            // The comparison is ordinal and case-sensitive: "Invalid_Token" does not count.
            if (status != 401 || !string.Equals(code, "invalid_token", StringComparison.Ordinal)) return null;
            return RevokedSessionPolicy.ParseContext(context);
        }

        /// <summary>Имена полей контекста ошибки, в которых сервер может прислать маску email.</summary>
        internal static readonly string[] EmailHintKeys =
            { "email", "maskedEmail", "masked_email", "emailMasked", "email_masked", "emailHint", "email_hint" };

        /// <summary>Первая непустая маска email из контекста ошибки; <c>null</c>, если её нет.</summary>
        internal static string EmailHintOf(Dictionary<string, object> context)
        {
            if (context == null) return null;
            // Keys are tried in array order and the first non-blank string wins. Non-string values
            // are ignored. The returned value is trimmed.
            foreach (var key in EmailHintKeys)
            {
                object value;
                var text = context.TryGetValue(key, out value) ? value as string : null;
                if (!string.IsNullOrEmpty(text) && text.Trim().Length > 0) return text.Trim();
            }
            return null;
        }

        private static ApiException ToApiException(HttpWebResponse response)
        {
            int status = (int)response.StatusCode;
            string body;
            // If the error body cannot be read, StatusDescription stands in, so ParseError still
            // gets some text for detail.
            try { body = ReadBody(response); }
            catch (Exception) { body = response.StatusDescription; }
            return ParseError(status, body);
        }

        private static string ReadBody(HttpWebResponse response)
        {
            var stream = response.GetResponseStream();
            // A missing stream reads as an empty body, which callers treat like a 204.
            if (stream == null) return string.Empty;
            using (stream)
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static Dictionary<string, string> NoStoreHeaders()
        {
            // A new dictionary is built per call, so the callers never share one instance.
            return new Dictionary<string, string> { { "Cache-Control", "no-store" } };
        }

        /// <summary>Устройства приложения на аккаунте (<c>GET /app/v1/app-devices</c>). Без кэша.</summary>
        public AppDevicesResult GetAppDevices(string clientToken)
        {
            var r = Execute("GET", "/app/v1/app-devices", null, clientToken, NoStoreHeaders());
            return ReadAppDevices(Json.ParseObject(r.Body));
        }

        /// <summary>Страница истории платежей (<c>GET /app/v1/payments</c>); <paramref name="cursor"/> —
        /// продолжение, экранируется в URL. Без кэша.</summary>
        public PaymentsHistoryPage GetPayments(string clientToken, string cursor)
        {
            string path = "/app/v1/payments";
            // The first page is requested without a cursor. Later cursors are escaped, so '&' or
            // '=' in them cannot split the query.
            if (!string.IsNullOrEmpty(cursor)) path += "?cursor=" + Uri.EscapeDataString(cursor);
            var r = Execute("GET", path, null, clientToken, NoStoreHeaders());
            return ReadPaymentsPage(Json.ParseObject(r.Body));
        }

        /// <summary>VPN-устройства аккаунта (<c>GET /app/v1/vpn-devices</c>). Без кэша.</summary>
        public VpnDevicesResult GetVpnDevices(string clientToken)
        {
            var r = Execute("GET", "/app/v1/vpn-devices", null, clientToken, NoStoreHeaders());
            return ReadVpnDevices(Json.ParseObject(r.Body));
        }

        /// <summary>Отвязать ОДНО устройство по его непрозрачному id (<c>POST
        /// /app/v1/vpn-devices/{publicId}/unlink</c>).</summary>
        public void UnlinkVpnDevice(string clientToken, string publicId)
        {
            // Null becomes empty because EscapeDataString rejects null. Escaping also turns a '/'
            // in the id into %2F, so the path keeps its shape.
            Execute("POST", "/app/v1/vpn-devices/" + Uri.EscapeDataString(publicId ?? string.Empty)
                + "/unlink", null, clientToken, null);
        }

        /// <summary>Отвязать ВСЕ устройства аккаунта (<c>POST /app/v1/vpn-devices/unlink-all</c>).</summary>
        public void UnlinkAllVpnDevices(string clientToken)
        {
            Execute("POST", "/app/v1/vpn-devices/unlink-all", null, clientToken, null);
        }

        /// <summary>Разбор списка устройств приложения; отрицательные числа считаются отсутствующими.</summary>
        public static AppDevicesResult ReadAppDevices(Dictionary<string, object> obj)
        {
            var result = new AppDevicesResult
            {
                Truncated = Json.GetBool(obj, "truncated", false),
                OnlineWindowS = NonNegative(Json.GetNullableInt(obj, "onlineWindowS")),
            };
            object raw;
            var devices = obj != null && obj.TryGetValue("devices", out raw) ? raw as List<object> : null;
            if (devices == null) return result;   // нет массива devices — пустой список
            for (int i = 0; i < devices.Count; i++)
            {
                var d = devices[i] as Dictionary<string, object>;
                // Array entries that are not objects are skipped without error.
                if (d == null) continue;
                var info = new AppDeviceInfo
                {
                    PublicId = Json.GetScalarString(d, "publicId") ?? string.Empty,
                    AppBuild = Json.GetString(d, "appBuild"),
                    OsName = Json.GetString(d, "osName"),
                    OsVersion = Json.GetString(d, "osVersion"),
                    AppOnline = Json.GetBool(d, "appOnline", false),
                    LastSeenAtUtc = BillingApi.ParseIsoUtc(Json.GetString(d, "lastSeenAt")),
                    IsCurrent = Json.GetBool(d, "isCurrent", false),
                    Platform = Text(d, "platform"),
                    DeviceName = Text(d, "deviceName"),
                    VpnDeviceId = Text(d, "vpnDeviceId"),
                    UptimeS = NonNegative(Json.GetNullableLong(d, "uptimeS")),
                    ConnectionState = Text(d, "connectionState"),
                    ReportedConnected = Json.GetNullableBool(d, "reportedConnected"),
                    CurrentSessionUpBytes = NonNegative(Json.GetNullableLong(d, "currentSessionUpBytes")),
                    CurrentSessionDownBytes = NonNegative(Json.GetNullableLong(d, "currentSessionDownBytes")),
                    FirstSeenAtUtc = BillingApi.ParseIsoUtc(Json.GetString(d, "firstSeenAt")),
                };
                result.Devices.Add(info);
            }
            return result;
        }

        /// <summary>Необязательная строка ответа: отсутствует, пуста или из пробелов — <c>null</c>.</summary>
        internal static string Text(Dictionary<string, object> obj, string key)
        {
            string value = Json.GetString(obj, key);
            // The trimmed text is used only for the blank test; the value is returned as it came.
            return !string.IsNullOrEmpty(value) && value.Trim().Length > 0 ? value : null;
        }

        private static long? NonNegative(long? value)
        {
            return !value.HasValue || value.Value < 0 ? null : value;
        }

        private static int? NonNegative(int? value)
        {
            return !value.HasValue || value.Value < 0 ? null : value;
        }

        /// <summary>Способ оплаты из поля <c>method</c> записи платежа (<c>kind</c>/<c>brand</c>/<c>last4</c>);
        /// <c>null</c>, если ни одного поля нет.</summary>
        internal static PaymentMethodInfo ReadPaymentMethod(Dictionary<string, object> item)
        {
            var method = Json.GetObject(item, "method");
            if (method == null) return null;
            var info = new PaymentMethodInfo
            {
                Kind = Text(method, "kind"),
                Brand = Text(method, "brand"),
                // last4 может прийти строкой или числом.
                Last4 = Text(method, "last4") ?? Json.GetScalarString(method, "last4"),
            };
            // A method object with none of the three fields reads as no method at all.
            return info.Kind != null || info.Brand != null || info.Last4 != null ? info : null;
        }

        /// <summary>Разбор страницы платежей (<c>GET /app/v1/payments</c>).</summary>
        public static PaymentsHistoryPage ReadPaymentsPage(Dictionary<string, object> obj)
        {
            var result = new PaymentsHistoryPage
            {
                HasMore = Json.GetBool(obj, "hasMore", false),
                NextCursor = Json.GetString(obj, "nextCursor"),
            };
            object raw;
            var payments = obj != null && obj.TryGetValue("payments", out raw) ? raw as List<object> : null;
            if (payments == null) return result;   // нет массива payments — пустая страница
            for (int i = 0; i < payments.Count; i++)
            {
                var p = payments[i] as Dictionary<string, object>;
                if (p == null) continue;
                var entry = new PaymentHistoryEntry
                {
                    // строка или число
                    Id = Json.GetScalarString(p, "id") ?? string.Empty,
                    Kind = Json.GetString(p, "kind"),
                    Status = Json.GetString(p, "status"),
                    PlanTitle = Json.GetString(p, "planTitle"),
                    AmountRub = Json.GetNullableInt(p, "amountRub"),
                    DiscountRub = Json.GetNullableInt(p, "discountRub"),
                    RefundedAmountRub = Json.GetNullableInt(p, "refundedAmountRub"),
                    RefundPending = Json.GetBool(p, "refundPending", false),
                    CreatedAtUtc = BillingApi.ParseIsoUtc(Json.GetString(p, "createdAt")),
                    PaidAtUtc = BillingApi.ParseIsoUtc(Json.GetString(p, "paidAt")),
                    PeriodCode = Text(p, "periodCode"),
                    Method = ReadPaymentMethod(p),
                };
                result.Payments.Add(entry);
            }
            return result;
        }

        /// <summary>Разбор списка VPN-устройств: устройство без <c>publicId</c> пропускается — без
        /// него отвязка невозможна.</summary>
        public static VpnDevicesResult ReadVpnDevices(Dictionary<string, object> obj)
        {
            var result = new VpnDevicesResult
            {
                Disabled = string.Equals(Json.GetString(obj, "status"), "disabled", StringComparison.Ordinal),
            };
            object raw;
            var devices = obj != null && obj.TryGetValue("devices", out raw) ? raw as List<object> : null;
            if (devices == null) return result;
            for (int i = 0; i < devices.Count; i++)
            {
                var d = devices[i] as Dictionary<string, object>;
                if (d == null) continue;
                string id = Json.GetScalarString(d, "publicId");
                // An empty id is skipped just like a missing one.
                if (string.IsNullOrEmpty(id)) continue;
                result.Devices.Add(new VpnDeviceInfo
                {
                    PublicId = id,
                    Title = Json.GetString(d, "title") ?? Json.GetString(d, "name"),
                    LastSeenAtUtc = BillingApi.ParseIsoUtc(Json.GetString(d, "lastSeenAt")),
                    Platform = Text(d, "platform"),
                });
            }
            return result;
        }
    }

    /// <summary>Толкование ответа сервера о выдаче триала (<c>trial.granted</c>, <c>trial.reason</c>).</summary>
    public static class TrialGrantPolicy
    {
        public static TrialGrantAnswer Read(bool? granted, string reason)
        {
            if (!granted.HasValue) return TrialGrantAnswer.NotStated;
            // Any refusal whose reason is not TrialDisabled counts as AlreadyUsed, including a
            // null or unknown reason.
            if (granted.Value) return TrialGrantAnswer.Granted;
            return SubscriptionAccess.ParseReason(reason) == SubscriptionAccessReason.TrialDisabled
                ? TrialGrantAnswer.Disabled : TrialGrantAnswer.AlreadyUsed;
        }

        public static TrialGrantAnswer Read(AccountState account)
        {
            // A null account reads as NotStated, which matches a response with no trial object.
            return account == null
                ? TrialGrantAnswer.NotStated
                : Read(account.TrialGranted, account.TrialReason);
        }

        /// <summary>Аккаунт без подписки: статус <c>expired</c> без даты окончания и без тарифа.</summary>
        public static bool NeverHadSubscription(AccountState account)
        {
            // All three conditions must hold. An expired account with a past expiry date or a plan
            // code has had a subscription.
            return account != null
                && string.Equals(account.Status, "expired", StringComparison.Ordinal)
                && string.IsNullOrEmpty(account.ExpireAt)
                && string.IsNullOrEmpty(account.PlanCode);
        }

        /// <summary>Аккаунт без подписки, которому триал не выдан: остаётся только покупка.</summary>
        public static bool IsPaidEntry(AccountState account)
        {
            return NeverHadSubscription(account) && Read(account) != TrialGrantAnswer.Granted;
        }

        /// <summary>Триал не выдан, и причина — не ранее взятый триал.</summary>
        public static bool LeverIsOff(AccountState account)
        {
            // IsPaidEntry already excludes Granted, so this is true for Disabled and also for
            // NotStated. An account with no trial object at all counts as lever off.
            return IsPaidEntry(account) && Read(account) != TrialGrantAnswer.AlreadyUsed;
        }

        /// <summary>Отказ в триале с причиной «выдача триалов выключена».</summary>
        public static bool DeniedByLever(bool? granted, string reason)
        {
            return granted.HasValue && !granted.Value
                && SubscriptionAccess.ParseReason(reason) == SubscriptionAccessReason.TrialDisabled;
        }

        public static bool DeniedByLever(AccountState account)
        {
            // A null account is never a lever refusal.
            return account != null && DeniedByLever(account.TrialGranted, account.TrialReason);
        }

        /// <summary>Ответ открывает окно активации: есть ссылка, нет отказа по рубильнику и аккаунт
        /// триальный.</summary>
        public static bool OpensActivationWindow(AccountState account)
        {
            if (account == null || string.IsNullOrEmpty(account.SubUrl) || DeniedByLever(account)) return false;
            // Either the isTrial flag or the status string "trial" is enough.
            return account.IsTrial || string.Equals(account.Status, "trial", StringComparison.Ordinal);
        }
    }

    /// <summary>Держит автоматические запросы триала после отказа по рубильнику; запрос с кнопки
    /// проходит всегда.</summary>
    public sealed class AutoTrialGate
    {
        /// <summary>
        /// This is an int rather than a bool so Interlocked and Volatile can operate on it: 1 means
        /// held, 0 means open.
        /// </summary>
        private int _leverRefused;

        /// <summary>Последний ответ был отказом по рубильнику.</summary>
        public bool AutomaticHeld => Volatile.Read(ref _leverRefused) != 0;

        /// <summary>Можно ли запрашивать триал: с кнопки — всегда, автоматически — если дверь открыта.</summary>
        public bool Allows(bool byHand) => byHand || !AutomaticHeld;

        /// <summary>Отмечает отказ по рубильнику. ИСТИНА — дверь только что закрыта.</summary>
        public bool NoteLeverRefusal()
        {
            // Exchange returns the previous value, so only the first refusal in a row reports
            // true. Repeated refusals report false.
            return Interlocked.Exchange(ref _leverRefused, 1) == 0;
        }

        /// <summary>Отмечает выдачу триала. ИСТИНА — дверь только что открыта.</summary>
        public bool NoteGranted()
        {
            // This reports true only when a hold was actually cleared; a grant while already open
            // reports false.
            return Interlocked.Exchange(ref _leverRefused, 0) != 0;
        }
    }

    /// <summary>Исход одного запроса триала для UI.</summary>
    public sealed class TrialAsk
    {
        /// <summary>Запрос сделан с кнопки.</summary>
        public bool ByHand;

        /// <summary>Запрос был отправлен.</summary>
        public bool Requested;

        /// <summary>Сервер отказал: выдача триалов выключена.</summary>
        public bool DeniedByLever;
    }
}
