/*
 * Fetches the bypass list with one GET request and turns the outcome into a ContentFetchResult.
 * When the caller passes an ETag, the request becomes conditional through If-None-Match. A 2xx
 * response gives Fresh with the body and the response ETag. HttpWebRequest raises a WebException
 * for non-success codes, so a 304 is handled in the catch block as NotModified. Every other
 * failure becomes Failed with a short reason string, and no exception escapes Fetch.
 */
using System;
using System.Net;
using Sylevik.App.Content;
using Sylevik.Core;

namespace Sylevik.App.Bypass
{
    /// <summary>
    /// Fetches the managed bypass list as one JSON body.
    /// </summary>
    public sealed class BypassListApi
    {
        static BypassListApi()
        {
            // Runs once, before the type's first use, so the transport setup is in place before
            // any request.
            SecureTransport.Ensure();
        }

        readonly string _baseUrl;
        readonly string _appTag;
        readonly int _timeoutMs;
        /// <summary>
        /// Not readonly because the DeviceId setter can replace it after construction; null is
        /// stored as empty.
        /// </summary>
        string _deviceId;

        public BypassListApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
            // Trailing slashes are trimmed so that appending the path never produces a double
            // slash.
            _baseUrl = (baseUrl ?? "https://vpn-service.example").TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        public string DeviceId { get { return _deviceId; } set { _deviceId = value ?? string.Empty; } }

        public ContentFetchResult Fetch(string etag)
        {
            HttpWebRequest request = ApiHttp.CreateRequest(_baseUrl + "/app/v1/bypass");
            request.Method = "GET";
            // Timeout limits waiting for the response, and ReadWriteTimeout limits each read of
            // the body stream.
            request.Timeout = _timeoutMs;
            request.ReadWriteTimeout = _timeoutMs;
            request.Accept = "application/json";
            request.UserAgent = _appTag;
            // Identity headers are sent only when they have a value.
            if (!string.IsNullOrEmpty(_deviceId)) request.Headers["x-hwid"] = _deviceId;
            if (!string.IsNullOrEmpty(_appTag)) request.Headers["X-Ion-App"] = _appTag;
            DeviceInfoHeaders.Apply(request);
            // With an ETag set, the server can answer 304 instead of resending the body.
            if (!string.IsNullOrEmpty(etag)) request.Headers[HttpRequestHeader.IfNoneMatch] = etag;

            try
            {
                using (HttpWebResponse response = ApiHttp.GetResponse(request))
                {
                    string body = ContentApi.ReadBody(response, 262144);
                    // A null from ReadBody is treated as the body exceeding the 262144 limit.
                    if (body == null) return Fail("body too large");
                    return new ContentFetchResult
                    {
                        Status = ContentFetchStatus.Fresh,
                        Body = body,
                        ETag = response.Headers["ETag"]
                    };
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                // No response object means the request never got an HTTP answer, and the reason
                // carries the WebExceptionStatus.
                if (response == null) return Fail("network " + ex.Status);
                using (response)
                {
                    if (response.StatusCode == HttpStatusCode.NotModified)
                        return new ContentFetchResult
                        {
                            Status = ContentFetchStatus.NotModified,
                            ETag = string.IsNullOrEmpty(response.Headers["ETag"]) ? etag : response.Headers["ETag"]
                        };
                    // Any other status code fails with its number, for example "http 503".
                    return Fail("http " + (int)response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are reported by type name only.
                return Fail(ex.GetType().Name);
            }
        }

        static ContentFetchResult Fail(string reason)
        {
            return new ContentFetchResult { Status = ContentFetchStatus.Failed, Error = reason };
        }
    }
}
