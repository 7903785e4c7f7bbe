using System.Security.Cryptography;

namespace Sylevik.Core
{
    // How claiming an offer ended.
    public enum OfferClaimResult
    {
        /// <summary>
        /// Zero value: an unset result reads as Ok.
        /// </summary>
        Ok,
        Invalid,
        Expired,
        NotEligible,
        NetworkError
    }
}
