namespace Sylevik.Core
{
    // Why the authenticated path has no Me document to use.
    public enum MeRefreshKind
    {
        // A current promo-capable document is available — fresh or cached.
        Ok,

        // Network/5xx/shape failures are temporary; the next request retries.
        Transient,

        // 401 and a missing token mean the promo's authenticated path is gone.
        Unauthorized,

        /// <summary>
        /// Ok is listed first, so an unset kind reads as Ok, not Failed.
        /// </summary>
        Failed
    }
}
