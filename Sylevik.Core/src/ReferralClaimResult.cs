using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>How entering an invitation code ended: bound, refused by the service with its code,
    /// or not answered.</summary>
    public sealed class ReferralClaimResult
    {
        private ReferralClaimResult(ReferralClaimKind kind, string code, int status)
        {
            Kind = kind;
            Code = code;
            Status = status;
        }

        public ReferralClaimKind Kind { get; private set; }

        /// <summary>The service's error code (bad_code, code_not_found, self_invite, already_bound,
        /// bind_window_closed, rate_limited, …); null when bound or unanswered.</summary>
        public string Code { get; private set; }

        /// <summary>The HTTP status; 0 without an answer.</summary>
        public int Status { get; private set; }

        public bool IsOk { get { return Kind == ReferralClaimKind.Ok; } }

        /// <summary>The journal word: ok, rejected:&lt;code&gt;/&lt;status&gt;, unavailable.</summary>
        public string LogWord
        {
            get
            {
                switch (Kind)
                {
                    case ReferralClaimKind.Ok: return "ok";
                    case ReferralClaimKind.Rejected: return "rejected:" + (Code ?? "-") + "/" + Status.ToString(CultureInfo.InvariantCulture);
                    default: return "unavailable";
                }
            }
        }

        /// <summary>The metric word: ok, the refusal code, or unavailable.</summary>
        public string MetricWord
        {
            get { return Kind == ReferralClaimKind.Ok ? "ok" : Kind == ReferralClaimKind.Rejected ? (Code ?? "rejected") : "unavailable"; }
        }

        public static ReferralClaimResult Ok(int status)
        {
            return new ReferralClaimResult(ReferralClaimKind.Ok, null, status);
        }

        public static ReferralClaimResult Rejected(string code, int status)
        {
            return new ReferralClaimResult(ReferralClaimKind.Rejected, code, status);
        }

        public static ReferralClaimResult Unavailable()
        {
            return new ReferralClaimResult(ReferralClaimKind.Unavailable, null, 0);
        }
    }
}
