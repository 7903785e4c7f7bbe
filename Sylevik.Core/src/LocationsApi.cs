using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The location endpoints: the catalog (GET /app/v1/locations), requests for new countries
    /// (POST /app/v1/locations/request) and ping reports (POST /app/v1/locations/pings).
    /// </summary>
    public sealed class LocationsApi
    {
        private readonly ApiCall _call;

        public LocationsApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
            _call = new ApiCall(baseUrl, deviceId, appTag, timeoutMs);
        }

        public string DeviceId
        {
            get { return _call.DeviceId; }
            set { _call.DeviceId = value; }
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
                ApiCall.Answer answer = Send("POST", "/app/v1/locations/pings", json ?? "{}", token);
                return new LocationPingReportResult(true, answer.Status, null, null);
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

        /// <summary>
        /// One request through <see cref="ApiCall"/>; a refusal throws the server's ApiException,
        /// with the Retry-After header counting when the body names no retry time.
        /// </summary>
        private ApiCall.Answer Send(string method, string path, string jsonBody, string token)
        {
            ApiCall.Answer answer = _call.Send(method, path, jsonBody, token);
            if (answer.Ok)
            {
                return answer;
            }
            ApiException error = TrialApi.ParseError(answer.Status, answer.Body);
            int seconds;
            if (error.RetryAfterSeconds <= 0
                && int.TryParse(answer.RetryAfter, NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
                && seconds > 0)
            {
                error = new ApiException(error.StatusCode, error.Code, error.Message, seconds);
            }
            throw error;
        }
    }
}
