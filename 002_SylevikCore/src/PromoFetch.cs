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
}
