namespace Sylevik.Core
{
    // What started this run.
    public enum LaunchByKind
    {
        /// <summary>
        /// Zero value: an unset launch kind reads as Manual.
        /// </summary>
        Manual,
        Installer,
        UpdateGuard,
        Logon
    }
}
