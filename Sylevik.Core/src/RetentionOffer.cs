using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// The uninstall retention offer (POST /app/v1/offer/retention):
    /// {"available":true,"reason":null,"acceptLabel":"…","declineLabel":"…","autoRenew":false,"offer":{…as /offer…}}.
    /// Available holds only with an offer that can be paid; the offer itself is read by
    /// BillingApi.ParseOffer, so it obeys the same rules as the offer screen.
    /// </summary>
    public sealed class RetentionOffer
    {
        public const string DefaultAcceptLabel = "Забрать скидку";
        public const string DefaultDeclineLabel = "Всё равно удалить";

        public bool Available { get; set; }

        /// <summary>Why there is no offer (the server's reason, no_offer, server_error, no_network).</summary>
        public string Reason { get; private set; }

        public OfferInfo Offer { get; set; }

        public string AcceptLabel { get; set; }

        public string DeclineLabel { get; set; }

        /// <summary>Whether the payment turns renewal on.</summary>
        public bool AutoRenew { get; set; }

        /// <summary>The request body: which build and version is being removed.</summary>
        public static string BuildBody(string build, string version)
        {
            return "{\"build\":" + Json.Quote(build ?? string.Empty) + ",\"version\":" + Json.Quote(version ?? string.Empty) + "}";
        }

        public static RetentionOffer Declined(string reason)
        {
            return new RetentionOffer { Available = false, Reason = reason };
        }

        /// <summary>
        /// Reads the answer. A body that is not JSON, or an offer the client can't pay, gives
        /// Declined; the server's "available":false keeps its reason.
        /// </summary>
        public static RetentionOffer Parse(string body)
        {
            Dictionary<string, object> root;
            try
            {
                root = Json.ParseObject(body);
            }
            catch (Exception)
            {
                return Declined("bad_response");
            }
            if (root == null)
            {
                return Declined("bad_response");
            }
            if (!Json.GetBool(root, "available", false))
            {
                return Declined(Json.GetString(root, "reason") ?? "not_available");
            }
            OfferInfo offer = BillingApi.ParseOffer(body);
            if (offer == null || !offer.CanPay)
            {
                return Declined("no_offer");
            }
            return new RetentionOffer
            {
                Available = true,
                Offer = offer,
                AcceptLabel = Label(Json.GetString(root, "acceptLabel"), DefaultAcceptLabel),
                DeclineLabel = Label(Json.GetString(root, "declineLabel"), DefaultDeclineLabel),
                AutoRenew = Json.GetBool(root, "autoRenew", false),
            };
        }

        private static string Label(string text, string fallback)
        {
            return string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();
        }
    }
}
