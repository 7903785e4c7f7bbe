using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>Reads support's contacts outside the chat: <c>GET /app/v1/support/contacts</c>, no sign-in.</summary>
    public sealed class SupportContactsApi
    {
        public const string Path = "/app/v1/support/contacts";

        private readonly string _baseUrl;
        private readonly string _appTag;
        private readonly int _timeoutMs;

        static SupportContactsApi()
        {
            SecureTransport.Ensure();
        }

        public SupportContactsApi(string baseUrl, string appTag, int timeoutMs)
        {
            _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            _appTag = appTag ?? string.Empty;
            _timeoutMs = timeoutMs;
        }

        /// <summary>The body as the service sent it; null on any failure, with <paramref name="error"/>
        /// saying which (<c>network_error</c>, <c>http_503</c>, <c>empty</c>).</summary>
        public string Fetch(out string error)
        {
            error = null;
            try
            {
                ApiCall.Answer answer = ApiCall.Send(_baseUrl + Path, "GET", null, null, null, _appTag, _timeoutMs);
                if (!answer.Ok)
                {
                    error = "http_" + answer.Status.ToString(CultureInfo.InvariantCulture);
                    return null;
                }
                if (string.IsNullOrWhiteSpace(answer.Body))
                {
                    error = "empty";
                    return null;
                }
                return answer.Body;
            }
            catch (ApiException ex)
            {
                error = ex.Code;
                return null;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name;
                return null;
            }
        }
    }
}
