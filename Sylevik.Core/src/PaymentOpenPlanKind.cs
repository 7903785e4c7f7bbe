using System.Security.Principal;

namespace Sylevik.Core
{
    // What the plan for opening the payment page came to.
    public enum PaymentOpenPlanKind
    {
        /// <summary>
        /// Zero value: an unset plan kind reads as NoUrl.
        /// </summary>
        NoUrl,
        Attempts,
        NoUsableBrowser
    }
}
