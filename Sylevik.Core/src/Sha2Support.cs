using Microsoft.Win32;

namespace Sylevik.Core
{
    // Whether the system has SHA-2 code signing support.
    public enum Sha2Support
    {
        /// <summary>
        /// Zero value: an unset result reads as NotApplicable.
        /// </summary>
        NotApplicable,
        Present,
        Missing,
        Unknown
    }
}
