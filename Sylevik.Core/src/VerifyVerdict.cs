namespace Sylevik.Core
{
    // What checking a fresh connection found.
    public enum VerifyVerdict
    {
        /// <summary>
        /// Zero value: an unset verdict reads as Verified.
        /// </summary>
        Verified,
        NodeUnreachable,
        ExitDead,
        NoInternet
    }
}
