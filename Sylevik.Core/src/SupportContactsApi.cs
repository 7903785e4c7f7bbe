using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>Reads support's contacts outside the chat: <c>GET /app/v1/support/contacts</c>, no sign-in.</summary>
    public sealed class SupportContactsApi
    {
        public const string Path = "/app/v1/support/contacts";

        private readonly ApiCall _call;

        /// <summary>No device id: the contacts are the same for everyone and need no sign-in.</summary>
        public SupportContactsApi(string baseUrl, string appTag, int timeoutMs)
        {
            _call = new ApiCall(baseUrl, null, appTag, timeoutMs);
        }

        /// <summary>The body as the service sent it; null on any failure, with <paramref name="error"/>
        /// saying which (<c>network_error</c>, <c>http_503</c>, <c>empty</c>).</summary>
        public string Fetch(out string error)
        {
            error = null;
            try
            {
                ApiCall.Answer answer = _call.Send("GET", Path, null, null);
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
