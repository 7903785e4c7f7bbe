using System;

namespace Sylevik.Core
{
    /// <summary>
    /// The summary of the last unfinished charge shown on this computer: the payment
    /// id, the tariff, the charge's page address and when it was made. `HasPage` is
    /// the test a reader uses before calling the address actionable.
    /// </summary>
    public sealed class PendingPayment
    {
        public string PaymentId;
        public string PlanCode;
        public string ConfirmationUrl;
        public string ConfirmationOpenUrl;
        public int? AmountRub;
        public DateTime CreatedUtc;
        /// <summary>
        /// The plan change preview.
        /// </summary>
        public PlanChangePreview PlanChange;

        /// <summary>True when the id is set and the address is safe to open.</summary>
        public bool HasPage
        {
            get
            {
                // Both are required. ConfirmationOpenUrl is not checked here.
                return !string.IsNullOrEmpty(PaymentId) && PaymentPageOpen.IsSafeUrl(ConfirmationUrl);
            }
        }

        /// <summary>
        /// The same charge in the server's own answer shape, as a reused pending payment.
        /// </summary>
        public PayResponse ToResponse()
        {
            // AmountRub and CreatedUtc are not carried over. Reused and "pending" are set
            // regardless of what was stored.
            return new PayResponse
            {
                PaymentId = PaymentId,
                ConfirmationUrl = ConfirmationUrl,
                ConfirmationOpenUrl = ConfirmationOpenUrl,
                Reused = true,
                Status = "pending",
                PlanChange = PlanChange,
            };
        }
    }
}
