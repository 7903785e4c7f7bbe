namespace Sylevik.Core
{
    // Whether the tunnel's routes are proven to be this client's.
    public enum TunnelRoutesProof
    {
        /// <summary>
        /// Zero value: an unset proof reads as Proven.
        /// </summary>
        Proven,
        NotOwned,
        AdapterGone,
        Unproven
    }
}
