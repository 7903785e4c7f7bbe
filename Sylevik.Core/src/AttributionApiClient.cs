/*
 * Posts attribution events and install binds as JSON over HTTP and turns each reply into a
 * delivery verdict. SendFirstOpen and SendAppEvent both go through PostEvent, which sends the
 * event id as an Idempotency-Key and may add an X-Hwid header. Bind sends a bearer token instead.
 * Both paths hand the request to the injected call delegate, which is Send by default and returns
 * HTTP error statuses as responses rather than throwing them. Classify then maps the reply to
 * Accepted, PermanentFailure or Retry, and any exception or null reply becomes a Retry with reason
 * "network".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>HTTPS adapter for the attribution event and bind endpoints.</summary>
    internal sealed class AttributionApiClient : IAttributionApi
    {
        /// <summary>
        /// The same value, in milliseconds, serves as both the overall request timeout and the
        /// stream read/write timeout.
        /// </summary>
        private const int TimeoutMs = 20000;
        /// <summary>
        /// Caps the characters kept from any response body at 65,536; anything past that is left
        /// unread.
        /// </summary>
        private const int MaxResponseChars = 64 * 1024;
        private readonly string _baseUrl;
        private readonly string _appTag;
        /// <summary>
        /// This is the transport seam: a caller can pass a delegate that returns canned responses,
        /// and null selects the real Send.
        /// </summary>
        private readonly AttributionHttpCall _call;

        internal AttributionApiClient(string baseUrl, string appTag)
            : this(baseUrl, appTag, null) { }

        /// <summary>
        /// Null arguments fall back to defaults. Trailing slashes are trimmed so that joining a
        /// path such as "/app/v1/attribution/events" never produces a doubled slash.
        /// </summary>
        internal AttributionApiClient(string baseUrl, string appTag, AttributionHttpCall call)
        {
            _baseUrl = (baseUrl ?? "https://sylevik.ru").TrimEnd('/');
            _appTag = appTag ?? "Sylevik/legacy";
            _call = call ?? new AttributionHttpCall(Send);
        }

        public AttributionDelivery SendFirstOpen(AttributionFirstOpenEvent value)
        {
            if (value == null) throw new ArgumentNullException("value");
            return PostEvent(value.EventId, value.ToWireJson());
        }

        public AttributionDelivery SendAppEvent(AttributionAppEvent value)
        {
            if (value == null) throw new ArgumentNullException("value");
            return PostEvent(value.EventId, value.ToWireJson());
        }

        /// <summary>
        /// A non-empty value is sent as X-Hwid on event posts only; Bind never adds it.
        /// </summary>
        public string DeviceHwid { get; set; }

        /// <summary>
        /// The event id becomes the Idempotency-Key, so resending a stored event carries the same
        /// key. The header map ignores case, which lets the Authorization check in Send match any
        /// spelling.
        /// </summary>
        private AttributionDelivery PostEvent(string eventId, string wireJson)
        {
            AttributionHttpResponse response;
            try
            {
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Idempotency-Key", eventId }
                };
                
                var hwid = DeviceHwid;
                if (!string.IsNullOrEmpty(hwid))
                {
                    headers["X-Hwid"] = hwid;
                }
                
                // The URL, headers and body are all fixed before the call, so any failure inside
                // the delegate lands in the catch below.
                response = _call(_baseUrl + "/app/v1/attribution/events", headers, wireJson);
            }
            catch (Exception)
            {
                // Any exception from the delegate is treated the same as a null reply from Send
                // when no HTTP response arrived.
                response = null;
            }
            // Passing authenticated false makes Classify parse the JSON body of 200/201 replies;
            // any reply at all is classified, and only its absence means "network" with status 0
            // and no wait.
            if (response != null) return Classify(response, authenticated: false);
            return new AttributionDelivery(AttributionDeliveryKind.Retry, "network", 0, 0);
        }

        public AttributionDelivery Bind(string installId, string clientToken)
        {
            // These checks run before any network work, and their FormatExceptions reach the
            // caller instead of becoming a delivery.
            if (!AttributionFormat.IsUuidV4(installId)) throw new FormatException("invalid attribution bind install_id");
            if (string.IsNullOrEmpty(clientToken)) throw new FormatException("empty attribution bind bearer");
            AttributionHttpResponse response;
            try
            {
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Authorization", "Bearer " + clientToken }
                };
                // The body has one field, the install id lowercased and JSON-quoted; a transport
                // failure falls through to the same network Retry used for events.
                response = _call(
                    _baseUrl + "/app/v1/attribution/bind",
                    headers,
                    "{\"install_id\":" + Json.Quote(installId.ToLowerInvariant()) + "}");
            }
            catch (Exception)
            {
                response = null;
            }
            if (response != null) return Classify(response, authenticated: true);
            return new AttributionDelivery(AttributionDeliveryKind.Retry, "network", 0, 0);
        }

        /// <summary>
        /// This is the default transport. Authorization is set through the HttpRequestHeader key,
        /// and every other header is set by its string name.
        /// </summary>
        private AttributionHttpResponse Send(string url, IDictionary<string, string> headers, string body)
        {
            var request = ApiHttp.CreateRequest(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.UserAgent = _appTag;
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            request.KeepAlive = true;
            // Turning off Expect100Continue sends the body together with the headers instead of
            // waiting for a 100 Continue reply first.
            request.ServicePoint.Expect100Continue = false;
            foreach (var header in headers)
            {
                if (string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                {
                    request.Headers[HttpRequestHeader.Authorization] = header.Value;
                    continue;
                }
                request.Headers[header.Key] = header.Value;
            }
            // The body is encoded as UTF-8 without a byte-order mark, and ContentLength comes from
            // the byte count, so non-ASCII text is measured in bytes.
            var bytes = new UTF8Encoding(false).GetBytes(body);
            request.ContentLength = bytes.Length;
            try
            {
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
                using (var response = (HttpWebResponse)ApiHttp.GetResponse(request))
                    return FromResponse(response);
            }
            catch (WebException wex)
            {
                // HttpWebRequest throws WebException for non-success statuses. When the exception
                // carries a response, that response is read like any other; when it carries none
                // (for example a timeout or a refused connection), null tells the caller it was a
                // network failure.
                var errorResponse = wex.Response as HttpWebResponse;
                if (errorResponse == null) return null;
                using (errorResponse) return FromResponse(errorResponse);
            }
        }

        /// <summary>
        /// The status, the capped body text and the raw Retry-After header are copied out before
        /// the caller disposes the response.
        /// </summary>
        private static AttributionHttpResponse FromResponse(HttpWebResponse response)
        {
            string text;
            using (var stream = response.GetResponseStream()) text = ReadLimited(stream);
            return new AttributionHttpResponse(
                (int)response.StatusCode,
                text,
                response.Headers[HttpResponseHeader.RetryAfter]);
        }

        /// <summary>
        /// Reads in chunks of up to 2,048 characters and shortens the final request so the total
        /// never passes the cap. For example, at total 64,000 the next read asks for min(2048,
        /// 1536) = 1,536 characters and the loop then ends. A null stream yields an empty string.
        /// </summary>
        private static string ReadLimited(Stream stream)
        {
            if (stream == null) return string.Empty;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, false))
            {
                var buffer = new char[2048];
                var total = 0;
                var builder = new StringBuilder();
                while (total < MaxResponseChars)
                {
                    var read = reader.Read(buffer, 0, Math.Min(buffer.Length, MaxResponseChars - total));
                    if (read <= 0) break;
                    builder.Append(buffer, 0, read);
                    total += read;
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// The order of checks matters. Event posts with 200/201 are judged by their body, and 204
        /// counts as success only for binds. 400/409/422 are permanent on both paths, but 401/403
        /// are permanent only for binds; on event posts they fall through to a "route_unavailable"
        /// Retry. 429 retries with a wait, 5xx retries, and anything else (including other 2xx
        /// codes) retries as "route_unavailable".
        /// </summary>
        private static AttributionDelivery Classify(AttributionHttpResponse response, bool authenticated)
        {
            var status = response.StatusCode;
            if (!authenticated && (status == 200 || status == 201))
            {
                try
                {
                    // A success status counts only when the body parses and has accepted true;
                    // otherwise the result is a retryable "malformed_success", so the event stays
                    // pending.
                    var json = Json.ParseObject(response.Body);
                    var accepted = Json.GetBool(json, "accepted", false);
                    if (!accepted) return new AttributionDelivery(AttributionDeliveryKind.Retry, "malformed_success", status, 0);
                    // Any reason other than exactly "token_conflict" is reported as "accepted".
                    var reason = string.Equals(Json.GetString(json, "reason"), "token_conflict", StringComparison.Ordinal)
                        ? "token_conflict"
                        : "accepted";
                    return new AttributionDelivery(
                        AttributionDeliveryKind.Accepted,
                        reason,
                        status,
                        0,
                        Json.GetNullableBool(json, "attributed"),
                        Json.GetNullableBool(json, "duplicate"));
                }
                catch (Exception) { return new AttributionDelivery(AttributionDeliveryKind.Retry, "malformed_success", status, 0); }
            }

            if (authenticated && status == 204)
                return new AttributionDelivery(AttributionDeliveryKind.Accepted, "bound", status, 0);
            if (status == 400 || status == 409 || status == 422)
                return new AttributionDelivery(AttributionDeliveryKind.PermanentFailure, "client_error", status, 0);
            if (authenticated && (status == 401 || status == 403))
                return new AttributionDelivery(AttributionDeliveryKind.PermanentFailure, "auth_rejected", status, 0);
            if (status == 429)
                return new AttributionDelivery(AttributionDeliveryKind.Retry, "rate_limited", status, RetryAfter(response));
            if (status >= 500 && status <= 599)
                return new AttributionDelivery(AttributionDeliveryKind.Retry, "server_error", status, 0);
            return new AttributionDelivery(AttributionDeliveryKind.Retry, "route_unavailable", status, 0);
        }

        /// <summary>
        /// Computes the wait in seconds as the larger of an integer Retry-After header and
        /// context.retry_after_s from the body, clamped to 0..86,400. For example, header "30" with
        /// body 120 gives 120. An HTTP-date header does not parse as an integer and counts as 0,
        /// and header "-5" with no body gives 0.
        /// </summary>
        private static int RetryAfter(AttributionHttpResponse response)
        {
            int header;
            var fromHeader = int.TryParse(
                (response.RetryAfter ?? string.Empty).Trim(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out header) ? header : 0;
            try
            {
                // If the body cannot be parsed, the empty catch keeps the header value alone.
                var json = Json.ParseObject(response.Body);
                object contextValue;
                var context = json.TryGetValue("context", out contextValue)
                    ? contextValue as Dictionary<string, object>
                    : null;
                if (context != null)
                {
                    var fromBody = Json.GetInt(context, "retry_after_s", 0);
                    fromHeader = Math.Max(fromHeader, fromBody);
                }
            }
            catch (Exception) { }
            return Math.Max(0, Math.Min(fromHeader, 86400));
        }
    }
}
