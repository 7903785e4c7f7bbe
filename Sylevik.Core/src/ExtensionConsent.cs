namespace Sylevik.Core
{
    // How the extension consent ended.
    public enum ExtensionConsentOutcome
    {
        /// <summary>
        /// Zero value: an unset outcome reads as Enabled.
        /// </summary>
        Enabled,
        Declined
    }

    // What the extension consent check decided.
    public enum ExtensionConsentVerdict
    {
        /// <summary>
        /// Zero value: an unset verdict reads as NotOffered.
        /// </summary>
        NotOffered,

        AlreadyAllowed,

        Pending,

        Unavailable,

        InviteOut,

        SendInvite,
        Silent
    }
}
