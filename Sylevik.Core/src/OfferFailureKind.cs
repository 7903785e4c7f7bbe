namespace Sylevik.Core
{
    // Why the offer is not available, for the trial-paywall callout.
    public enum OfferFailureKind
    {
        /// <summary>
        /// Zero value: an unset failure kind means no failure.
        /// </summary>
        None,

        // Revoked, already taken, or not eligible.
        Revoked,

        // Server or data of ours did not respond.
        Unavailable,

        Expired,
        Invalid,

        // The campaign has not started yet.
        NotYetActive
    }
}
