using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The claim ticket: a public offer seen before sign-in is remembered so that the first
    /// signed-in session can claim it (POST /app/v1/offer/claim). The ticket is a small JSON
    /// text {"v":1,"campaign":"…","code":"…","until":"…","denied":["account"]}. It dies at the
    /// offer's end or MaxAge after it was written, whichever comes first, and an account the
    /// server already refused is not asked again. Whether a claim counts is the server's word.
    /// </summary>
    public static class OfferClaimTicketPolicy
    {
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

        private const int Version = 1;
        private const int MaxDenied = 10;
        private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        /// <summary>The ticket text; null when there is nothing to claim or the offer has ended.</summary>
        public static string Encode(string campaignId, string claimToken, DateTime? validUntilUtc, DateTime nowUtc, IEnumerable<string> deniedAccounts)
        {
            if (string.IsNullOrEmpty(campaignId) || string.IsNullOrEmpty(claimToken))
            {
                return null;
            }
            DateTime until = nowUtc + MaxAge;
            if (validUntilUtc.HasValue && validUntilUtc.Value < until)
            {
                until = validUntilUtc.Value;
            }
            if (until <= nowUtc)
            {
                return null;
            }
            StringBuilder json = new StringBuilder("{\"v\":");
            json.Append(Version.ToString(CultureInfo.InvariantCulture));
            json.Append(",\"campaign\":").Append(Json.Quote(campaignId));
            json.Append(",\"code\":").Append(Json.Quote(claimToken));
            json.Append(",\"until\":").Append(Json.Quote(until.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture)));
            json.Append(",\"denied\":[");
            int count = 0;
            foreach (string account in deniedAccounts ?? new string[0])
            {
                if (string.IsNullOrEmpty(account) || count >= MaxDenied)
                {
                    continue;
                }
                json.Append(count++ == 0 ? string.Empty : ",").Append(Json.Quote(account));
            }
            return json.Append("]}").ToString();
        }

        /// <summary>The ticket can still be claimed by someone: readable and not past its end.</summary>
        public static bool IsAlive(string ticket, DateTime nowUtc)
        {
            return Read(ticket, nowUtc) != null;
        }

        /// <summary>
        /// The campaign and claim code for this account. False when the ticket is dead or this
        /// account was already refused.
        /// </summary>
        public static bool TryDecode(string ticket, DateTime nowUtc, string accountId, out string campaignId, out string claimToken)
        {
            campaignId = null;
            claimToken = null;
            Ticket read = Read(ticket, nowUtc);
            if (read == null || (!string.IsNullOrEmpty(accountId) && read.Denied.Contains(accountId)))
            {
                return false;
            }
            campaignId = read.Campaign;
            claimToken = read.Code;
            return true;
        }

        /// <summary>The ticket with this account marked refused; null when the ticket is dead.</summary>
        public static string MarkDenied(string ticket, string accountId, DateTime nowUtc)
        {
            Ticket read = Read(ticket, nowUtc);
            if (read == null)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(accountId) && !read.Denied.Contains(accountId))
            {
                read.Denied.Insert(0, accountId);
            }
            // The ticket keeps its own end: Encode takes the earlier of it and now + MaxAge.
            return Encode(read.Campaign, read.Code, read.Until, nowUtc, read.Denied);
        }

        private sealed class Ticket
        {
            public string Campaign;
            public string Code;
            public DateTime Until;
            public List<string> Denied = new List<string>();
        }

        private static Ticket Read(string ticket, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(ticket))
            {
                return null;
            }
            Dictionary<string, object> obj;
            try
            {
                obj = Json.ParseObject(ticket);
            }
            catch (Exception)
            {
                return null;
            }
            if (obj == null || Json.GetInt(obj, "v", 0) != Version)
            {
                return null;
            }
            DateTime until;
            if (!DateTime.TryParseExact(Json.GetString(obj, "until"), TimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out until) || until <= nowUtc)
            {
                return null;
            }
            Ticket read = new Ticket
            {
                Campaign = Json.GetString(obj, "campaign"),
                Code = Json.GetString(obj, "code"),
                Until = until,
            };
            if (string.IsNullOrEmpty(read.Campaign) || string.IsNullOrEmpty(read.Code))
            {
                return null;
            }
            object value;
            List<object> denied = obj.TryGetValue("denied", out value) ? value as List<object> : null;
            if (denied != null)
            {
                foreach (object item in denied)
                {
                    string account = item as string;
                    if (!string.IsNullOrEmpty(account))
                    {
                        read.Denied.Add(account);
                    }
                }
            }
            return read;
        }
    }
}
