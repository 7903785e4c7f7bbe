namespace Sylevik.Core
{
    // Where a subscription URL the visitor typed stands as a URL.
    public enum SubUrlProblem
    {
        /// <summary>
        /// Zero value: an unset check reports no problem.
        /// </summary>
        None,
        Empty,
        NotAUrl,
        BadScheme,
        NoHost,
    }
}
