using System;
using System.IO;
using System.Net;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// One JSON request with the headers every client sends (Accept, User-Agent, x-hwid, X-Ion-App,
    /// the device headers and an optional bearer token). Any HTTP answer comes back with its status
    /// and body for the client to judge; only a request that got no answer throws, as an
    /// <see cref="ApiException"/> with status 0 and code <c>network_error</c>.
    /// </summary>
    internal sealed class ApiCall
    {
        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly int _timeoutMs;
        private string _deviceId;

        static ApiCall()
        {
            SecureTransport.Ensure();
        }

        internal ApiCall(string baseUrl, string deviceId, string appTag, int timeoutMs)
        {
            _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        /// <summary>Sent as x-hwid; empty leaves the header out.</summary>
        internal string DeviceId
        {
            get { return _deviceId; }
            set { _deviceId = value ?? string.Empty; }
        }

        internal struct Answer
        {
            public int Status;
            public string Body;
            /// <summary>The Retry-After header of a refusal; null where there was none.</summary>
            public string RetryAfter;

            public bool Ok { get { return Status >= 200 && Status < 300; } }
        }

        internal Answer Send(string method, string path, string jsonBody, string token)
        {
            HttpWebRequest request = ApiHttp.CreateRequest(_baseUrl + path);
            request.Method = method;
            request.Timeout = _timeoutMs;
            request.ReadWriteTimeout = _timeoutMs;
            request.Accept = "application/json";
            request.UserAgent = _appTag;
            if (!string.IsNullOrEmpty(_deviceId)) request.Headers["x-hwid"] = _deviceId;
            if (_appTag.Length > 0) request.Headers["X-Ion-App"] = _appTag;
            DeviceInfoHeaders.Apply(request);
            if (!string.IsNullOrEmpty(token)) request.Headers["Authorization"] = "Bearer " + token;
            try
            {
                if (jsonBody != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(jsonBody);
                    request.ContentType = "application/json";
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                }
                else if (method != "GET")
                {
                    request.ContentLength = 0;
                }
                using (HttpWebResponse response = ApiHttp.GetResponse(request))
                {
                    return new Answer { Status = (int)response.StatusCode, Body = ApiHttp.ReadBody(response) };
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null) throw new ApiException(0, "network_error", ex.Message, ex);
                using (response)
                {
                    string body;
                    // An error body that cannot be read gives StatusDescription, as in TrialApi,
                    // so the caller still gets some text for detail.
                    try { body = ApiHttp.ReadBody(response); }
                    catch (Exception) { body = response.StatusDescription; }
                    return new Answer { Status = (int)response.StatusCode, Body = body, RetryAfter = response.Headers["Retry-After"] };
                }
            }
        }
    }
}
