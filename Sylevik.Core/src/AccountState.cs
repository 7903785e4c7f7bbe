using System;

namespace Sylevik.Core
{
    /// <summary>
    /// The account as the server describes it (<c>POST /app/v1/trial</c>, <c>GET /app/v1/me</c>,
    /// sign-in, e-mail check and password reset; filled by <see cref="TrialApi.ReadAccountState"/>).
    /// </summary>
    public sealed class AccountState
    {
        /// <summary>The bearer token the server issued or rotated; stored protected by the program.</summary>
        public string ClientToken { get; set; }
        public string AccountId { get; set; }
        /// <summary>The subscription address the links are fetched from.</summary>
        public string SubUrl { get; set; }
        /// <summary><c>trial</c>, <c>active</c>, <c>expired</c>, …</summary>
        public string Status { get; set; }
        /// <summary>ISO date of the end of access, as sent.</summary>
        public string ExpireAt { get; set; }
        public int DaysLeft { get; set; }
        public int DeviceLimit { get; set; }
        public int? DevicesUsed { get; set; }
        public bool? AutoRenew { get; set; }
        public string PlanTitle { get; set; }
        public string PlanCode { get; set; }
        public bool IsTrial { get; set; }
        public long? TrafficUsedBytes { get; set; }
        public int? TrafficLimitGb { get; set; }
        public string TrafficResetAt { get; set; }
        public string SupportCode { get; set; }
        public bool? HasEmail { get; set; }
        /// <summary><c>trial.granted</c>; null when the answer had no trial object.</summary>
        public bool? TrialGranted { get; set; }
        /// <summary><c>trial.reason</c> of a refusal.</summary>
        public string TrialReason { get; set; }
        /// <summary>Ended subscriptions of this device (<c>endedSessions</c>).</summary>
        public EndedSessions EndedSessions { get; set; }
        /// <summary>Local minus server clock in seconds; only <see cref="TrialApi.GetMe"/> fills it.</summary>
        public int? ServerClockSkewS { get; set; }

        /// <summary><see cref="ExpireAt"/> as UTC; null when absent or unreadable.</summary>
        public DateTime? ExpiresParsed
        {
            get { return TrialApi.ParseServerDate(ExpireAt); }
        }
    }
}
