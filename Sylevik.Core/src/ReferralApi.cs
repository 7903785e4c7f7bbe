using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Client of the invitations ("days for friends"): <c>GET /app/v1/referral</c> and
    /// <c>POST /app/v1/referral/claim</c> <c>{"code":"K7MPQ2"}</c>. Both need a session.
    /// </summary>
    public sealed class ReferralApi
    {
        public const string Path = "/app/v1/referral";

        private readonly ApiCall _call;

        public ReferralApi(string baseUrl, string deviceId, string appTag, int timeoutMs)
        {
            _call = new ApiCall(baseUrl, deviceId, appTag, timeoutMs);
        }

        public string DeviceId
        {
            get { return _call.DeviceId; }
            set { _call.DeviceId = value; }
        }

        /// <summary>This account's invitations. A refusal throws <see cref="ApiException"/> with the
        /// service's code (401: the session ended); an unreadable answer throws as <c>bad_response</c>.</summary>
        public ReferralState Fetch(string token)
        {
            ApiCall.Answer answer = _call.Send("GET", Path, null, token);
            if (!answer.Ok) throw TrialApi.ParseError(answer.Status, answer.Body);
            try
            {
                return ReferralState.Parse(answer.Body);
            }
            catch (FormatException ex)
            {
                throw new ApiException(answer.Status, "bad_response", ex.Message);
            }
        }

        /// <summary>Binds this account to the inviter's code. A 4xx is the service's refusal; a 5xx
        /// or no answer at all is "unavailable", and the code may be tried again.</summary>
        public ReferralClaimResult Claim(string token, string code)
        {
            string body = Json.Serialize(new Dictionary<string, object> { { "code", code ?? string.Empty } });
            ApiCall.Answer answer;
            try
            {
                answer = _call.Send("POST", Path + "/claim", body, token);
            }
            catch (ApiException)
            {
                return ReferralClaimResult.Unavailable();
            }
            if (answer.Ok) return ReferralClaimResult.Ok(answer.Status);
            if (answer.Status >= 500) return ReferralClaimResult.Unavailable();
            string refusal = null;
            try { refusal = Json.GetString(Json.ParseObject(answer.Body ?? string.Empty), "code"); }
            catch (FormatException) { }
            return ReferralClaimResult.Rejected(refusal ?? "http_" + answer.Status.ToString(CultureInfo.InvariantCulture), answer.Status);
        }
    }
}
