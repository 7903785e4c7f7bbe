using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The last known account as a saved record, so the window can show the plan before the
    /// first answer of the server. The record has the wire shape of <c>/app/v1/me</c> without the
    /// token (the token is kept protected apart) plus the time it was saved; the days left are
    /// counted again from the expiry on restore.
    /// </summary>
    public static class AccountCache
    {
        public static string Serialize(AccountState account, DateTime nowUtc)
        {
            if (account == null) return null;
            var fields = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "savedAt", nowUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) },
                { "accountId", account.AccountId },
                { "subUrl", account.SubUrl },
                { "status", account.Status },
                { "expireAt", account.ExpireAt },
                { "daysLeft", account.DaysLeft },
                { "deviceLimit", account.DeviceLimit },
                { "devicesUsed", account.DevicesUsed },
                { "autoRenew", account.AutoRenew },
                { "planTitle", account.PlanTitle },
                { "planCode", account.PlanCode },
                { "isTrial", account.IsTrial },
                { "trafficUsedBytes", account.TrafficUsedBytes },
                { "trafficLimitGb", account.TrafficLimitGb },
                { "trafficResetAt", account.TrafficResetAt },
                { "supportCode", account.SupportCode },
                { "hasEmail", account.HasEmail },
            };
            if (account.TrialGranted.HasValue || account.TrialReason != null)
            {
                fields["trial"] = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "granted", account.TrialGranted },
                    { "reason", account.TrialReason },
                };
            }
            return Json.Serialize(fields);
        }

        /// <summary>The saved account; null for an empty or unreadable record.</summary>
        public static AccountState Restore(string record, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(record)) return null;
            Dictionary<string, object> obj;
            try { obj = Json.ParseObject(record); }
            catch (FormatException) { return null; }
            AccountState account = TrialApi.ReadAccountState(obj);
            if (!string.IsNullOrEmpty(account.ExpireAt) && account.ExpiresParsed.HasValue)
                account.DaysLeft = DaysLeftFrom(account.ExpireAt, nowUtc);
            return account;
        }

        /// <summary>Whole days until the expiry, a started day counting as one; 0 when past or unreadable.</summary>
        public static int DaysLeftFrom(string expireAt, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(expireAt)) return 0;
            DateTime expire;
            if (!DateTime.TryParse(expireAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expire)) return 0;
            double days = (expire - nowUtc.ToUniversalTime()).TotalDays;
            if (days <= 0) return 0;
            return days >= int.MaxValue ? int.MaxValue : (int)Math.Ceiling(days);
        }
    }
}
