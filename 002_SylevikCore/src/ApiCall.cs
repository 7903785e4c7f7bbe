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
    internal static class ApiCall
    {
        internal struct Answer
        {
            public int Status;
            public string Body;

            public bool Ok { get { return Status >= 200 && Status < 300; } }
        }

        internal static Answer Send(string url, string method, string jsonBody, string token,
            string deviceId, string appTag, int timeoutMs)
        {
            HttpWebRequest request = ApiHttp.CreateRequest(url);
            request.Method = method;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.Accept = "application/json";
            request.UserAgent = appTag ?? string.Empty;
            if (!string.IsNullOrEmpty(deviceId)) request.Headers["x-hwid"] = deviceId;
            if (!string.IsNullOrEmpty(appTag)) request.Headers["X-Ion-App"] = appTag;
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
                    return new Answer { Status = (int)response.StatusCode, Body = Read(response) };
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null) throw new ApiException(0, "network_error", ex.Message, ex);
                using (response)
                {
                    string body;
                    try { body = Read(response); }
                    catch (Exception) { body = string.Empty; }
                    return new Answer { Status = (int)response.StatusCode, Body = body };
                }
            }
        }

        private static string Read(HttpWebResponse response)
        {
            Stream stream = response.GetResponseStream();
            if (stream == null) return string.Empty;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
        }
    }
}
