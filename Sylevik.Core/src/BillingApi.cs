/*
 * Wraps the billing HTTP API. Each public call builds a path and an optional JSON body, then sends
 * it through Execute, which hands ExecuteOnce to ApiRetry.Run. The reply is read by static Parse
 * methods that also work on any body string passed in. ExecuteOnce puts timeout, x-hwid, app tag,
 * device headers and Bearer token on an HttpWebRequest. It turns any error status into an
 * ApiException via ToApiException, which carries the server code, detail, retry delay and context
 * values in Data. Offers come from two sources, the session offer and the public showcase matched
 * by device id. Base URL, timeout and app tag are fixed per instance, while DeviceId and InstallId
 * can change between calls and are read on every request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Sylevik.Core
{
    /// HTTP-обёртка над биллингом клиентского API: тарифы, счета, статусы платежей, акции.
    /// Вызовы с токеном клиента авторизуются заголовком Bearer.
    public sealed class BillingApi
    {
        /// <summary>
        /// Used by the constructor only when baseUrl is null; an empty string is kept as it is.
        /// </summary>
        public const string DefaultBaseUrl = "https://billing.example";
        /// Маршрут витрины акций: GET, без session-токена — матч идёт по заголовку x-hwid.
        public const string PublicOfferPath = "/app/v1/offer/public";
        /// Префикс кода разовых пакетов трафика: кампании и строки цен на такие пакеты отбрасываются.
        public const string TopupPlanPrefix = "traffic_";
        /// Маршрут привязки публичного claim: POST, Bearer сессии клиента.
        public const string OfferClaimPath = "/app/v1/offer/claim";
        /// Таймаут запросов pay/topup (мс); применяется, только если он больше обычного.
        public const int PayTimeoutMs = 30000;
        /// Ключ в ApiException.Data: полная цена периода, которую сервер прислал в контексте отказа.
        public const string FullRubDataKey = "offer.fullRub";

        /// <summary>
        /// Stored without a trailing slash, because every path here starts with a slash and is
        /// appended directly in ExecuteOnce.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Never null after construction or a property set. Sent as x-hwid on every request unless
        /// the caller supplies its own X-Hwid header.
        /// </summary>
        private string _deviceId;
        private readonly string _appTag;
        /// <summary>
        /// Used for both Timeout and ReadWriteTimeout. TimeoutMsFor may raise it for pay and topup
        /// posts but never lowers it.
        /// </summary>
        private readonly int _timeoutMs;
        /// <summary>
        /// Not validated on assignment. SafePayInstallId filters it each time a pay body is built,
        /// so a malformed value is simply left out of the body.
        /// </summary>
        private string _installId;

        static BillingApi()
        {
            // A static constructor runs once, before the first use of the class, so
            // SecureTransport.Ensure has run before any instance can send a request.
            SecureTransport.Ensure();
        }

        /// Идентификатор устройства, отправляемый в заголовке x-hwid.
        public string DeviceId
        {
            get { return _deviceId; }
            // Null is stored as an empty string, which ExecuteOnce treats as having no device id.
            set { _deviceId = value ?? string.Empty; }
        }

        /// UUID установки; передаётся в теле /pay.
        public string InstallId
        {
            get { return _installId; }
            set { _installId = value; }
        }

        public BillingApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
            // A base ending in a slash loses it, so appending /app/v1/plans yields a single slash;
            // null falls back to DefaultBaseUrl.
            _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            // No range check: the value goes straight into the request timeouts, and pay and topup
            // posts use at least PayTimeoutMs.
            _timeoutMs = timeoutMs;
        }

        /// Отказ по частоте запросов: HTTP 429 или код rate_limited.
        public static bool IsRateLimited(ApiException ex)
        {
            if (ex == null) { return false; }
            // Either signal is enough. A 429 with any code counts, and so does a rate_limited code
            // under another status; a null exception does not.
            return ex.StatusCode == 429 || string.Equals(ex.Code, "rate_limited", StringComparison.Ordinal);
        }
        /// Каталог тарифов: GET /app/v1/plans.
        public List<BillingPlan> GetPlans(out string rawBody)
        {
            // Sent without a Bearer token. The raw body is returned next to the parsed list so the
            // caller has both.
            HttpResult http = Execute("GET", "/app/v1/plans", null, null);
            rawBody = http.Body;
            return ParsePlans(http.StatusCode, http.Body);
        }

        /// <summary>
        /// Treats the body as a 200 reply; the status only shows up inside a bad_response
        /// ApiException when parsing fails.
        /// </summary>
        public static List<BillingPlan> ParsePlans(string body)
        {
            return ParsePlans(200, body);
        }

        private static List<BillingPlan> ParsePlans(int statusCode, string body)
        {
            // ReadPlanArray throws bad_response for unparseable bodies or bodies without a list,
            // so reaching the loop means a real array arrived, possibly an empty one.
            List<object> items = ReadPlanArray(statusCode, body);
            var plans = new List<BillingPlan>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                var obj = items[i] as Dictionary<string, object>;
                // Non-object entries are skipped instead of failing the whole catalogue.
                if (obj == null) { continue; }
                string code = Json.GetString(obj, "code");
                int priceRub = Json.GetInt(obj, "priceRub", 0);
                // An entry without a code, or with a price of zero or below, never reaches the
                // list. For example, code a with priceRub 0 is dropped.
                if (string.IsNullOrEmpty(code) || priceRub <= 0) { continue; }
                int? trafficGb = Json.GetNullableInt(obj, "trafficGb");
                // Missing texts become empty strings, missing numbers 0, and autoRenewAvailable
                // false. A trafficGb of 0 or below is stored as null, the same as an absent one.
                plans.Add(new BillingPlan {
                    Code = code,
                    Title = Json.GetString(obj, "title") ?? string.Empty,
                    PlanCode = Json.GetString(obj, "planCode") ?? string.Empty,
                    PeriodCode = Json.GetString(obj, "periodCode") ?? string.Empty,
                    Subtitle = Json.GetString(obj, "subtitle") ?? string.Empty,
                    DeviceLimit = Json.GetInt(obj, "deviceLimit", 0),
                    TrafficGb = (trafficGb.HasValue && trafficGb.Value > 0) ? trafficGb : null,
                    Months = Json.GetInt(obj, "months", 0),
                    PriceRub = priceRub,
                    AutoRenewAvailable = Json.GetBool(obj, "autoRenewAvailable", false)
                });
            }
            return plans;
        }

        /// POST /app/v1/pay — выписать счёт; сервер может вернуть уже существующий платёж (reused=true).
        public PayResponse Pay(string clientToken, string planCode, bool autoRenew)
        {
            // A plain payment: with no offer token and no saved method, BuildPayBody writes only
            // planCode, autoRenew and a valid installId.
            return PayCore(clientToken, planCode, autoRenew, null, false);
        }

        /// POST /app/v1/pay — выписать счёт с оплатой сохранённым способом (useSavedMethod).
        public PayResponse Pay(string clientToken, string planCode, bool autoRenew, bool useSavedMethod)
        {
            return PayCore(clientToken, planCode, autoRenew, null, useSavedMethod);
        }

        /// Оплата по акции: `offerToken` ставится в тело запроса. Пустой токен — отказ без запроса.
        public PayResponse Pay(string clientToken, string planCode, bool autoRenew, string offerToken, bool useSavedMethod)
        {
            // Checked before PayCore so that a missing token fails without a network call. PayCore
            // would otherwise omit offerToken and send an ordinary payment.
            if (string.IsNullOrEmpty(offerToken))
            {
                CoreLog.Write("offer pay: отказано на входе (пустой offerToken)");
                // Status 0 marks that no HTTP exchange happened. PayWithOffer raises the same
                // status and code.
                throw new ApiException(0, "offer_not_payable", "По этой акции платить нельзя: нет права на цену.");
            }
            return PayCore(clientToken, planCode, autoRenew, offerToken, useSavedMethod);
        }

        private PayResponse PayCore(string clientToken, string planCode, bool autoRenew, string offerToken, bool useSavedMethod)
        {
            // InstallId is read at call time and normalised; a value that is not a UUID v4 is left
            // out of the body rather than rejected.
            string body = BuildPayBody(planCode, autoRenew, offerToken, useSavedMethod,
                SafePayInstallId(_installId));
            // TimeoutMsFor gives this exact path the longer pay timeout. Any error status comes
            // back as an ApiException built by ToApiException, which can carry the pending payment
            // data in Data.
            HttpResult http = Execute("POST", "/app/v1/pay", body, clientToken);
            // ParseBody turns an empty reply into an empty object, so the PayResponse then has
            // null fields and Reused false.
            return ParsePayResponse(ParseBody(http.StatusCode, http.Body));
        }

        public static PayResponse ParsePayResponse(Dictionary<string, object> obj)
        {
            // PaymentId is read with GetScalarString, the same reader ToApiException uses for
            // paymentId. RenewalAmountRub stays null when the field is absent.
            return new PayResponse
            {
                PaymentId = Json.GetScalarString(obj, "paymentId"),
                ConfirmationUrl = Json.GetString(obj, "confirmationUrl"),
                ConfirmationOpenUrl = Json.GetString(obj, "confirmationOpenUrl"),
                Reused = Json.GetBool(obj, "reused", false),
                Status = Json.GetString(obj, "status"),
                RenewalAmountRub = Json.GetNullableInt(obj, "renewalAmountRub"),
                // planChange из ответа оплаты: берутся только апгрейд и даунгрейд.
                PlanChange = PayPlanChange(Json.GetObject(obj, "planChange"))
            };
        }

        /// Из planChange ответа оплаты остаются только апгрейд и даунгрейд, иное — null.
        private static PlanChangePreview PayPlanChange(Dictionary<string, object> obj)
        {
            // PlanChangePolicy.Parse does the reading. This filter drops every other kind and a
            // null preview, so PayResponse.PlanChange is an upgrade, a downgrade or null.
            PlanChangePreview preview = PlanChangePolicy.Parse(obj);
            if (preview != null && (preview.Kind == PlanChangeKind.Upgrade
                || preview.Kind == PlanChangeKind.Downgrade))
            {
                return preview;
            }
            return null;
        }

        /// GET смены тарифа: что будет при переходе на план прямо сейчас.
        public PlanChangePreview GetPlanChange(string clientToken, string plan)
        {
            // The path comes from PlanChangePolicy.PathFor, and the plan is not escaped in this
            // method. The preview is returned unfiltered, unlike the one inside a pay response.
            HttpResult http = Execute("GET", PlanChangePolicy.PathFor(plan), null, clientToken);
            return PlanChangePolicy.Parse(ParseBody(http.StatusCode, http.Body));
        }

        /// Оплата по акции: платёжное право — `Offer.PayToken`; без него — отказ без запроса.
        public PayResponse PayWithOffer(string clientToken, string planCode, bool autoRenew, OfferInfo offer, bool useSavedMethod)
        {
            // A null offer and an offer without PayToken are refused alike. The log text tells
            // three cases apart: no offer, a public offer, and a missing token.
            string payToken = offer == null ? null : offer.PayToken;
            if (string.IsNullOrEmpty(payToken))
            {
                string where = offer == null ? "акции нет"
                    : (offer.IsPublic ? "акция публичная, нужен claim" : "нет offerToken");
                // Only the campaign id is logged, with a dash when there is none; the token is not
                // written to the log.
                CoreLog.Write("offer pay: отказано на входе (" + where + "), кампания "
                    + (offer == null || string.IsNullOrEmpty(offer.CampaignId) ? "—" : offer.CampaignId));
                throw new ApiException(0, "offer_not_payable", "По этой акции платить нельзя: нет права на цену.");
            }
            // Routed through the token-checking Pay overload, whose empty-token check cannot fire
            // here because payToken is already non-empty.
            return Pay(clientToken, planCode, autoRenew, payToken, useSavedMethod);
        }

        public static string BuildPayBody(string planCode, bool autoRenew, string offerToken, bool useSavedMethod)
        {
            // Produces the same body without installId.
            return BuildPayBody(planCode, autoRenew, offerToken, useSavedMethod, null);
        }

        public static string BuildPayBody(string planCode, bool autoRenew, string offerToken, bool useSavedMethod,
            string installId)
        {
            // Keys are written in a fixed order, and optional keys are left out rather than sent
            // as null. For example, planCode m1 with autoRenew true and nothing else gives
            // {"planCode":"m1","autoRenew":true}.
            var sb = new StringBuilder(128);
            sb.Append('{');
            // A null plan code is sent as an empty string rather than omitted.
            sb.Append("\"planCode\":").Append(Json.Quote(planCode ?? string.Empty));
            sb.Append(',');
            sb.Append("\"autoRenew\":").Append(autoRenew ? "true" : "false");
            if (!string.IsNullOrEmpty(offerToken))
            {
                sb.Append(",\"offerToken\":").Append(Json.Quote(offerToken));
            }
            // useSavedMethod is written only when true; false is expressed by the key being
            // absent.
            if (useSavedMethod)
            {
                sb.Append(",\"useSavedMethod\":true");
            }
            if (!string.IsNullOrEmpty(installId))
            {
                sb.Append(",\"installId\":").Append(Json.Quote(installId));
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// installId для тела /pay: только UUID v4 (в нижнем регистре), иначе null.
        public static string SafePayInstallId(string candidate)
        {
            // Anything that fails AttributionFormat.IsUuidV4 gives null, and both callers then
            // omit the value. A valid id written in upper case is returned lowercased.
            if (!AttributionFormat.IsUuidV4(candidate)) { return null; }
            return candidate.ToLowerInvariant();
        }

        /// `GET /app/v1/offer` — акция клиента; null, когда акции нет.
        public OfferInfo GetOffer(string clientToken)
        {
            // Only the offer part is returned. The policy parsed from the same body by
            // ParseOfferResponse is discarded.
            return GetOfferResponse(clientToken).Offer;
        }

        /// Предложение удержания: POST /app/v1/offer/retention. Любой сбой сети или сервера —
        /// Declined с причиной.
        public RetentionOffer GetRetentionOffer(string clientToken, string build, string version)
        {
            try
            {
                // No exception leaves this method. API refusals map to server_error, and any other
                // exception thrown inside the try maps to no_network.
                HttpResult http = Execute("POST", "/app/v1/offer/retention",
                    RetentionOffer.BuildBody(build, version), clientToken);
                return RetentionOffer.Parse(http.Body);
            }
            catch (ApiException ex)
            {
                // Only the HTTP status is logged, not the server's error code or detail.
                CoreLog.Write("retention offer: сервер отказал, код " + ex.StatusCode);
                return RetentionOffer.Declined("server_error");
            }
            catch (Exception ex)
            {
                CoreLog.Write("retention offer: не дошли до сервера (" + ex.GetType().Name + ")");
                return RetentionOffer.Declined("no_network");
            }
        }

        /// Полный ответ `GET /app/v1/offer`: акция (`offer`) и правила показа (`policy`).
        public OfferResponse GetOfferResponse(string clientToken)
        {
            // The body does not pass through ParseBody, so an unparseable reply does not throw
            // here. The offer comes back null and the policy falls back to defaults.
            HttpResult http = Execute("GET", "/app/v1/offer", null, clientToken);
            return ParseOfferResponse(http.Body);
        }

        /// Разбор ответа `/offer` в оба блока: акция и правила показа.
        public static OfferResponse ParseOfferResponse(string body)
        {
            // The body is parsed once for each block and is also kept raw in Body.
            return new OfferResponse { Offer = ParseOffer(body), Policy = ParseOfferPolicy(body), Body = body };
        }

        /// GET публичной витрины без session-токена: устройство определяется по заголовку `x-hwid`
        /// (переданный hwid или `DeviceId`). 304 — `NotModified` с прежним ETag,
        /// прочие ошибки сети и HTTP — `Failed`.
        public PublicOfferResponse GetPublicOfferResponse(string hwid, string installId, string etag)
        {
            try
            {
                // An empty hwid falls back to the current DeviceId, and no Bearer token is sent.
                // The hwid travels in extraHeaders, so EffectiveHwid writes it into x-hwid in
                // place of DeviceId.
                HttpResult http = Execute("GET", PublicOfferPath, null, null,
                    PublicOfferHeaders(string.IsNullOrEmpty(hwid) ? _deviceId : hwid, installId, etag));
                PublicOfferResponse result = ParsePublicOfferResponse(http.Body);
                // When the reply carries no ETag, the caller's previous one is kept, so the next
                // If-None-Match still has a value.
                result.ETag = string.IsNullOrEmpty(http.ETag) ? etag : http.ETag;
                return result;
            }
            catch (ApiException ex)
            {
                // An ApiException with status 304 becomes NotModified in PublicOfferFailure; any
                // other status becomes Failed.
                return PublicOfferFailure(ex, etag);
            }
            catch (Exception ex)
            {
                // Network and other failures carry only the exception type name as the reason. The
                // previous ETag is kept.
                return FailedPublicOffer(ex.GetType().Name, etag);
            }
        }

        /// Заголовки запроса витрины: `X-Hwid`, `X-Install-Id` (только UUID v4) и
        /// `If-None-Match` с последним принятым ETag.
        public static Dictionary<string, string> PublicOfferHeaders(string hwid, string installId, string etag)
        {
            // Keys are case-insensitive. Headers with empty values are not added, so ExecuteOnce
            // never receives blanks from here.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(hwid)) { headers["X-Hwid"] = hwid; }
            // Uses the same UUID v4 filter as the pay body, so an invalid install id sends no
            // X-Install-Id at all.
            string normalizedInstall = SafePayInstallId(installId);
            if (!string.IsNullOrEmpty(normalizedInstall)) { headers["X-Install-Id"] = normalizedInstall; }
            if (!string.IsNullOrEmpty(etag)) { headers["If-None-Match"] = etag; }
            return headers;
        }

        /// 304 — данные не изменились (`NotModified`); остальное — `Failed` с кодом и статусом.
        public static PublicOfferResponse PublicOfferFailure(ApiException error, string etag)
        {
            // Only status 304 counts as not modified. A null error gives Failed with the reason
            // unknown.
            if (error != null && error.StatusCode == 304)
            {
                return new PublicOfferResponse { Status = PublicOfferStatus.NotModified, ETag = etag };
            }
            // For example, code http_500 with status 500 gives the reason http_500 (500).
            string reason = error == null ? "unknown"
                : error.Code + " (" + error.StatusCode.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            return FailedPublicOffer(reason, etag);
        }

        static PublicOfferResponse FailedPublicOffer(string reason, string etag)
        {
            // Every failed showcase fetch is logged here, including those whose reason is only an
            // exception type name.
            CoreLog.Write("public offer: не получено (" + reason + ")");
            return new PublicOfferResponse { Status = PublicOfferStatus.Failed, ETag = etag, Error = reason };
        }

        /// Разбор обоих блоков ответа `/offer/public` (`offer` + `policy`).
        public static PublicOfferResponse ParsePublicOfferResponse(string body)
        {
            // Status is Ok even when the body holds no usable offer; Offer is then null and Policy
            // holds the defaults.
            return new PublicOfferResponse
            {
                Status = PublicOfferStatus.Ok,
                Offer = ParsePublicOffer(body),
                Policy = ParseOfferPolicy(body),
                Body = body
            };
        }

        /// Привязка публичной акции к сессии клиента (`POST /app/v1/offer/claim`).
        /// Без токена входа или claimToken запрос не отправляется.
        public OfferClaimResult ClaimOffer(string clientToken, string claimToken)
        {
            // Both tokens are required before any request is sent.
            if (string.IsNullOrEmpty(clientToken) || string.IsNullOrEmpty(claimToken))
            {
                bool noSession = string.IsNullOrEmpty(clientToken);
                CoreLog.Write("offer claim: пропущен (нет "
                    + (noSession ? "токена входа" : "claimToken") + ")");
                // A missing session token maps to NetworkError, while a missing claimToken maps to
                // Invalid.
                return noSession ? OfferClaimResult.NetworkError : OfferClaimResult.Invalid;
            }
            try
            {
                // Any reply that does not raise an ApiException counts as success; the reply body
                // is never read.
                Execute("POST", OfferClaimPath, BuildClaimBody(claimToken), clientToken);
                CoreLog.Write("offer claim: кампания привязана");
                return OfferClaimResult.Ok;
            }
            catch (ApiException ex)
            {
                // Refusals are sorted by error code, not by HTTP status. A transport failure
                // arrives from ExecuteOnce as status 0 with code network_error, which
                // ClassifyClaim maps to NetworkError as an unknown code.
                OfferClaimResult result = ClassifyClaim(ex);
                CoreLog.Write("offer claim: отказ " + ex.Code + " (" + ex.StatusCode + ") → "
                    + result.ToString());
                return result;
            }
            catch (Exception ex)
            {
                CoreLog.Write("offer claim: отказ " + ex.GetType().Name);
                // Exceptions other than ApiException are also reported as NetworkError.
                return OfferClaimResult.NetworkError;
            }
        }

        /// Тело `offer/claim` — один ключ claimToken.
        public static string BuildClaimBody(string claimToken)
        {
            // A null claim token is sent as an empty string.
            return "{\"claimToken\":" + Json.Quote(claimToken ?? string.Empty) + "}";
        }

        /// Разбор отказа `offer/claim` по коду ошибки; неизвестный код — NetworkError.
        public static OfferClaimResult ClassifyClaim(ApiException error)
        {
            // Null means no error and gives Ok. Codes are compared ordinally, so Claim_Expired is
            // not recognised and falls through to NetworkError.
            if (error == null) { return OfferClaimResult.Ok; }
            if (string.Equals(error.Code, "claim_expired", StringComparison.Ordinal))
            {
                return OfferClaimResult.Expired;
            }
            if (string.Equals(error.Code, "claim_not_eligible", StringComparison.Ordinal))
            {
                return OfferClaimResult.NotEligible;
            }
            if (string.Equals(error.Code, "claim_invalid", StringComparison.Ordinal))
            {
                return OfferClaimResult.Invalid;
            }
            return OfferClaimResult.NetworkError;
        }

        /// Разбор отказа оплаты по акции: вид отказа по коду и полная цена из контекста, если есть.
        public static OfferPayRejection ClassifyPayFailure(ApiException error)
        {
            // Code is copied before classification, so an unrecognised code such as http_502 still
            // appears in Code, with Kind left at None.
            var rejection = new OfferPayRejection
            {
                Kind = OfferFailureKind.None,
                Code = error == null ? null : error.Code
            };
            if (error == null) { return rejection; }
            if (string.Equals(error.Code, "offer_revoked", StringComparison.Ordinal))
            {
                rejection.Kind = OfferFailureKind.Revoked;
            }
            else if (string.Equals(error.Code, "offer_unavailable", StringComparison.Ordinal))
            {
                rejection.Kind = OfferFailureKind.Unavailable;
            }
            else if (string.Equals(error.Code, "offer_expired", StringComparison.Ordinal))
            {
                rejection.Kind = OfferFailureKind.Expired;
            }
            else if (string.Equals(error.Code, "offer_invalid", StringComparison.Ordinal))
            {
                rejection.Kind = OfferFailureKind.Invalid;
            }
            // FullRub is read regardless of Kind. ToApiException stores it only for a positive
            // fullRub, and Exception.Data returns null for a missing key, so FullRub stays unset
            // otherwise.
            object full = error.Data[FullRubDataKey];
            if (full is int) { rejection.FullRub = (int)full; }
            return rejection;
        }

        /// Правила показа из блока `policy`. Неразборчивое тело или неизвестная версия — значения
        /// по умолчанию; поля приводятся к допустимым диапазонам.
        public static OfferPolicy ParseOfferPolicy(string body)
        {
            Dictionary<string, object> root;
            try
            {
                // A parse exception gives plain defaults with FromServer unset; a null root
                // reaches the same result through the overload below.
                root = Json.ParseObject(body);
            }
            catch (Exception)
            {
                return OfferPolicy.Defaults();
            }
            return ParseOfferPolicy(root);
        }

        private static OfferPolicy ParseOfferPolicy(Dictionary<string, object> root)
        {
            OfferPolicy policy = OfferPolicy.Defaults();
            object node;
            // A missing policy block, or one that is not an object, leaves every default in place
            // with FromServer false.
            Dictionary<string, object> p = root != null && root.TryGetValue("policy", out node)
                ? node as Dictionary<string, object> : null;
            if (p == null) { return policy; }
            // An absent policyVersion counts as 1, and a present value that is not an integer
            // gives null. A version of 2 or more is ignored entirely, so none of its fields apply,
            // while 0 or negative versions pass.
            int? version = p.ContainsKey("policyVersion") ? Json.GetNullableInt(p, "policyVersion") : (int?)1;
            if (version == null || version.Value > 1) { return policy; }
            // Set once the version is accepted, even if every sub-block below is missing.
            policy.FromServer = true;
            policy.PolicyVersion = version.Value;

            Dictionary<string, object> screen = Child(p, "screen");
            if (screen != null)
            {
                // The mode is assigned before ScreenEveryLaunch is read for the cooldown clamp on
                // the next line.
                policy.ScreenMode = NormalizeScreenMode(Json.GetString(screen, "mode"));
                // A missing cooldownS defaults to 86400 seconds, one day, before clamping.
                policy.ScreenCooldownS = ClampCooldown(Json.GetInt(screen, "cooldownS", 86400), policy.ScreenEveryLaunch);
                // Kept within 0 to 50; a missing value means 0.
                policy.MaxShows = Clamp(Json.GetInt(screen, "maxShows", 0), 0, 50);
                // These three flags default to true when the screen block exists but omits them.
                policy.RequireExpiredSubscription = Json.GetBool(screen, "requireExpiredSubscription", true);
                policy.RequirePlansViewed = Json.GetBool(screen, "requirePlansViewed", true);
                policy.StopAfterPaid = Json.GetBool(screen, "stopAfterPaid", true);
            }
            Dictionary<string, object> refresh = Child(p, "refresh");
            if (refresh != null)
            {
                // A missing everyS reads as 0, which ClampRefresh keeps as 0.
                policy.RefreshEveryS = ClampRefresh(Json.GetInt(refresh, "everyS", 0));
                // Defaults to 2592000 seconds, 30 days, and is held between 3600 seconds and 30
                // days.
                policy.CacheMaxAgeS = Clamp(Json.GetInt(refresh, "cacheMaxAgeS", 2592000), 3600, 2592000);
            }
            Dictionary<string, object> prices = Child(p, "prices");
            if (prices != null)
            {
                // Stays false unless the server explicitly sets it.
                policy.ApplyPricesToShowcase = Json.GetBool(prices, "applyToShowcase", false);
            }
            Dictionary<string, object> toast = Child(p, "toast");
            if (toast != null)
            {
                policy.ToastMode = NormalizeToastMode(Json.GetString(toast, "mode"));
                // The toast cooldown uses the same one-hour-to-30-days range as the cache age.
                policy.ToastCooldownS = Clamp(Json.GetInt(toast, "cooldownS", 86400), 3600, 2592000);
            }
            return policy;
        }

        private static Dictionary<string, object> Child(Dictionary<string, object> obj, string key)
        {
            object node;
            // Returns null both when the key is absent and when its value is not an object.
            return (obj != null && obj.TryGetValue(key, out node)) ? node as Dictionary<string, object> : null;
        }

        private static string NormalizeScreenMode(string mode)
        {
            // Unknown or missing modes become cooldown. The comparison is case-sensitive, so Once
            // also becomes cooldown.
            if (string.Equals(mode, "every_launch", StringComparison.Ordinal)
                || string.Equals(mode, "once", StringComparison.Ordinal)
                || string.Equals(mode, "cooldown", StringComparison.Ordinal))
            {
                return mode;
            }
            return "cooldown";
        }

        private static string NormalizeToastMode(string mode)
        {
            // Unknown or missing toast modes become once_per_campaign, with the same
            // case-sensitive match.
            if (string.Equals(mode, "cooldown", StringComparison.Ordinal)
                || string.Equals(mode, "off", StringComparison.Ordinal)
                || string.Equals(mode, "once_per_campaign", StringComparison.Ordinal))
            {
                return mode;
            }
            return "once_per_campaign";
        }

        private static int ClampCooldown(int value, bool everyLaunch)
        {
            // Zero passes untouched in either mode. With everyLaunch only negatives are raised to
            // 0; otherwise the value is held between 3600 and 2592000 seconds. Examples: -5 with
            // everyLaunch gives 0, 60 without it gives 3600, and 5000000 gives 2592000.
            if (value == 0) { return 0; }
            return everyLaunch ? (value < 0 ? 0 : value) : Clamp(value, 3600, 30 * 24 * 3600);
        }

        private static int ClampRefresh(int value)
        {
            // Zero or below means 0. Positive values are held between 900 and 604800 seconds, that
            // is 15 minutes to 7 days: 60 gives 900 and 1000000 gives 604800.
            return value <= 0 ? 0 : Clamp(value, 15 * 60, 7 * 24 * 3600);
        }

        private static int Clamp(int value, int min, int max)
        {
            // Assumes min is not above max, which holds for every caller in this class.
            if (value < min) { return min; }
            return value > max ? max : value;
        }

        /// usesLeft: отрицательное — 0, отсутствие или некорректное — null.
        private static int? ParseUsesLeft(Dictionary<string, object> offer)
        {
            // -3 gives 0, 5 stays 5, and an absent or unreadable value stays null.
            int? value = Json.GetNullableInt(offer, "usesLeft");
            if (value == null) { return null; }
            return value.Value < 0 ? 0 : value.Value;
        }

        /// Разбор акции из `offer` ответа `GET /offer`; платёжное право — `offerToken`.
        public static OfferInfo ParseOffer(string body) { return ParseOffer(body, false); }

        /// Разбор витрины `GET /app/v1/offer/public`: платёжное право — `claimToken`.
        public static OfferInfo ParsePublicOffer(string body) { return ParseOffer(body, true); }

        private static OfferInfo ParseOffer(string body, bool publicOffer)
        {
            Dictionary<string, object> root;
            try
            {
                // A parse failure means no offer, never an exception.
                root = Json.ParseObject(body);
            }
            catch (Exception)
            {
                return null;
            }
            object node;
            Dictionary<string, object> offer = (root != null && root.TryGetValue("offer", out node))
                ? node as Dictionary<string, object> : null;
            // A missing offer block, or one that is not an object, means no offer.
            if (offer == null) { return null; }
            // У публичной витрины платёжное право — `claimToken`, у обычной — `offerToken`;
            // без него акция отбрасывается целиком.
            var result = new OfferInfo
            {
                IsPublic = publicOffer,
                CampaignId = Json.GetString(offer, "campaignId"),
                OfferToken = publicOffer ? null : Json.GetString(offer, "offerToken"),
                ClaimToken = publicOffer ? Json.GetString(offer, "claimToken") : null,
                Title = Json.GetString(offer, "title"),
                Text = Json.GetString(offer, "text") ?? string.Empty,
                DiscountPercent = Json.GetInt(offer, "discountPercent", 0),
                ValidUntilUtc = ParseIsoUtc(Json.GetString(offer, "validUntil")),
                UsesAllowed = Json.GetNullableInt(offer, "usesAllowed"),
                UsesLeft = ParseUsesLeft(offer)
            };
            // The title is required as well. For example, a public offer carrying only offerToken
            // fails here, because OfferToken is never read for public offers.
            string payableToken = publicOffer ? result.ClaimToken : result.OfferToken;
            if (string.IsNullOrEmpty(result.CampaignId)
                || string.IsNullOrEmpty(payableToken)
                || string.IsNullOrEmpty(result.Title)) { return null; }

            object targetNode;
            Dictionary<string, object> target = offer.TryGetValue("target", out targetNode)
                ? targetNode as Dictionary<string, object> : null;
            // A missing or non-object target drops the offer, even when targets rows exist.
            if (target == null) { return null; }
            result.PlanCode = Json.GetString(target, "planCode");
            result.PlanTitle = Json.GetString(target, "planTitle") ?? string.Empty;
            // Without a target planCode there is nothing to anchor the plan family on.
            if (string.IsNullOrEmpty(result.PlanCode)) { return null; }
            // Кампания на разовый пакет трафика отбрасывается целиком.
            if (result.PlanCode.StartsWith(TopupPlanPrefix, StringComparison.Ordinal))
            {
                CoreLog.Write("offer: кампания на пакет трафика отброшена (правило 4)");
                return null;
            }

            // Строки `targets`: периоды всех планов с полной и акционной ценой.
            object allNode;
            // The targets rows win over target.periods only when at least one row survives; if
            // every row is rejected, the else branch reads target.periods instead.
            List<object> all = offer.TryGetValue("targets", out allNode) ? allNode as List<object> : null;
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Dictionary<string, object> row = all[i] as Dictionary<string, object>;
                    if (row == null) { continue; }
                    // Rows here use code, regularPriceRub and priceRub, whereas target.periods use
                    // planCode, fullRub and offerRub; both go through the same row check.
                    OfferPeriod period = ParseOfferPeriodRow(
                        Json.GetString(row, "periodCode"), Json.GetString(row, "code"),
                        Json.GetString(row, "planTitle"),
                        Json.GetInt(row, "regularPriceRub", 0), Json.GetInt(row, "priceRub", 0));
                    // In this branch a row must also carry a pay code. Rows that passed the check
                    // without one are dropped here, unlike in the target.periods branch.
                    if (period != null && !string.IsNullOrEmpty(period.PayCode))
                    {
                        result.AllPeriods.Add(period);
                    }
                }
            }
            if (result.AllPeriods.Count > 0)
            {
                // Example: planCode pns_vless_1gb_1m gives the family pns_vless_1gb. Rows coded
                // pns_vless_1gb_3m and pns_vless_1gb_12m go to Periods, while pns_vless_5gb_3m
                // stays only in AllPeriods.
                string anchorFamily = OfferPlanFamily(result.PlanCode);
                AddFamilyPeriods(result, anchorFamily);
                // Нет периодов семейства плана акции — берётся семейство первой строки.
                if (result.Periods.Count == 0)
                {
                    // The first row always matches its own family, so Periods is non-empty after
                    // this call.
                    AddFamilyPeriods(result, OfferPlanFamily(result.AllPeriods[0].PayCode));
                }
            }
            else
            {
                // Без `targets` — периоды из target.periods.
                object match;
                // A missing or non-list periods field leaves Periods empty, which drops the offer
                // below.
                List<object> periods = target.TryGetValue("periods", out match) ? match as List<object> : null;
                if (periods != null)
                {
                    for (int i = 0; i < periods.Count; i++)
                    {
                        Dictionary<string, object> p = periods[i] as Dictionary<string, object>;
                        if (p == null) { continue; }
                        OfferPeriod period = ParseOfferPeriodRow(
                            Json.GetString(p, "periodCode"), Json.GetString(p, "planCode"),
                            Json.GetString(p, "planTitle"), Json.GetInt(p, "fullRub", 0), Json.GetInt(p, "offerRub", 0));
                        if (period != null) { result.Periods.Add(period); }
                    }
                }
                // AllPeriods mirrors Periods, so both lists are filled whichever source was used.
                result.AllPeriods.AddRange(result.Periods);
            }
            // Any path that ended without a single period drops the whole offer.
            if (result.Periods.Count <= 0) { return null; }
            return result;
        }

        private static void AddFamilyPeriods(OfferInfo result, string family)
        {
            // Keeps the order of AllPeriods and adds the same OfferPeriod references rather than
            // copies.
            for (int i = 0; i < result.AllPeriods.Count; i++)
            {
                if (!string.Equals(OfferPlanFamily(result.AllPeriods[i].PayCode), family, StringComparison.Ordinal)) { continue; }
                result.Periods.Add(result.AllPeriods[i]);
            }
        }

        private static OfferPeriod ParseOfferPeriodRow(string periodCode, string payCode, string planTitle,
            int fullRub, int offerRub)
        {
            // Both prices must be positive and a period code is required; a pay code is not.
            if (string.IsNullOrEmpty(periodCode) || fullRub <= 0 || offerRub <= 0) { return null; }
            var period = new OfferPeriod { PeriodCode = periodCode, FullRub = fullRub, OfferRub = offerRub };
            // payCode пакета трафика или с другим числом месяцев, чем periodCode, — строка отбрасывается.
            if (!string.IsNullOrEmpty(payCode))
            {
                // A traffic_ pay code drops only this row, even when the campaign plan itself is
                // not a traffic pack.
                if (payCode.StartsWith(TopupPlanPrefix, StringComparison.Ordinal)) { return null; }
                int periodMonths = OfferPeriodMonths(periodCode);
                int separator = payCode.LastIndexOf('_');
                if (periodMonths > 0 && separator > 0)
                {
                    // Example: periodCode 3m with payCode pro_12m compares 3 with 12, so the row
                    // is dropped. pro_3m passes, and so does pro_basic, whose suffix gives 0
                    // months; a periodCode that is not in month form skips the check.
                    int codeMonths = OfferPeriodMonths(payCode.Substring(separator + 1));
                    if (codeMonths > 0 && codeMonths != periodMonths) { return null; }
                }
                period.PayCode = payCode;
            }
            // A blank title leaves PlanTitle unset; otherwise it is trimmed.
            if (!string.IsNullOrEmpty(planTitle)) { period.PlanTitle = planTitle.Trim(); }
            return period;
        }

        /// Число месяцев из кода периода ("3m" → 3); 0 — чужой формат.
        public static int OfferPeriodMonths(string periodCode)
        {
            // The code must end in a lowercase m after at least one other character: 3m gives 3,
            // while m and 3M give 0.
            if (string.IsNullOrEmpty(periodCode) || periodCode.Length < 2 || periodCode[periodCode.Length - 1] != 'm') { return 0; }
            int months;
            // Parsed with the invariant culture and only accepted within 1 to 999, so 0m, -1m and
            // 1000m give 0. NumberStyles.Integer also allows surrounding spaces and a leading plus
            // sign, so +3m gives 3.
            if (!int.TryParse(periodCode.Substring(0, periodCode.Length - 1), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out months) || months <= 0 || months > 999) { return 0; }
            return months;
        }

        /// Код семейства: code без суффикса месяцев (pns_vless_1gb_1m → pns_vless_1gb);
        /// код, не заканчивающийся на корректный суффикс, — без изменений.
        public static string OfferPlanFamily(string planCode)
        {
            // Null gives an empty string, and empty stays empty.
            if (string.IsNullOrEmpty(planCode)) { return planCode ?? string.Empty; }
            int separator = planCode.LastIndexOf('_');
            // Only the text after the last underscore is tested: pns_vless_1gb_1m gives
            // pns_vless_1gb, basic stays basic, and _3m stays _3m because an underscore at
            // position 0 is not treated as a separator.
            return (separator > 0 && OfferPeriodMonths(planCode.Substring(separator + 1)) > 0)
                ? planCode.Substring(0, separator) : planCode;
        }

        /// GET /app/v1/pay/{id} — статус: PENDING_PAYMENT / ACTIVE / CANCELED / FAILED / NOT_FOUND.
        public PaymentStatus GetPaymentStatus(string clientToken, string paymentId)
        {
            // The id is escaped so that a slash or space in it cannot alter the path; a null id
            // leaves the path ending right after pay/.
            string path = "/app/v1/pay/" + Uri.EscapeDataString(paymentId ?? string.Empty);
            HttpResult http = Execute("GET", path, null, clientToken);
            return ParsePaymentStatus(http.StatusCode, http.Body);
        }

        public static PaymentStatus ParsePaymentStatus(string body)
        {
            return ParsePaymentStatus(200, body);
        }

        private static PaymentStatus ParsePaymentStatus(int statusCode, string body)
        {
            // Goes through ParseBody, so a malformed reply raises bad_response carrying the HTTP
            // status.
            Dictionary<string, object> obj = ParseBody(statusCode, body);
            // The raw string is kept next to the parsed UTC value, so the original text is still
            // available when the date does not parse.
            string expireAt = Json.GetString(obj, "expireAt");
            // Uses this class's GetNullableInt and GetNullableBool, so a negative amount or count
            // reads as null rather than as a number.
            return new PaymentStatus {
                Status = Json.GetString(obj, "status"),
                ExpireAt = expireAt,
                ExpireAtUtc = ParseIsoUtc(expireAt),
                AutoRenew = GetNullableBool(obj, "autoRenew"),
                AmountRub = GetNullableInt(obj, "amountRub"),
                ConfirmationOpenedAtUtc = ParseIsoUtc(Json.GetString(obj, "confirmationOpenedAt")),
                ConfirmationOpenCount = GetNullableInt(obj, "confirmationOpenCount"),
                ConfirmationReturnedAtUtc = ParseIsoUtc(Json.GetString(obj, "confirmationReturnedAt"))
            };
        }

        /// POST /app/v1/autorenew — переключить автопродление.
        public void SetAutoRenew(string clientToken, bool enabled)
        {
            // The body has a single boolean key and is built by hand.
            string body = "{\"enabled\":" + (enabled ? "true" : "false") + "}";
            // The reply body is ignored; a failure shows up only as an ApiException.
            Execute("POST", "/app/v1/autorenew", body, clientToken);
        }

        /// GET /app/v1/topups — каталог пакетов трафика.
        public List<TopupPackage> GetTopups()
        {
            // Sent without a Bearer token, like the plan catalogue.
            HttpResult http = Execute("GET", "/app/v1/topups", null, null);
            return ParseTopups(http.StatusCode, http.Body);
        }

        public static List<TopupPackage> ParseTopups(string body)
        {
            return ParseTopups(200, body);
        }

        private static List<TopupPackage> ParseTopups(int statusCode, string body)
        {
            // Unlike ReadPlanArray, a missing or non-list topups field gives an empty list, not an
            // error; only an unparseable body throws.
            Dictionary<string, object> obj = ParseBody(statusCode, body);
            object node;
            List<object> items = (obj != null && obj.TryGetValue("topups", out node)) ? (node as List<object>) : null;
            var result = new List<TopupPackage>();
            if (items == null) { return result; }
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i] as Dictionary<string, object>;
                if (item == null) { continue; }
                string code = Json.GetString(item, "code");
                int gb = Json.GetInt(item, "gb", 0);
                int priceRub = Json.GetInt(item, "priceRub", 0);
                // A package needs a code, a positive gb and a positive price; for example, gb 0
                // drops it.
                if (string.IsNullOrEmpty(code) || gb <= 0 || priceRub <= 0) { continue; }
                result.Add(new TopupPackage {
                    Code = code,
                    Title = Json.GetString(item, "title") ?? string.Empty,
                    Gb = gb,
                    PriceRub = priceRub
                });
            }
            return result;
        }

        /// POST /app/v1/topup — докупить пакет трафика.
        public PayResponse Topup(string clientToken, string code)
        {
            // The topup body carries only the package code, with no install id, offer or saved
            // method. TimeoutMsFor still gives this path the longer pay timeout.
            string body = "{\"code\":" + Json.Quote(code ?? string.Empty) + "}";
            HttpResult http = Execute("POST", "/app/v1/topup", body, clientToken);
            return ParsePayResponse(ParseBody(http.StatusCode, http.Body));
        }

        /// GET /app/v1/billing — способы оплаты и настройки аккаунта (авторизован Bearer).
        public BillingInfo GetBilling(string clientToken)
        {
            HttpResult http = Execute("GET", "/app/v1/billing", null, clientToken);
            return ParseBilling(ParseBody(http.StatusCode, http.Body));
        }

        public static BillingInfo ParseBilling(Dictionary<string, object> obj)
        {
            object node;
            // HasSavedMethod counts the raw entries in methods, so it can be true while Methods,
            // which drops entries without a positive id, is empty.
            List<object> methods = (obj != null && obj.TryGetValue("methods", out node)) ? (node as List<object>) : null;
            return new BillingInfo {
                RecurrentsAvailable = Json.GetBool(obj, "recurrentsAvailable", false),
                HasSavedMethod = (methods != null && methods.Count > 0),
                SavedCardLast4 = PickCardLast4(methods),
                Methods = ReadMethods(methods),
                AutoRenew = GetNullableBool(obj, "autoRenew"),
                NextChargeAt = Json.GetString(obj, "nextChargeAt"),
                NextChargeRub = GetNullableInt(obj, "nextChargeRub"),
                PlanTitle = Json.GetString(obj, "planTitle")
            };
        }

        /// methods[] → список сохранённых способов оплаты (строки без валидного id пропускаем).
        public static List<BillingCardInfo> ReadMethods(List<object> methods)
        {
            var result = new List<BillingCardInfo>();
            if (methods == null) { return result; }
            foreach (object item in methods)
            {
                var obj = item as Dictionary<string, object>;
                if (obj == null) { continue; }
                long? id = Json.GetNullableLong(obj, "id");
                // The id must be a positive integer; 0, a negative value or a missing id skips the
                // entry.
                if (!id.HasValue || id.Value <= 0L) { continue; }
                string kind = TrialApi.Text(obj, "kind");
                int? exp = Json.GetNullableInt(obj, "expMonth");
                int? expY = Json.GetNullableInt(obj, "expYear");
                // A null kind is stored as card. An expMonth of 13, or an expYear of 0, is stored
                // as null.
                result.Add(new BillingCardInfo
                {
                    Id = id.Value,
                    Kind = kind ?? "card",
                    IsDefault = Json.GetBool(obj, "isDefault", false),
                    Brand = TrialApi.Text(obj, "brand"),
                    Last4 = TrialApi.Text(obj, "last4"),
                    // Значение вне календарного диапазона — срок не показываем.
                    ExpMonth = (exp.HasValue && exp.Value >= 1 && exp.Value <= 12) ? exp : (int?)null,
                    ExpYear = (expY.HasValue && expY.Value > 0) ? expY : (int?)null
                });
            }
            return result;
        }

        /// DELETE /app/v1/cards/{id}.
        public void DetachCard(string clientToken, long cardId)
        {
            // The reply body is ignored; a failure surfaces only as an ApiException.
            Execute("DELETE", DetachCardPath(cardId), null, clientToken);
        }

        public static string DetachCardPath(long cardId)
        {
            // Formatted with the invariant culture, so the id is always plain ASCII digits with a
            // minus sign only for negatives.
            return "/app/v1/cards/" + cardId.ToString(CultureInfo.InvariantCulture);
        }

        /// 4 цифры карты для строки «Привязана карта ••4242»: записи kind=card или без kind,
        /// предпочтительно с isDefault; без валидного last4 — null.
        public static string PickCardLast4(List<object> methods)
        {
            if (methods == null) { return null; }
            string fallback = null;
            // Entries whose kind is anything but card are skipped, and a missing or empty kind
            // counts as card. The first default card wins at once; otherwise the first card with a
            // usable last4 is returned. For example, last4 1111 followed by last4 4242 marked
            // isDefault gives 4242.
            for (int i = 0; i < methods.Count; i++)
            {
                var obj = methods[i] as Dictionary<string, object>;
                if (obj == null) { continue; }
                string kind = Json.GetString(obj, "kind");
                if (!string.IsNullOrEmpty(kind) && !string.Equals(kind, "card", StringComparison.Ordinal)) { continue; }
                string last4 = Json.GetString(obj, "last4");
                // Trimmed so that a value of only spaces counts as missing.
                last4 = (last4 == null) ? null : last4.Trim();
                if (string.IsNullOrEmpty(last4)) { continue; }
                bool isDefault = Json.GetBool(obj, "isDefault", false);
                if (isDefault) { return last4; }
                if (fallback == null) { fallback = last4; }
            }
            return fallback;
        }

        /// ISO дата из ответа биллинга → UTC; null — невалидное.
        public static DateTime? ParseIsoUtc(string value)
        {
            if (string.IsNullOrEmpty(value)) { return null; }
            DateTime parsed;
            // AssumeUniversal reads a time without a zone as UTC, and AdjustToUniversal converts a
            // time with an offset. A value carrying +03:00 comes back three hours earlier with
            // Kind Utc.
            bool ok = DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed);
            return ok ? parsed : (DateTime?)null;
        }

        private static int? GetNullableInt(Dictionary<string, object> obj, string key)
        {
            object node;
            // Only a boxed double is accepted, so a value held as any other type reads as null.
            // NaN, negatives and values above Int32.MaxValue give null, and fractions are
            // truncated: 3.7 gives 3.
            if (obj == null || !obj.TryGetValue(key, out node) || !(node is double)) { return null; }
            double d = (double)node;
            if (Double.IsNaN(d) || d < 0.0 || d > Int32.MaxValue) { return null; }
            return (int)d;
        }

        private static bool? GetNullableBool(Dictionary<string, object> obj, string key)
        {
            object node;
            // Only a real boolean counts; the string true reads as null.
            if (obj == null || !obj.TryGetValue(key, out node) || !(node is bool)) { return null; }
            return (bool)node;
        }

        private static Dictionary<string, object> ParseBody(int statusCode, string body)
        {
            // An empty reply becomes an empty dictionary, so callers read defaults instead of
            // failing. Only FormatException is converted to bad_response; other exceptions from
            // the parser pass through unchanged.
            if (string.IsNullOrEmpty(body)) { return new Dictionary<string, object>(StringComparer.Ordinal); }
            try
            {
                return Json.ParseObject(body);
            }
            catch (FormatException ex)
            {
                throw new ApiException(statusCode, "bad_response", "Некорректный ответ сервера: " + ex.Message);
            }
        }

        /// Массив тарифов: массив верхнего уровня или поле `plans` объекта.
        private static List<object> ReadPlanArray(int statusCode, string body)
        {
            object root;
            try
            {
                // A null body is parsed as an empty string, and any exception from the parser
                // becomes bad_response.
                root = Json.Parse(body ?? string.Empty);
            }
            catch (Exception ex)
            {
                throw new ApiException(statusCode, "bad_response", "Некорректный ответ сервера: " + ex.Message);
            }

            // Accepts a bare array or an object with a plans array. Any other shape, including a
            // plans field that is not an array, is bad_response.
            var array = root as List<object>;
            if (array != null) { return array; }
            var obj = root as Dictionary<string, object>;
            object match;
            if (obj != null && obj.TryGetValue("plans", out match))
            {
                array = match as List<object>;
                if (array != null) { return array; }
            }
            throw new ApiException(statusCode, "bad_response", "Ответ /plans не содержит списка тарифов");
        }

        /// <summary>
        /// ETag is null when the response has no such header.
        /// </summary>
        private struct HttpResult
        {
            public int StatusCode;
            public string Body;
            public string ETag;
        }

        /// Прогрев соединения: GET /health. HTTP-ответ с любым кодом игнорируется,
        /// сетевой сбой (StatusCode 0) пробрасывается вызывающему.
        public void WarmUp()
        {
            try
            {
                // Calls ExecuteOnce directly without extra headers, through a four-argument
                // ApiRetry.Run overload given Thread.Sleep and ApiRetry.IsPreSend.
                ApiRetry.Run(ApiRetry.Schedule("GET", "/health"), () =>
                    ExecuteOnce("GET", "/health", null, null), Thread.Sleep, ApiRetry.IsPreSend);
            }
            catch (ApiException ex)
            {
                // Any HTTP status, even 500, shows that the connection works and is swallowed.
                // Status 0 is what ExecuteOnce raises when no response arrived.
                if (ex.StatusCode == 0) { throw; }
            }
        }

        private HttpResult Execute(string method, string pathAndQuery, string jsonBody, string bearerToken)
        {
            // Used by every call that needs no extra headers.
            return Execute(method, pathAndQuery, jsonBody, bearerToken, null);
        }

        private HttpResult Execute(string method, string pathAndQuery, string jsonBody, string bearerToken,
            IDictionary<string, string> extraHeaders)
        {
            // The lambda builds a fresh HttpWebRequest on each invocation, because such a request
            // object is used for one exchange only.
            return ApiRetry.Run(ApiRetry.Schedule(method, pathAndQuery),
                () => ExecuteOnce(method, pathAndQuery, jsonBody, bearerToken, extraHeaders));
        }

        /// Для POST /app/v1/pay и /app/v1/topup таймаут поднимается до PayTimeoutMs,
        /// если обычный меньше; прочие запросы — с обычным таймаутом.
        public static int TimeoutMsFor(string method, string pathAndQuery, int defaultTimeoutMs)
        {
            // The method is compared case-insensitively and the path exactly. POST /app/v1/pay
            // with a default of 20000 gets 30000, a default of 45000 stays 45000, and GET
            // /app/v1/pay/abc keeps the default.
            bool isPay = string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
                && (string.Equals(pathAndQuery, "/app/v1/pay", StringComparison.Ordinal)
                    || string.Equals(pathAndQuery, "/app/v1/topup", StringComparison.Ordinal));
            return (isPay && PayTimeoutMs > defaultTimeoutMs) ? PayTimeoutMs : defaultTimeoutMs;
        }

        private HttpResult ExecuteOnce(string method, string pathAndQuery, string jsonBody, string bearerToken)
        {
            return ExecuteOnce(method, pathAndQuery, jsonBody, bearerToken, null);
        }

        private static string HeaderValue(IDictionary<string, string> headers, string name)
        {
            // A linear, case-insensitive scan, so lookups work whatever comparer the caller's
            // dictionary uses.
            if (headers == null) { return null; }
            foreach (KeyValuePair<string, string> pair in headers)
            {
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)) { return pair.Value; }
            }
            return null;
        }

        /// Фактический x-hwid запроса: заголовок X-Hwid вызывающего, иначе deviceId.
        public static string EffectiveHwid(IDictionary<string, string> headers, string deviceId)
        {
            // An empty X-Hwid value counts as absent, so the device id is used instead.
            string perRequest = HeaderValue(headers, "X-Hwid");
            return (perRequest != null && perRequest.Length > 0) ? perRequest : deviceId;
        }

        private HttpResult ExecuteOnce(string method, string pathAndQuery, string jsonBody, string bearerToken,
            IDictionary<string, string> extraHeaders)
        {
            HttpWebRequest request = ApiHttp.CreateRequest(_baseUrl + pathAndQuery);
            request.Method = method;
            // The same value bounds both the wait for a response and each stream read or write.
            int effectiveTimeoutMs = TimeoutMsFor(method, pathAndQuery, _timeoutMs);
            request.Timeout = effectiveTimeoutMs;
            request.ReadWriteTimeout = effectiveTimeoutMs;
            request.Accept = "application/json";
            request.UserAgent = _appTag;
            // A per-request X-Hwid overrides DeviceId. When both are empty, no x-hwid header is
            // sent at all.
            string hwidHeaderValue = EffectiveHwid(extraHeaders, _deviceId);
            if (!string.IsNullOrEmpty(hwidHeaderValue))
            {
                request.Headers["x-hwid"] = hwidHeaderValue;
            }
            if (!string.IsNullOrEmpty(_appTag))
            {
                // The app tag is sent both as the User-Agent and as this header; an empty tag
                // sends neither.
                request.Headers["X-Ion-App"] = _appTag;
            }
            // Applied before the Bearer and extra headers, so an extra header with the same name
            // written later replaces its value.
            DeviceInfoHeaders.Apply(request);
            if (!string.IsNullOrEmpty(bearerToken))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;
            }
            if (extraHeaders != null)
            {
                foreach (KeyValuePair<string, string> header in extraHeaders)
                {
                    // X-Hwid is skipped because it was already written as x-hwid, and empty values
                    // are skipped so they never blank out a header set above.
                    if (string.IsNullOrEmpty(header.Value)
                        || string.Equals(header.Key, "X-Hwid", StringComparison.OrdinalIgnoreCase)) { continue; }
                    // If-None-Match is set through the HttpRequestHeader.IfNoneMatch key; other
                    // names are set by their string key.
                    if (string.Equals(header.Key, "If-None-Match", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Headers[HttpRequestHeader.IfNoneMatch] = header.Value;
                    }
                    else
                    {
                        request.Headers[header.Key] = header.Value;
                    }
                }
            }
            if (jsonBody != null)
            {
                request.ContentType = "application/json";
                // The length is the UTF-8 byte count, not the string length, so a body with
                // Cyrillic text is longer in bytes than in characters.
                request.ContentLength = Encoding.UTF8.GetByteCount(jsonBody);
            }
            else if (method != "GET")
            {
                // Запрос без тела и без Content-Length оставляет сервер ждать тело.
                request.ContentLength = 0;
            }

            try
            {
                // The body is written only after every header and the length are set, because an
                // HttpWebRequest does not accept header changes once its request stream is open.
                if (jsonBody != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(jsonBody);
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                using (HttpWebResponse response = ApiHttp.GetResponse(request))
                {
                    // The response is read inside using, so the connection is released even if
                    // reading the body throws.
                    return new HttpResult { StatusCode = (int)response.StatusCode, Body = ReadBody(response), ETag = response.Headers["ETag"] };
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp == null)
                {
                    // With no response at all, such as a DNS, connect or timeout failure, the
                    // error becomes status 0 with code network_error and keeps the WebException as
                    // its inner exception.
                    throw new ApiException(0, "network_error", ex.Message, ex);
                }
                using (resp)
                {
                    int code = (int)resp.StatusCode;
                    string errBody;
                    try
                    {
                        // If the error body cannot be read, the status description stands in as
                        // the body, and ToApiException then keeps its default code.
                        errBody = ReadBody(resp);
                    }
                    catch (Exception)
                    {
                        errBody = resp.StatusDescription;
                    }
                    // Thrown inside using, so the error response is disposed on the way out.
                    throw ToApiException(code, errBody);
                }
            }
        }

        internal static ApiException ToApiException(int status, string body)
        {
            // The defaults are code http_ followed by the status, such as http_404, with the raw
            // body as detail. Each is replaced only by a non-null value from a JSON body.
            string code = "http_" + status.ToString(CultureInfo.InvariantCulture);
            string detail = body ?? string.Empty;
            int retryAfter = 0;
            int? fullRub = null;
            // Данные незавершённого платежа из контекста отказа.
            string terminalPaymentId = null;
            string terminalConfirmationUrl = null;
            string terminalConfirmationOpenUrl = null;
            SessionEndContext sessionEnd = null;
            try
            {
                Dictionary<string, object> obj = Json.ParseObject(body);
                // Fields replace the defaults one by one, so a JSON error without detail keeps the
                // raw body as its detail.
                code = Json.GetString(obj, "code") ?? code;
                detail = Json.GetString(obj, "detail") ?? detail;
                object context;
                if (obj.TryGetValue("context", out context))
                {
                    var ctx = context as Dictionary<string, object>;
                    if (ctx != null)
                    {
                        // The retry delay and the other extras are read only from the context
                        // object; a top-level retry_after_s is ignored.
                        retryAfter = Json.GetInt(ctx, "retry_after_s", 0);
                        // Receives the code already resolved from the body, or the http_ default.
                        sessionEnd = TrialApi.SessionEndOf(status, code, ctx);
                        fullRub = Json.GetNullableInt(ctx, "fullRub");
                        // A fullRub of 0 or below is treated as absent and is not stored in Data.
                        if (fullRub != null && fullRub.Value <= 0) { fullRub = null; }
                        // paymentId — непрозрачный идентификатор: число и строка читаются одинаково.
                        if (PayRefusalPolicy.IsInProgressCode(code))
                        {
                            // Payment data is taken only for codes that
                            // PayRefusalPolicy.IsInProgressCode accepts; for any other code, a
                            // paymentId in the context is ignored.
                            terminalPaymentId = Json.GetScalarString(ctx, "paymentId");
                            terminalConfirmationUrl = Json.GetString(ctx, "confirmationUrl");
                            terminalConfirmationOpenUrl = Json.GetString(ctx, "confirmationOpenUrl");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Тело не JSON — оставляем код по статусу.
            }
            var error = new ApiException(status, code, detail, retryAfter)
            {
                SessionEnd = sessionEnd
            };
            // This entry is what ClassifyPayFailure reads back into FullRub.
            if (fullRub != null) { error.Data[FullRubDataKey] = fullRub.Value; }
            // The three pay entries are written together and only when a payment id exists, so the
            // URLs may be null but never appear without the id.
            if (!string.IsNullOrEmpty(terminalPaymentId))
            {
                error.Data["pay.paymentId"] = terminalPaymentId;
                error.Data["pay.confirmationUrl"] = terminalConfirmationUrl;
                error.Data["pay.confirmationOpenUrl"] = terminalConfirmationOpenUrl;
            }
            return error;
        }

        private static string ReadBody(HttpWebResponse response)
        {
            Stream stream = response.GetResponseStream();
            // A response without a stream reads as an empty body.
            if (stream == null) { return string.Empty; }
            using (stream)
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                // Always decoded as UTF-8, whatever charset the response declares.
                return reader.ReadToEnd();
            }
        }
    }
}
