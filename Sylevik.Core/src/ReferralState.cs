using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// This account's invitations as <c>GET /app/v1/referral</c> reports them:
    /// <c>{"code","url","invited","qualified","daysEarned","inviterDays","canBind"}</c>. A count the
    /// service did not send, or sent out of bounds (<see cref="ReferralLimits"/>), stays null.
    /// </summary>
    public sealed class ReferralState
    {
        public string Code { get; set; }

        /// <summary>The link to share; null when the service gave only the code.</summary>
        public string Url { get; set; }

        public int? Invited { get; set; }
        public int? Qualified { get; set; }
        public int? DaysEarned { get; set; }

        /// <summary>Days the inviter gets per friend.</summary>
        public int? InviterDays { get; set; }

        /// <summary>This account may still enter someone's invitation code.</summary>
        public bool CanBind { get; set; }

        /// <summary>Throws <see cref="FormatException"/> for a body that is too long, not an object or without a code.</summary>
        internal static ReferralState Parse(string body)
        {
            if (body == null || body.Length > ReferralLimits.BodyMax) throw new FormatException("referral: body too long");
            Dictionary<string, object> root = Json.ParseObject(body);
            string code = Json.GetString(root, "code");
            if (string.IsNullOrWhiteSpace(code)) throw new FormatException("referral: no code");
            string url = Json.GetString(root, "url");
            return new ReferralState
            {
                Code = code.Trim(),
                Url = url != null && url.Length <= ReferralLimits.UrlMax && QuestCampaign.IsWebUrl(url) ? url : null,
                Invited = Count(root, "invited", ReferralLimits.CountMax),
                Qualified = Count(root, "qualified", ReferralLimits.CountMax),
                DaysEarned = Count(root, "daysEarned", ReferralLimits.CountMax),
                InviterDays = Count(root, "inviterDays", ReferralLimits.InviterDaysMax),
                CanBind = Json.GetBool(root, "canBind", false)
            };
        }

        private static int? Count(Dictionary<string, object> root, string key, int max)
        {
            int? value = Json.GetNullableInt(root, key);
            return value.HasValue && value.Value >= 0 && value.Value <= max ? value : null;
        }
    }
}
