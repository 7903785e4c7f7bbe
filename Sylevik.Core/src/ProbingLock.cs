using System.Threading;

namespace Sylevik.Core
{
    // How a probe target came out.
    public enum ReachMark
    {
        /// <summary>
        /// Zero value: an unset mark reads as None.
        /// </summary>
        None,
        Ok,
        Silent,
        Closed,
        Dns,
        Pend,
        Skip
    }

    // How one step of a reach probe ended.
    public enum ReachStep
    {
        /// <summary>
        /// Zero value: an unset step reads as Ok.
        /// </summary>
        Ok,
        Timeout,
        Refused,
        Unreach,
        Reset,
        Eof,
        Alert,
        Err,
        Skipped,
        Stub,
        Cached,
        // The name resolved to no IPv4 address at all.
        Nxdomain
    }
}
