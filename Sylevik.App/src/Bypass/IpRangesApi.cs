using System;
using System.Globalization;
using System.IO;
using System.Net;
using Sylevik.Core;
using Sylevik.App.Content;

namespace Sylevik.App.Bypass
{
    /// <summary>The outcome of one bypass IP-range fetch.</summary>
    public enum IpRangesFetchStatus
    {
        /// <summary>A fresh body arrived — adopt it.</summary>
        Fresh,

        /// <summary>ETag unchanged (304): keep what we hold.</summary>
        NotModified,

        /// <summary>HTTP 204: the server has no bypass ranges for this application.</summary>
        NoContent,

        /// <summary>HTTP 429: the server asks to retry later.</summary>
        RateLimited,

        /// <summary>Network or server error — keep the last good state and retry later.</summary>
        Failed
    }

    /// <summary>
    /// Body is set only for Fresh. ETag is set for Fresh and NotModified. Error is set for
    /// NoContent, RateLimited and Failed. RetryAfterS is set only for RateLimited, and zero means
    /// no hint.
    /// </summary>
    public sealed class IpRangesFetchResult
    {
        public IpRangesFetchStatus Status;
        public string Body;
        public string ETag;
        public string Error;
        public int RetryAfterS;
    }

    /// <summary>Client of the `app/v1/bypass/ipranges` endpoint: fetches the server's
    /// bypass IP ranges with ETag revalidation and classifies the outcome.</summary>
    public sealed class IpRangesApi
    {
        public const string Path = "/app/v1/bypass/ipranges";

        // Makes sure the secure transport settings are in place before any request exists.
        static IpRangesApi() { SecureTransport.Ensure(); }

        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly int _timeoutMs;

        public IpRangesApi(string baseUrl, string appTag, int timeoutMs = 20000)
        {
            _baseUrl = (baseUrl ?? "https://sylevik.example").TrimEnd('/');
            _appTag = appTag ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        /// <summary>Performs one GET, sending the given ETag as If-None-Match, and
        /// classifies the answer.</summary>
        public IpRangesFetchResult Fetch(string etag)
        {
            HttpWebRequest request = ApiHttp.CreateRequest(_baseUrl + Path);
            request.Method = "GET";
            request.Timeout = _timeoutMs;
            request.ReadWriteTimeout = _timeoutMs;
            request.Accept = "application/json";
            request.UserAgent = _appTag;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            if (!string.IsNullOrEmpty(_appTag))
            {
                request.Headers["X-Ion-App"] = _appTag;
            }

            if (!string.IsNullOrEmpty(etag))
            {
                // With no ETag sent the server cannot answer 304, so the full body comes back.
                request.Headers[HttpRequestHeader.IfNoneMatch] = etag;
            }

            try
            {
                using (HttpWebResponse response = ApiHttp.GetResponse(request))
                {
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        // 204: the server has no bypass ranges for this application.
                        return new IpRangesFetchResult { Status = IpRangesFetchStatus.NoContent, Error = NoContentReason };
                    }

                    // A null from ReadBody at this 2097152-byte bound is reported as too large.
                    string body = ContentApi.ReadBody(response, 2097152);
                    if (body == null)
                    {
                        return Fail(TooLargeReason);
                    }

                    return new IpRangesFetchResult { Status = IpRangesFetchStatus.Fresh, Body = body, ETag = response.Headers["ETag"] };
                }
            }
            catch (WebException ex)
            {
                // HttpWebRequest raises non-success statuses, 304 among them, as a WebException,
                // so those statuses are sorted here.
                HttpWebResponse error = ex.Response as HttpWebResponse;
                if (error == null)
                {
                    // No HTTP response: a network failure (DNS/connect/timeout).
                    return Fail("network " + ex.Status.ToString());
                }

                using (error)
                {
                    if (error.StatusCode == HttpStatusCode.NotModified)
                    {
                        return new IpRangesFetchResult
                        {
                            Status = IpRangesFetchStatus.NotModified,
                            ETag = string.IsNullOrEmpty(error.Headers["ETag"]) ? etag : error.Headers["ETag"]
                        };
                    }

                    int code = (int)error.StatusCode;
                    if (code == 429)
                    {
                        string body = null;
                        try
                        {
                            // The body is read only for its retry hint, capped at 65536 bytes. A
                            // failed read leaves the header as the only source.
                            body = ContentApi.ReadBody(error, 65536);
                        }
                        catch (Exception)
                        {
                        }

                        return new IpRangesFetchResult
                        {
                            Status = IpRangesFetchStatus.RateLimited,
                            Error = RateLimitedReason,
                            RetryAfterS = RetryAfterSeconds(body, error.Headers["Retry-After"])
                        };
                    }

                    return Fail("http " + code.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                return Fail(ex.GetType().Name);
            }
        }

        // Distinct reasons for the log: the server's honest no-data answer, a rate limit,
        // and a body too large to read.
        public const string NoContentReason = "no_content (204)";
        public const string TooLargeReason = "too_big";
        public const string RateLimitedReason = "rate_limited (429)";

        /// <summary>The whole seconds a refusal asks to wait: `context.retry_after_s` from the
        /// JSON body, else the Retry-After header as delta-seconds. Zero means the server gave
        /// no hint.</summary>
        internal static int RetryAfterSeconds(string body, string header)
        {
            if (!string.IsNullOrEmpty(body))
            {
                try
                {
                    System.Collections.Generic.Dictionary<string, object> root = Json.ParseObject(body);
                    System.Collections.Generic.Dictionary<string, object> context = Json.GetObject(root, "context");
                    int? seconds = Json.GetNullableInt(context, "retry_after_s");
                    // A hint of zero or less in the body falls through to the header.
                    if (seconds.HasValue && seconds.Value > 0)
                    {
                        return seconds.Value;
                    }
                }
                catch (Exception)
                {
                }
            }

            int fromHeader;
            // NumberStyles.None accepts digits only, so "120" gives 120, while a date form or "-5"
            // gives zero.
            if (!string.IsNullOrEmpty(header)
                && int.TryParse(header.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out fromHeader)
                && fromHeader > 0)
            {
                return fromHeader;
            }

            return 0;
        }

        private static IpRangesFetchResult Fail(string reason)
        {
            return new IpRangesFetchResult { Status = IpRangesFetchStatus.Failed, Error = reason };
        }
    }
}
