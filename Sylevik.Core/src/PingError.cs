namespace Sylevik.Core
{
    // Why a ping failed.
    public enum PingError
    {
        /// <summary>
        /// Zero value: an unset error reads as Timeout.
        /// </summary>
        Timeout,
        Refused,
        Unreach,
        Reset,
        Dns,
        Other,
        Intercepted
    }
}
