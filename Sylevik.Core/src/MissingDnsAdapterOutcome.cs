namespace Sylevik.Core
{
    // What a sweep decides for a DNS record whose adapter is missing.
    internal enum MissingDnsAdapterOutcome
    {
        // No Network\{GUID}: nothing to release, nothing to forget.
        DeferNoGuid,

        // The per-interface key could not be read on this pass. A later pass
        // decides.
        DeferRegistryUnreadable,

        // The key still holds an override value.
        DeferOverrideInRegistry,

        // Key gone: the record has done its job.
        ReleaseKeyGone,

        // Key present with the value preserved.
        ReleasePreserved,

        /// <summary>
        /// Listed after every Defer outcome, with the other Release outcomes.
        /// </summary>
        ReleaseAlreadyOriginal
    }
}
