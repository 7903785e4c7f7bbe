namespace Sylevik.Core
{
    // Why the proxy setting could not be applied.
    public enum ProxyBlockReason
    {
        /// <summary>
        /// Zero value: an unset reason reads as None.
        /// </summary>
        None,
        PolicyLocked,
        Denied,
        SnapshotFailed,
        NotApplied
    }
}
