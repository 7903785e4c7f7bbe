using System;
using System.IO;
using System.Net;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The one way the API clients make HTTP requests. An address on one of the backend's
    /// built-in hosts goes to the host that <see cref="BackendEndpoints"/> has active; every
    /// other address is used as given. Answers and answerless failures are reported back to the
    /// switcher.
    /// </summary>
    public static class ApiHttp
    {
        /// <summary>Time the probe of the primary host may take.</summary>
        public const int ProbeTimeoutMs = 5000;

        static ApiHttp()
        {
            SecureTransport.Ensure();
        }

        public static HttpWebRequest CreateRequest(string url)
        {
            var uri = new Uri(url);
            var endpoints = BackendEndpoints.Instance;
            if (BackendEndpoints.IndexOf(uri.Host) >= 0)
            {
                string active = endpoints.ActiveHost;
                if (!string.Equals(uri.Host, active, StringComparison.OrdinalIgnoreCase))
                    uri = new UriBuilder(uri) { Host = active }.Uri;
            }
            return (HttpWebRequest)WebRequest.Create(uri);
        }

        /// <summary>
        /// Sends the request like <see cref="HttpWebRequest.GetResponse"/>: a non-2xx status
        /// (304 included) throws a <see cref="WebException"/> that carries the response.
        /// </summary>
        public static HttpWebResponse GetResponse(HttpWebRequest request)
        {
            string host = request.RequestUri.Host;
            try
            {
                var response = (HttpWebResponse)request.GetResponse();
                BackendEndpoints.Instance.NoteSuccess(host);
                return response;
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    // Any HTTP answer means the host is reachable.
                    BackendEndpoints.Instance.NoteSuccess(host);
                }
                else
                {
                    SecureTransport.NoteFailure(ex.Status);
                    string reason = UnreachableReason(ex.Status);
                    if (reason != null) BackendEndpoints.Instance.NoteFailure(host, reason);
                }
                throw;
            }
        }

        /// <summary>
        /// One <c>GET /health</c> on the primary host; any HTTP answer takes the primary back.
        /// Failures are swallowed: the next probe comes with the next tick.
        /// </summary>
        public static void ProbePrimaryEndpoint()
        {
            bool answered = false;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("https://" + BackendEndpoints.BuiltInHosts[0] + "/health");
                request.Method = "GET";
                request.Timeout = ProbeTimeoutMs;
                request.ReadWriteTimeout = ProbeTimeoutMs;
                using (request.GetResponse()) { }
                answered = true;
            }
            catch (WebException ex)
            {
                answered = ex.Response != null;
                if (ex.Response != null) ex.Response.Close();
            }
            catch (Exception)
            {
                answered = false;
            }
            BackendEndpoints.Instance.NotePrimaryProbe(answered);
        }

        /// <summary>The body of an answer as UTF-8 text; no stream reads as empty.</summary>
        public static string ReadBody(HttpWebResponse response)
        {
            var stream = response.GetResponseStream();
            if (stream == null) return string.Empty;
            using (stream)
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>The failure word for a status that means the host itself is not reachable; null otherwise.</summary>
        private static string UnreachableReason(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure: return "dns";
                case WebExceptionStatus.ConnectFailure: return "connect";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return "tls";
                default: return null;
            }
        }
    }
}
