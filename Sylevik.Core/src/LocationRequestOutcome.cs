namespace Sylevik.Core
{
    // How the location request turned out.
    public enum LocationRequestOutcome
    {
        /// <summary>
        /// Zero value: an unset outcome reads as Ok.
        /// </summary>
        Ok,

        RateLimited,

        Rejected,

        Unavailable
    }
}
