using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace Sylevik.Core
{
    /// <summary>
    /// Fetches the subscription address (<c>subUrl</c>): a list of share links, one per line, plain
    /// or base64 of the whole text, and headers about the subscription. The request declares what
    /// this client can use (<see cref="ClientCaps"/>) and the chosen location
    /// (<c>X-Ion-Location</c>). A non-2xx answer and a network failure throw the
    /// <see cref="WebException"/> as it came, so callers can fall back to the kept copy.
    /// </summary>
    public sealed class SubscriptionClient
    {
        public const string LocationHeader = "X-Ion-Location";

        private readonly string _appTag;
        private readonly int _timeoutMs;
        private string _deviceId;
        private volatile string _location;

        static SubscriptionClient()
        {
            SecureTransport.Ensure();
        }

        public SubscriptionClient(string deviceId, string appTag, int timeoutMs)
        {
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        public string DeviceId { get => _deviceId; set => _deviceId = value ?? string.Empty; }

        /// <summary>The location code to ask for; null or "auto" lets the server choose.</summary>
        public string Location { get => _location; set => _location = value; }

        public SubscriptionResult Fetch(string url)
        {
            string requested = ServerLocations.NormalizeCode(_location);
            var request = ApiHttp.CreateRequest(url);
            request.Method = "GET";
            request.Timeout = _timeoutMs;
            request.ReadWriteTimeout = _timeoutMs;
            request.Accept = "*/*";
            request.UserAgent = _appTag;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            if (!string.IsNullOrEmpty(_deviceId)) request.Headers["x-hwid"] = _deviceId;
            if (!string.IsNullOrEmpty(_appTag)) request.Headers["X-Ion-App"] = _appTag;
            DeviceInfoHeaders.Apply(request);
            request.Headers[ClientCaps.HeaderName] = ClientCaps.SubscriptionCaps;
            request.Headers[LocationHeader] = ServerLocations.HeaderValue(requested);
            using (var response = ApiHttp.GetResponse(request))
            {
                string body = ApiHttp.ReadBody(response);
                return Read((int)response.StatusCode, response.Headers, body, requested);
            }
        }

        /// <summary>Reads an answer of the subscription address.</summary>
        public static SubscriptionResult Read(int status, WebHeaderCollection headers, string body, string requestedLocation)
        {
            var result = new SubscriptionResult
            {
                HttpStatus = status,
                Activating = SubscriptionActivation.IsActivatingStatus(status),
                RequestedLocation = requestedLocation,
                Title = DecodeTitle(Header(headers, "profile-title")),
                SubState = Lower(Header(headers, "x-sub-state")),
                Announce = DecodeTitle(Header(headers, "announce")),
                Stale = Header(headers, "X-Ion-Sub-Stale") == "1"
                    || string.Equals(Header(headers, "X-Ion-Sub-Stale"), "true", StringComparison.OrdinalIgnoreCase),
                StaleReason = Header(headers, "X-Ion-Sub-Stale-Reason"),
            };
            int age;
            if (int.TryParse(Header(headers, "X-Ion-Sub-Stale-Age"), NumberStyles.None, CultureInfo.InvariantCulture, out age))
                result.StaleAgeS = age;
            string servedCode = Header(headers, "X-Ion-Location-Served");
            string fallback = Header(headers, "X-Ion-Location-Fallback");
            if (servedCode != null || fallback != null)
                result.Served = new ServedLocation(ServerLocations.NormalizeCode(servedCode), fallback);
            if (result.Activating) return result;

            var links = new List<VlessLink>();
            string placeholderName = null;
            foreach (string line in Lines(body))
            {
                VlessLink link;
                if (!ProxyLinks.TryParse(line, out link)) continue;
                // A stub may carry one placeholder link that only names the state.
                if (IsPlaceholder(link))
                {
                    if (placeholderName == null && link.Remark.Length > 0) placeholderName = link.Remark;
                    continue;
                }
                links.Add(link);
            }
            BuildableLinkSet buildable = XrayTransport.SelectBuildable(links);
            result.Profiles = new List<VlessLink>(buildable.Links);
            result.AnyUnsupported = buildable.AnyDropped;
            result.UnsupportedSummary = buildable.Summary;
            if (result.Title == null && placeholderName != null) result.Title = placeholderName;
            return result;
        }

        /// <summary>The lines of the body; a body without any <c>://</c> is taken as base64 of the list.</summary>
        private static IEnumerable<string> Lines(string body)
        {
            if (string.IsNullOrEmpty(body)) return new string[0];
            string text = body;
            if (text.IndexOf("://", StringComparison.Ordinal) < 0)
                text = VlessLink.DecodeBase64(text.Trim()) ?? string.Empty;
            var lines = new List<string>();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length > 0) lines.Add(line);
            }
            return lines;
        }

        /// <summary>The all-zero id or the address 0.0.0.0: a link that stands for no server.</summary>
        private static bool IsPlaceholder(VlessLink link)
        {
            return link.Host == "0.0.0.0" || link.Uuid == "00000000-0000-0000-0000-000000000000";
        }

        /// <summary>A header value; <c>base64:</c> values are decoded (the panels send titles so).</summary>
        private static string DecodeTitle(string value)
        {
            if (value == null || !value.StartsWith("base64:", StringComparison.OrdinalIgnoreCase)) return value;
            return VlessLink.DecodeBase64(value.Substring("base64:".Length)) ?? value;
        }

        private static string Header(WebHeaderCollection headers, string name)
        {
            string value = headers == null ? null : headers[name];
            if (value == null) return null;
            value = value.Trim();
            return value.Length == 0 ? null : value;
        }

        private static string Lower(string value)
        {
            return value == null ? null : value.ToLowerInvariant();
        }
    }
}
