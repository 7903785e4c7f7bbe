using System.Security.Cryptography;

namespace Sylevik.Core
{
    // How sending a promo answer ended.
    public enum PromoSendResult
    {
        /// <summary>
        /// Zero value: an unset result reads as Sent.
        /// </summary>
        Sent,
        NoEndpoint,
        RetryLater,
        Rejected
    }
}
