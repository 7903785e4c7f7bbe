using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The location endpoints: the catalog (GET /app/v1/locations), requests for new countries
    /// (POST /app/v1/locations/request) and ping reports (POST /app/v1/locations/pings).
    /// </summary>
    public sealed class LocationsApi
    {
        static LocationsApi()
        {
            SecureTransport.Ensure();
        }

        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly int _timeoutMs;
        private string _deviceId;

        public LocationsApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
            _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        public string DeviceId
        {
            get { return _deviceId; }
            set { _deviceId = value ?? string.Empty; }
        }

        /// <summary>The catalog for this device without a session.</summary>
        public LocationsCatalog Fetch()
        {
            string body = null;
            return Fetch(null, ref body);
        }

        /// <summary>
        /// The catalog for the session; body receives the raw answer, which the caller stores and
        /// parses again at the next start. Throws ApiException on a refusal or no answer and
        /// FormatException on a body that is not a catalog.
        /// </summary>
        public LocationsCatalog Fetch(string token, ref string body)
        {
            string answer = Send("GET", "/app/v1/locations", null, token).Body;
            LocationsCatalog catalog = ServerLocations.ParseCatalog(answer);
            if (catalog == null)
            {
                throw new FormatException("locations: answer is not a catalog");
            }
            body = answer;
            return catalog;
        }

        /// <summary>
        /// Sends a request for a new country. reply is the server's word ("received", an error
        /// code, or network_error). 429 is RateLimited, another refusal Rejected, and no answer or
        /// a server error Unavailable.
        /// </summary>
        public LocationRequestOutcome Request(string token, LocationRequest request, out string reply)
        {
            string code = ServerLocations.NormalizeCode(request.Code);
            string json = "{\"country\":" + Json.Quote(request.CountryTrimmed)
                + ",\"code\":" + (code == null ? "null" : Json.Quote(code))
                + ",\"kind\":" + (request.Kind == null ? "null" : Json.Quote(LocationRequest.Wire(request.Kind.Value)))
                + ",\"reason\":" + Json.Quote((request.Reason ?? string.Empty).Trim()) + "}";
            try
            {
                string body = Send("POST", "/app/v1/locations/request", json, token).Body;
                string said = null;
                try
                {
                    said = Json.GetString(Json.ParseObject(body), "reply");
                }
                catch (Exception)
                {
                    // An empty or non-JSON success body still means the request arrived.
                }
                reply = string.IsNullOrEmpty(said) ? "received" : said;
                return LocationRequestOutcome.Ok;
            }
            catch (ApiException ex)
            {
                reply = ex.Code;
                if (ex.StatusCode == 429)
                {
                    return LocationRequestOutcome.RateLimited;
                }
                return ex.StatusCode >= 400 && ex.StatusCode < 500
                    ? LocationRequestOutcome.Rejected
                    : LocationRequestOutcome.Unavailable;
            }
        }

        /// <summary>Sends PingRound.ToReportJson(); never throws.</summary>
        public LocationPingReportResult ReportPings(string token, string json)
        {
            try
            {
                Response response = Send("POST", "/app/v1/locations/pings", json ?? "{}", token);
                return new LocationPingReportResult(true, response.Status, null, null);
            }
            catch (ApiException ex)
            {
                int? retryAfter = ex.RetryAfterSeconds > 0 ? ex.RetryAfterSeconds : (int?)null;
                return new LocationPingReportResult(false, ex.StatusCode, ex.Code, retryAfter);
            }
            catch (Exception)
            {
                return new LocationPingReportResult(false, 0, "network_error", null);
            }
        }

        private struct Response
        {
            public int Status;
            public string Body;
        }

        private Response Send(string method, string path, string jsonBody, string token)
        {
            HttpWebRequest request = ApiHttp.CreateRequest(_baseUrl + path);
            request.Method = method;
            request.Timeout = _timeoutMs;
            request.ReadWriteTimeout = _timeoutMs;
            request.Accept = "application/json";
            request.UserAgent = _appTag;
            if (!string.IsNullOrEmpty(_deviceId))
            {
                request.Headers["x-hwid"] = _deviceId;
            }
            if (!string.IsNullOrEmpty(_appTag))
            {
                request.Headers["X-Ion-App"] = _appTag;
            }
            DeviceInfoHeaders.Apply(request);
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            }
            byte[] bytes = jsonBody == null ? null : Encoding.UTF8.GetBytes(jsonBody);
            if (bytes != null)
            {
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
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
                    return new Response { Status = (int)response.StatusCode, Body = ApiHttp.ReadBody(response) };
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    // No HTTP answer at all: DNS, connect, TLS or timeout.
                    throw new ApiException(0, "network_error", ex.Message, ex, 0);
                }
                using (response)
                {
                    string body;
                    try
                    {
                        body = ApiHttp.ReadBody(response);
                    }
                    catch (Exception)
                    {
                        body = response.StatusDescription;
                    }
                    ApiException error = TrialApi.ParseError((int)response.StatusCode, body);
                    // A Retry-After header counts when the body names no retry time.
                    int seconds;
                    if (error.RetryAfterSeconds <= 0
                        && int.TryParse(response.Headers["Retry-After"], NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
                        && seconds > 0)
                    {
                        error = new ApiException(error.StatusCode, error.Code, error.Message, seconds);
                    }
                    throw error;
                }
            }
        }
    }
}
