namespace Sylevik.Core
{
    // Why a Pay click is refused.
    public enum PayRefusalKind
    {
        /// <summary>
        /// Zero value: an unset refusal means the click is not refused.
        /// </summary>
        None,

        InProgress,

        RateLimited
    }
}
