namespace Sylevik.Core
{
    // How the visitor's static chain ended.
    public enum GamingAttemptResult
    {
        /// <summary>
        /// Zero value: a result left unset reads as Connected, not as a failure.
        /// </summary>
        Connected,

        // A failure after the connection started.
        Failed,

        RollbackIncomplete,

        // There was no usable saved group: nothing touched, the attempt never
        // started.
        NoGroup,

        // Another attempt already owns the run.
        AlreadyStarting,

        // Another session already owns the run.
        AlreadyConnected,

        RollingBack,

        NoCandidate
    }
}
