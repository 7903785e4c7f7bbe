namespace Sylevik.Core
{
    // What kind of reason a location request gives.
    public enum LocationReasonKind
    {
        /// <summary>
        /// Zero value: an unset reason kind reads as Games.
        /// </summary>
        Games,
        Service,
        Speed,
        Work,
        Other
    }

    // What is wrong with a location request as entered.
    public enum LocationRequestProblem
    {
        /// <summary>
        /// Zero value: a check left unset reports no problem.
        /// </summary>
        None,

        // The country text trims to nothing.
        NoCountry,

        // The country text is too long.
        CountryTooLong,

        // The reason text trims to nothing.
        NoReason,

        NoReasonText,

        // The reason text is too long.
        ReasonTooLong
    }
}
