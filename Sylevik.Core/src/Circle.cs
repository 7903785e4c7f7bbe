/*
 * Two plain enums: a refresh outcome and seven kinds of turn result.
 */
namespace Sylevik.Core {
    public enum CircleRefresh {
        Unchanged,
        Changed,
        Ended
    }
    public enum CircleTurnKind {
        Cancelled,
        Ended,
        NoInternet,
        Verified,
        RetryNewAddress,
        Next,
        Stop
    }
}
