using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Sylevik.Core
{
    // How the visitor's location choice ended.
    public enum LocationSelectResult
    {
        /// <summary>
        /// Zero value: an unset result reads as Ignored.
        /// </summary>
        Ignored,
        Changed,
        RetryNow,
        RetryChoice
    }
}
