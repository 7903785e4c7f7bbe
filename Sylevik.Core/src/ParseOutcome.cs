using System.IO.Pipes;

namespace Sylevik.Core
{
    // What the expiry check has to report back about the document on disk.
    internal enum ParseOutcome
    {
        /// <summary>
        /// Zero value: an unset outcome reads as Unreadable.
        /// </summary>
        Unreadable,
        NoBranch,
        Found
    }
}
