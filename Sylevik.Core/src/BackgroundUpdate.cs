using System.Threading;

namespace Sylevik.Core
{
    // How a planned check turned out.
    public enum UpdateCheckOutcome
    {
        /// <summary>
        /// Zero value, so an unset outcome reads as NoManifest rather than UpToDate.
        /// </summary>
        NoManifest,
        UpToDate,
        Available
    }

    // How the wait for a ready installer ended.
    public enum UpdateFilesWaitOutcome
    {
        /// <summary>
        /// Zero value: an unset wait outcome reads as NotNeeded.
        /// </summary>
        NotNeeded,
        NoInstaller,
        Pending,
        Ready,
        Timeout,
        InstallerGone,
        Cancelled
    }

    // What one reading of the update choice decided.
    public enum UpdateGuardRemoveKind
    {
        Removed,   // deleted after being read
        Absent,    // no file — nothing asked
        Failed     // could not be read or removed
    }
}
