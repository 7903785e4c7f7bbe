using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// The server's verdict on the subscription (<c>GET /app/v1/subscription</c>):
    /// <c>{"allowed":true}</c> or <c>{"allowed":false,"reason":"trial_ended"}</c>, optionally with
    /// <c>isTrial</c> and the <c>panel</c> that holds the subscription.
    /// </summary>
    public sealed class SubscriptionAccess
    {
        /// <summary>The server said <c>allowed:false</c>. A missing flag is not a refusal.</summary>
        public bool IsDenied { get; private set; }

        /// <summary>The reason as sent; null when none.</summary>
        public string Reason { get; private set; }

        public SubscriptionAccessReason ReasonKind { get; private set; }

        /// <summary>The subscription is (or was) a trial.</summary>
        public bool IsTrial { get; private set; }

        /// <summary>The panel path the server names, for the report only.</summary>
        public string PanelPath { get; private set; }

        public static SubscriptionAccess Parse(Dictionary<string, object> obj)
        {
            string reason = Json.GetString(obj, "reason");
            bool denied = Json.GetNullableBool(obj, "allowed") == false;
            return new SubscriptionAccess
            {
                IsDenied = denied,
                Reason = string.IsNullOrEmpty(reason) ? null : reason,
                // A denial without a reason is still a denial, of an unknown kind.
                ReasonKind = denied && string.IsNullOrEmpty(reason) ? SubscriptionAccessReason.Unknown : ParseReason(reason),
                IsTrial = Json.GetBool(obj, "isTrial", false),
                PanelPath = Json.GetString(obj, "panel"),
            };
        }

        /// <summary>The reason word as a kind: empty is <see cref="SubscriptionAccessReason.None"/>,
        /// a word this build does not know is <see cref="SubscriptionAccessReason.Unknown"/>.</summary>
        public static SubscriptionAccessReason ParseReason(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return SubscriptionAccessReason.None;
            switch (reason.Trim().ToLowerInvariant())
            {
                case "trial_ended": return SubscriptionAccessReason.TrialEnded;
                case "expired":
                case "subscription_ended": return SubscriptionAccessReason.SubscriptionEnded;
                case "suspended":
                case "disabled": return SubscriptionAccessReason.Suspended;
                case "device_limit": return SubscriptionAccessReason.DeviceLimit;
                case "unsupported_client": return SubscriptionAccessReason.UnsupportedClient;
                case "no_subscription": return SubscriptionAccessReason.NoSubscription;
                case "trial_disabled": return SubscriptionAccessReason.TrialDisabled;
                default: return SubscriptionAccessReason.Unknown;
            }
        }

        /// <summary>The log line of one check at <paramref name="stage"/> (preconnect, all_nodes_failed).</summary>
        public string SummaryAt(string stage)
        {
            return "sub_access stage=" + (stage ?? "?")
                + (IsDenied ? " denied reason=" + (Reason ?? "-") : " allowed")
                + " trial=" + (IsTrial ? "1" : "0")
                + " panel=" + (string.IsNullOrEmpty(PanelPath) ? "?" : PanelPath);
        }
    }
}
