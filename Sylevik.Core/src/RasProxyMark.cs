using Microsoft.Win32;

namespace Sylevik.Core
{
    // What a RAS connection's proxy setting shows.
    public enum RasProxyMark
    {
        /// <summary>
        /// Zero value: an unset mark reads as Absent.
        /// </summary>
        Absent,

        Dirty,

        Clean,

        // The value could not be read.
        Unreadable
    }
}
