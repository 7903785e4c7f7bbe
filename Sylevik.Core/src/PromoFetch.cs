using Microsoft.Win32;

namespace Sylevik.Core
{
    // How applying the proxy setting ended.
    public enum ProxyApplyResult
    {
        /// <summary>
        /// Zero value: an unset result reads as Applied.
        /// </summary>
        Applied,
        Reverted,
        Ignored,
        Unknown
    }

    // How fetching promos ended.
    public enum PromoFetchKind
    {
        /// <summary>
        /// Zero value: an unset kind reads as Ok.
        /// </summary>
        Ok,
        NotModified,
        NoEndpoint,
        Failed
    }

    /// <summary>What one fetch of the promo feed came to: the body and its ETag, or why there is
    /// none (not modified, no endpoint, a failure with the status and any retry budget).</summary>
    public sealed class PromoFetch
    {
        public PromoFetchKind Kind { get; set; }
        public string Body { get; set; }
        public string ETag { get; set; }

        /// <summary>Null when no HTTP answer came.</summary>
        public int? HttpStatus { get; set; }

        public string Reason { get; set; }

        /// <summary>The wait the service asked for with a 429, in seconds.</summary>
        public int? RetryAfterS { get; set; }
    }
}
