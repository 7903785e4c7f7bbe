using System;
using System.IO;
using System.Net;
using System.Text;
using Sylevik.Core;

namespace Sylevik.App.Content
{
    // One conditional fetch of current content. GET /app/v1/content with If-None-Match against the
    // last ETag: 200 carries a fresh raw revision, 304 confirms the cached one untouched.
    public sealed class ContentFetchResult
    {
        public ContentFetchStatus Status;
        // Raw response body for Fresh, empty otherwise.
        public string Body;
        // Resource version of this answer; updates the caller's ETag when present.
        public string ETag;
        // Short failure reason for the log; never credentials or the body.
        public string Error;
    }

    // app/v1/content reader: slots + build/ver/lang, a conditional GET, and response-size ceilings.
    public sealed class ContentApi
    {
        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly int _timeoutMs;
        private string _deviceId;

        static ContentApi()
        {
            // Runs once before the first instance is built, so every request goes out after it.
            SecureTransport.Ensure();
        }

        // deviceId stays mutable: the device id may arrive after construction, and every request reads the
        // current value.
        public ContentApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
            // The trailing slash is trimmed so the path join never produces "//".
            _baseUrl = (baseUrl ?? "https://content.example").TrimEnd('/');
            _deviceId = deviceId ?? string.Empty;
            _appTag = appTag ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        public string DeviceId
        {
            get { return _deviceId; }
            // Null is stored as empty, which omits the x-hwid header.
            set { _deviceId = value ?? string.Empty; }
        }

        // Fetch the current revision for a slot list, revalidating with etag (null/empty — no cached
        // entry, unconditional fetch). bearerToken null/empty — no bearer header.
        public ContentFetchResult Fetch(string slots, string etag, string bearerToken)
        {
            // build, ver and lang are fixed here and must match ContentCache.BuildBucket, or
            // cached entries stop matching.
            string url = _baseUrl + "/app/v1/content?slots=" + Uri.EscapeDataString(slots ?? "phone")
                + "&build=" + Uri.EscapeDataString("legacy")
                + "&ver=" + Uri.EscapeDataString("1.4.132")
                + "&lang=ru";
            HttpWebRequest req = ApiHttp.CreateRequest(url);
            req.Method = "GET";
            req.Timeout = _timeoutMs;
            // Timeout covers getting the response; ReadWriteTimeout bounds reading the body
            // stream.
            req.ReadWriteTimeout = _timeoutMs;
            req.Accept = "application/json";
            req.UserAgent = _appTag;
            if (!string.IsNullOrEmpty(_deviceId)) req.Headers["x-hwid"] = _deviceId;
            if (!string.IsNullOrEmpty(_appTag)) req.Headers["X-Ion-App"] = _appTag;
            DeviceInfoHeaders.Apply(req);
            // Sent only on an identified request.
            if (!string.IsNullOrEmpty(bearerToken))
                req.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;
            // The caller's ETag is sent verbatim; without one the GET is unconditional.
            if (!string.IsNullOrEmpty(etag)) req.Headers[HttpRequestHeader.IfNoneMatch] = etag;
            try
            {
                using (HttpWebResponse resp = ApiHttp.GetResponse(req))
                {
                    // HttpWebRequest throws on non-2xx statuses, so only success answers reach
                    // this point.
                    return ReadFresh(resp);
                }
            }
            catch (WebException wex)
            {
                HttpWebResponse errResp = wex.Response as HttpWebResponse;
                // No HTTP response at all (DNS, connect, timeout): the reason is the
                // WebExceptionStatus name.
                if (errResp == null) return Fail("network " + wex.Status.ToString());
                using (errResp)
                {
                    // 304 arrives through the exception path, not as a normal response.
                    if (errResp.StatusCode == HttpStatusCode.NotModified)
                    {
                        string newEtag = errResp.Headers["ETag"];
                        return new ContentFetchResult
                        {
                            Status = ContentFetchStatus.NotModified,
                            ETag = string.IsNullOrEmpty(newEtag) ? etag : newEtag
                        };
                    }
                    return Fail("http " + ((int)errResp.StatusCode).ToString());
                }
            }
            catch (Exception ex)
            {
                return Fail(ex.GetType().Name);
            }
        }

        private static ContentFetchResult Fail(string reason)
        {
            return new ContentFetchResult { Status = ContentFetchStatus.Failed, Error = reason };
        }

        private static ContentFetchResult ReadFresh(HttpWebResponse response)
        {
            string body = ReadBody(response);
            // An oversized body is reported as a failure, never as a fresh revision.
            if (body == null) return Fail("body too large");
            return new ContentFetchResult
            {
                Status = ContentFetchStatus.Fresh,
                Body = body,
                ETag = response.Headers["ETag"]
            };
        }

        // Null for an oversized body.
        private static string ReadBody(HttpWebResponse response)
        {
            // The response ceiling is 131072 bytes.
            return ReadBody(response, 131072);
        }

        internal static string ReadBody(HttpWebResponse response, int maxBytes)
        {
            Stream stream = response.GetResponseStream();
            // A missing stream yields an empty body, still reported as fresh.
            if (stream == null) return string.Empty;
            using (stream)
            {
                byte[] buffer = new byte[8192];
                using (MemoryStream ms = new MemoryStream())
                {
                    while (true)
                    {
                        int read = stream.Read(buffer, 0, buffer.Length);
                        if (read <= 0) break;
                        // Checked before writing, so exactly maxBytes is accepted: with 131072, a
                        // body of 131073 bytes returns null.
                        if (ms.Length + read > maxBytes) return null;
                        ms.Write(buffer, 0, read);
                    }
                    // Decoded once at the end, so a multibyte character split across reads stays
                    // intact.
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }
    }
}
